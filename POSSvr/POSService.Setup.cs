/*
 * Lets installer tooling register the program as a Windows service. RunInstaller(true) marks the
 * class for discovery, and InitializeComponent builds a process installer under the LocalSystem
 * account and a service installer with automatic start, adding both to Installers. No user name or
 * password is set, since these apply only to a user account.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace POSSvr
{
	// https://stackoverflow.com/questions/12059673/write-a-windows-service-in-c-sharp-easier-using-installutil
	[System.ComponentModel.RunInstaller(true)]
	public class ProjectInstaller : Installer
	{	
		private System.ServiceProcess.ServiceProcessInstaller MaterialPOSProcessInstaller;
		private System.ServiceProcess.ServiceInstaller MaterialPOSInstaller;
		private System.ComponentModel.IContainer components = null;

		public ProjectInstaller()
		{
			InitializeComponent();
		}
		
		private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e) {
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.MaterialPOSProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			this.MaterialPOSInstaller = new System.ServiceProcess.ServiceInstaller();
			// 
			// MaterialPOSProcessInstaller
			// 
			this.MaterialPOSProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.MaterialPOSProcessInstaller.Password = null;
			this.MaterialPOSProcessInstaller.Username = null;
			this.MaterialPOSProcessInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceProcessInstaller1_AfterInstall);
			// 
			// MaterialPOSInstaller
			// 
			this.MaterialPOSInstaller.Description = "Model POS Server";
			this.MaterialPOSInstaller.DisplayName = "Model POS Server";
			this.MaterialPOSInstaller.ServiceName = "ModelPOSSvc";
			this.MaterialPOSInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.MaterialPOSInstaller,
            this.MaterialPOSProcessInstaller});
		}
		#endregion
	}
}
