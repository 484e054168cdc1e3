/*
 * Runs the HTTP server as a Windows service. OnStart calls LaunchServer, which initialises Server,
 * waits briefly for the configured port, checks the license and database type, and starts a Nancy
 * self-host, retrying on failure. Only then does it start a background worker. Every 30 minutes
 * the worker checks the license and removes old logs, and it reports results as numeric codes
 * through ReportProgress, which ProgressChanged turns into messages or a host stop. OnStop stops
 * the host, cancels the worker and unloads Server.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Timers;
using Nancy;
using Nancy.Hosting.Self;
using POSLib;
using static System.Net.Mime.MediaTypeNames;
using System.Threading;

namespace POSSvr
{
	// https://stackoverflow.com/questions/26213683/create-nancy-webapi-self-host-as-windows-service
    public partial class POSService : ServiceBase
    {

		// https://docs.microsoft.com/en-us/dotnet/api/system.componentmodel.backgroundworker?view=net-5.0
		private BackgroundWorker backgroundWorker;
		/// <summary>
		/// This is null until a host is created, and LaunchServer and OnStop stop and dispose it
		/// when it is set.
		/// </summary>
		private NancyHost host;

		public POSService()
		{
			InitializeComponent();

			backgroundWorker = new BackgroundWorker();
			// ReportProgress throws unless WorkerReportsProgress is true, and CancelAsync in
			// OnStop throws unless cancellation is supported.
			backgroundWorker.WorkerReportsProgress = true;
			backgroundWorker.WorkerSupportsCancellation = true;
			// next 2 events are mandatory
			backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker_ProgressChanged);
			backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
		}
		/// <summary>
		/// Stops the host and the worker if the object is finalized before OnStop has run.
		/// </summary>
		~POSService() {
			OnStop();
		}

		protected override void OnStart(string[] args)
		{
			LaunchServer(args);
        }

        protected override void OnStop()
        {
			if (host != null) {
				Server.Debug.WriteLine("OnStop: host.Stop");
				host.Stop();
				host.Dispose();
			}
			backgroundWorker.CancelAsync();
	        Server.Unload();
			// Stopped once, the service has nothing left for the finalizer to stop.
			GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The port is taken while a listener holds it, so that it cannot be bound, or while any
        /// current connection other than one in TIME_WAIT, which holds no listener, uses it as its
        /// local end.
        /// </summary>
        private bool CheckPortAvailable(int port)
        {
	        bool isAvailable = true;
	        IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
	        TcpConnectionInformation[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpConnections();
	        // The scan of active connections below can only turn a true result into false.
	        if (!NetUtils.CheckPortAvailable(port)) isAvailable = false;

	        foreach (TcpConnectionInformation tcpInformation in tcpConnInfoArray) {
		        if (tcpInformation.LocalEndPoint.Port == port && tcpInformation.State != TcpState.TimeWait) {
			        isAvailable = false;
			        break;

		        }
	        }

	        return isAvailable;
        }

        public void LaunchServer(string[] args)
        {
            try
            {
	            bool isTesting = args.Contains("/testing");
                // Server.Init must run first, because the port, license and configuration read
                // below come from it.
                Server.Init(true,isTesting);
				Server.Debug.WriteLine("POSService: LaunchServer: port:" + Server.Config.Server.ServerPort);

				// A host left from an earlier launch is stopped and disposed before the port
				// check, since it would otherwise hold the port.
				if (host != null)
                {
	                host.Stop();
	                host.Dispose();
                }
				// Polls up to 20 times at 100 ms, about two seconds in all, then checks once more.
				// A port that is still taken stops the service and ends the process with -1.
				int intentos = 0;
				while (!CheckPortAvailable(Server.Config.Server.ServerPort)) {
					System.Threading.Thread.Sleep(100);
					intentos++;
					if (intentos >= 20) break;
				}

				if (!CheckPortAvailable(Server.Config.Server.ServerPort)) {
					ServiceUtils.ShowMessage(Translator.Translate("can_not_open_port") + Server.Config.Server.ServerPort + Translator.Translate("can_not_open_port_2"), Translator.Translate("POS Server"));
					Stop();
					Environment.Exit(-1);
				}

				// A missing license, an ended maintenance period with InMaintenance false, or a
				// database type other than the licensed one (unless it is any) shows a message and
				// returns without starting the host or the worker.
				if (Server.License == null) {

					ServiceUtils.ShowMessage(Translator.Translate("server_not_licensed"), Translator.Translate("POS Server"));
					return;
				}

				// mantenimiento mensual
				if (DateTime.Now > Server.License.dateEndMaintance) {
					if (!Server.License.InMaintenance()) {
						ServiceUtils.ShowMessage(Translator.Translate("server_maintenance_finished"), Translator.Translate("POS Server"));
						return;
					}
				}

				// check db type
				if (Server.License.dbType != "any" && Server.License.dbType != Server.Config.databaseType) {
					ServiceUtils.ShowMessage(Translator.Translate("db_type_incompatible") + Server.License.dbType + Translator.Translate("db_type_incompatible_2") + Server.Config.databaseType + Translator.Translate("db_type_incompatible_3"), Translator.Translate("POS Server"));
					return;
				}

				// Create your own custom host configuration
				// Set to allow Nancy to create the url reservations.
				// Requires elevated privilages.
				try
				{
					// A firewall failure is only logged, and startup continues.
					NetUtils.InstallFirewallRule(Server.Config.Server.ServerPort);
				}
				catch (Exception ex) {
					Server.Debug.WriteException("LaunchServer: InstallFirewallRule on " + Server.Config.Server.ServerPort, ex);
				}
				var hostConfigs = new HostConfiguration() { UrlReservations = new UrlReservations() { CreateAutomatically = true } };

				// Allows three attempts two seconds apart, since retries 1 and 2 loop again and
				// retries 3 rethrows to the outer handler. Failures may first remove stale URI
				// reservations.
				bool ok = false;
				int retries = 0;

				// uris is declared outside the loop so that the catch block can pass the same set
				// to RemoveUrisReservation.
				Uri[] uris = null;
				do
				{
					try
					{
						retries++;
						uris = NetUtils.GetUriParams(Server.Config.Server.ServerPort);
						host = new NancyHost(hostConfigs, uris);
						host.Start();
						ok = true;
					}
					catch (Exception ex)
					{
						Server.Debug.WriteException("POSService: LaunchServer: There has been an excetion while starting the Server. Retrying " + retries + "...", ex);

						if (ex is System.Net.HttpListenerException)
						{
							var httpExp = ex as System.Net.HttpListenerException;
							Server.Debug.WriteLine("POSService: LaunchServer: HttpListenerException ErrorCode=" + httpExp.ErrorCode);

							if (httpExp.ErrorCode == 183)
							{
								// already exists an uri reservation. We will remove and try again
								NetUtils.RemoveUrisReservation(uris, Server.Config.Server.ServerPort);
							}
						}
						else if (ex is System.InvalidOperationException)
						{
							// Uri Reservation already exists without correct permissions, and cannot add using current privilage
							NetUtils.RemoveUrisReservation(uris, Server.Config.Server.ServerPort);
						}

						System.Threading.Thread.Sleep(2000); // wait 2 seconds before retry

						if (retries > 2)
						{
							throw new Exception(ex.Message, ex);
						}
					}

				} while (!ok);

	            // IsBusy stays true while the worker loops, so a second launch does not start it
	            // again.
	            if (!backgroundWorker.IsBusy) backgroundWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
				// The null-conditional covers a Server.Debug that is not yet set, in which case
				// the message shows no log path.
				string debugPath = Server.Debug?.WriteException("POSService: LaunchServer: There has been an excetion while starting the Server", ex);
				ServiceUtils.ShowMessage(Translator.Translate("exc_opening_server") + debugPath + "\n\nStack: " + ex.StackTrace, Translator.Translate("POS Server"));
				Environment.Exit(-1);
				
            }
        }

		/// <summary>
		/// Turns the worker's codes into actions: -1 shows the text passed as UserState, 1 warns
		/// that maintenance is ending, and 2 stops the host. Any other value does nothing.
		/// </summary>
		private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (e.ProgressPercentage == -1) {
				ServiceUtils.ShowMessage((string) e.UserState, Translator.Translate("POS Server"));
			}
			if (e.ProgressPercentage == 1)
			{
				// The remaining days are counted from now to one month after dateEndMaintance.
				ServiceUtils.ShowMessage(Translator.Translate("server_maintenance_almost_finished") + " " +  PosUtils.DaysBetween(DateTime.Now,Server.License.dateEndMaintance.AddMonths(1)) , Translator.Translate("POS Server"));
			}
			if (e.ProgressPercentage == 2)
			{
				// The worker starts only after the host has started, so host is set here.
				host.Stop();
				ServiceUtils.ShowMessage(Translator.Translate("server_maintenance_finished"), Translator.Translate("POS Server"));
			}
		}

		/// <summary>
		/// Loops until CancelAsync sets CancellationPending. The 30-minute wait checks for
		/// cancellation every second, so a stop ends the wait within about a second.
		/// </summary>
		private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			Server.Debug.WriteLine("backgroundWorker_DoWork: enter");
			while (!backgroundWorker.CancellationPending)
			{
				PerformWork();
				WaitSeconds(30*60);
			}
			Server.Debug.WriteLine("backgroundWorker_DoWork: exit");
		}

		private void WaitSeconds(int numSeconds) {
			for (int i = 0; i < numSeconds && !backgroundWorker.CancellationPending; i++)
			{
				System.Threading.Thread.Sleep(1000);
			}
		}

		/// <summary>
		/// Catching every exception keeps the loop alive, because an exception escaping DoWork
		/// would end the worker.
		/// </summary>
		private void PerformWork()
		{
			try
			{
				CheckLicense();
				
				// logs
				LogCleaning();

			}
			catch (Exception ex)
			{
				Server.Debug.WriteException("PerformWork: Exception", ex);
				backgroundWorker.ReportProgress(-1,"Exception on PerformWork (" + ex.Message + ")");
			}
		}

		/// <summary>
		/// The two checks are independent, so a single pass can report 1 and then 2.
		/// </summary>
		private void CheckLicense() {
			// Aviso mantenimiento
			if (Server.License.MustNotifyMaintenanceWarning()) {
				backgroundWorker.ReportProgress(1);
			}

			if (Server.License.MustNotifyMaintenanceError())
			{
				backgroundWorker.ReportProgress(2);
			}
		}

		/// <summary>
		/// A setting of 0 turns cleaning off. Otherwise a value of 30, for example, deletes
		/// operation and error log rows, and .txt files in the log folder, that are older than 30
		/// days before now.
		/// </summary>
		private static void LogCleaning()
		{
			if (Server.Config.logOperationsDays != 0)
			{
				var searchOptions = new SearchOptions();
				var limit = DateTime.Now.AddDays(Server.Config.logOperationsDays * -1);
				searchOptions.AddFilter(new DbCondition("time", "<", limit));
				Server.dbLog.Delete(Server.logSchema.tables["operations"], searchOptions);
				Server.dbLog.Delete(Server.logSchema.tables["errors"], searchOptions);

				// delete log files
				Directory.GetFiles(Server.Config.Server.LogFolder, "*.txt")
					.Select(f => new FileInfo(f))
					.Where(f => f.CreationTime < limit)
					.ToList()
					.ForEach(f => f.Delete());
			}
		}

	}
}
