using System.ServiceProcess;
using POSWeight;

namespace POSWeightSvc {
	/// <summary>
	/// The weighing service: starting it loads and starts PosWeighter, stopping it unloads it.
	/// </summary>
	public class POSWeightService : ServiceBase {
		public POSWeightService() {
			ServiceName = "POSWeightSvc";
		}

		protected override void OnStart(string[] args) {
			PosWeighter.Load();
			PosWeighter.Start();
		}

		protected override void OnStop() {
			PosWeighter.Unload();
		}
	}
}
