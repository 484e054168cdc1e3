/*
 * Runs an HTTP server in this process and reads weights from a serial-port scale. Load reads the
 * JSON settings into the shared static Config. Start launches the host and, for a ZFOC scale,
 * opens the serial port; Unload stops both. A weight request passes from the HTTP module to
 * GetWeight, which stores a callback and writes to the port. The DataReceived handler parses the
 * reply and invokes that callback, while the module polls a field for up to two seconds. Load must
 * run before Start, because Start and the handler read Config and Debug.
 */
using System;
using System.IO;
using System.Threading;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

using Nancy;
using Nancy.Routing;
using Nancy.Hosting.Self;
using Nancy.ModelBinding;

using Newtonsoft.Json;
using POSLib;

namespace POSWeight {
	public static class PosWeighter {

		public static Trace Debug;
		public static WeighterConfig Config;
		
		private static String configFile;
		private static String serverFolder;
		private static String logFolder;
		private static NancyHost host;

		public static String License = "";
		/// <summary>
		/// Free-form state text that the module shows and checks: UNLOAD, LOAD, STARTED or an
		/// "ERROR: " message.
		/// </summary>
		public static String status = "UNLOAD";

		/// <summary>
		/// One port object is shared by Start, Unload, TestWeight and the data handler, and it is
		/// reconfigured in place.
		/// </summary>
		private static SerialPort ComPort = new SerialPort();

		public static void Load() {
			serverFolder = PosUtils.GetInstallDir();
			try {
				logFolder = serverFolder + "log\\";
				Debug = new Trace(logFolder);

				Debug.WriteLine("PosWeighter: Load: Enter");
				
				configFile = serverFolder + "\\config\\weighterConfig.json";
				String config = File.ReadAllText(configFile);
				Config = JsonConvert.DeserializeObject<WeighterConfig>(config);

				status = "LOAD";
			} catch(Exception ex) {
				status = "ERROR: " + ex.Message;
				Debug.WriteException("Loard: Error loading POS Weighter", ex);
			}
			Debug.WriteLine("PosWeighter: Load: Exit");
		}

		public static void Unload() {
			Debug.WriteLine("PosWeighter: Unload: Enter");
			try {
				if(host != null) {
					host.Stop();
					host.Dispose();
				}

				ComPort.Close();

				status = "UNLOAD";
			} catch {}
			Debug.WriteLine("PosWeighter: Unload: Exit");
		}

		public static void Save() {
			Debug.WriteLine("PosWeighter: Save: Enter");
			String content = JsonConvert.SerializeObject(Config);
			// Before the file is overwritten, it is copied to a backup named with the local ISO
			// time, with colons replaced by underscores since Windows file names cannot contain
			// them.
			File.Copy(configFile, configFile + "." + DateTime.Now.ToString("s").Replace(":", "_") + ".bak.json");
			File.WriteAllText(configFile, content);
			Debug.WriteLine("PosWeighter: Save: Exit");
		}

		public static void Start() {
			Debug.WriteLine("PosWeighter: Start: Enter");
			try {
				if(host != null) {
					host.Stop();
					host.Dispose();
				}

				if(!NetUtils.CheckPortAvailable(Config.ServerPort)) {
					status = "ERROR: " + Translator.Translate("can_not_open_port") + Config.ServerPort;
					Debug.WriteLine("PosWeighter: Start: can not open http port" + Config.ServerPort);
					return;
				}

				if(License == null) {
					status = "ERROR: " + Translator.Translate("server_not_licensed");
					Debug.WriteLine("PosWeighter: Start: server not licensed");
					return;
				}

				var nancyConfiguration = new HostConfiguration {
					UrlReservations = new UrlReservations() {
						CreateAutomatically = true
					}
				};

				Uri[] urlParams = NetUtils.GetUriParams(Config.ServerPort);
				Boolean launched = false;

				int attempts = 0;
				// Sleeps two seconds after each failure. On the third failed attempt the exception
				// is rethrown to the outer catch, which records it in status.
				do {
					try {
						attempts++;
						host = new NancyHost(nancyConfiguration, urlParams);
						host.Start();
						launched = true;
						status = "STARTED";
					} catch(Exception ex) {
						Debug.WriteException("PosWeighter: LaunchServer: There has been an excetion while starting the Server. Retrying " + attempts + "...", ex);
						if(ex is HttpListenerException) {
							HttpListenerException hlex = ex as HttpListenerException;
							Debug.WriteLine("PosWeighter: LaunchServer: HttpListenerException ErrorCode=" + hlex.ErrorCode);
							// Removes the URL reservation for these URIs so the next attempt can
							// create it again.
							if(hlex.ErrorCode == 183) // Cannot create a file when that file already exists
                                NetUtils.RemoveUrisReservation(urlParams,Config.ServerPort);
						} else if(ex is InvalidOperationException) {							
							NetUtils.RemoveUrisReservation(urlParams,Config.ServerPort);
						}
						Thread.Sleep(2000);
						if(attempts > 2) throw new Exception(ex.Message, ex);
					}
				} while(!launched);

				if(Config.Type == "ZFOC") {
					ComPort.BaudRate = 9600;
					ComPort.DataBits = 8;
					ComPort.StopBits = StopBits.One;
					ComPort.Handshake = Handshake.None;
					ComPort.Parity = Parity.None;
					ComPort.PortName = Config.PortName;
					// Removing the handler before adding it keeps a single subscription when Start
					// runs more than once.
					ComPort.DataReceived -= new SerialDataReceivedEventHandler(port_DataReceived);
					ComPort.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
					ComPort.Open();
				}
			} catch(Exception ex) {
				Debug.WriteException("PosWeighter: Start: There has been an excetion while starting the Server", ex);
				status = "ERROR: " + ex.Message;
			}
			Debug.WriteLine("PosWeighter: Start: Exit");
		}

		static void port_DataReceived(object sender, SerialDataReceivedEventArgs e) {
			String sBreve = ComPort.ReadExisting();
			Debug.WriteLine("port_DataReceived: '" + sBreve + "'");
			// An empty read invokes no callback, so a waiting module poll times out with -1.
			if(sBreve != String.Empty) {
				int weight = -1;
				
				if(Config.Type == "ZFOC") {
					try {
						Match match = null;
						String temp = "";
						// Takes everything before the first "kg" as the number; a reply containing
						// 1.250kg yields 1.250, and times 1000 gives 1250. The dot is swapped for
						// the current culture's decimal separator so that Double.Parse accepts it
						// under comma cultures.
						Regex regex = new Regex(@"(.*?)kg.*");
						int maxTries = 0;
						do {
							match = regex.Match(sBreve);
							if(match.Success) {
								String number = match.Groups[1].ToString().Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
								weight = (int) (Double.Parse(number) * 1000);
								Debug.WriteLine("port_DataReceived: match " + weight);
							} else {
								Thread.Sleep(100);
								temp = ComPort.ReadExisting();
								sBreve += temp;
								Debug.WriteLine("port_DataReceived: adding '" + temp + "' -> '" + sBreve + "'");
							}
							maxTries++;
						} while(!match.Success && temp != "" && maxTries < 20);
					} catch(Exception ex) {
						Debug.WriteException("port_DataReceived: reading '" + sBreve + "'", ex);
					}
				}

				Debug.WriteLine("port_DataReceived: exit " + weight);
				if(callback != null) callback(weight);
			}
		}

		

		public delegate void SetWeightCallback(int weight);
		/// <summary>
		/// Set by GetWeight and invoked from the serial data thread; each request replaces the
		/// previous callback.
		/// </summary>
		private static SetWeightCallback callback;

		internal static void GetWeight(SetWeightCallback callback) {
			if(Config.Simulate) {
				if(Config.Sleep) Thread.Sleep(2000);
				callback(12345);
				return;
			}
			PosWeighter.callback = callback;
			
			// Only a ZFOC scale is opened on the serial port; another type gives no reading, and
			// the caller times out with -1.
			if(Config.Type == "ZFOC") ComPort.Write("Hello World");
		}
		
		public static void TestWeight(string type, string comPort, SetWeightCallback callback) {
			if(type == "ZFOC") {
				// The port is reopened only when the requested name differs from the configured
				// one.
				if(comPort != Config.PortName) {
					ComPort.Close();
					Thread.Sleep(1000);
					ComPort.PortName = comPort;
					ComPort.Open();
				}
				GetWeight(callback);
			}
		}
	}

	public class PosWeighterModule : NancyModule {
		public PosWeighterModule() {
            Get["/"] = parameters => {
                String reply = "<b>Material Weighting Machine Server<br><br> Status:</b> " + PosWeighter.status;
				if(PosWeighter.status == "STARTED") {
					reply +=  "<br> <b>Weight:</b>" + GetWeight();
				}
				return reply;
			};

			Get["/reload"] = parameters => {
				try {
					PosWeighter.Unload();
					PosWeighter.Load();
					PosWeighter.Start();
				} catch(Exception ex) {
					return "ERROR: " + ex.Message + Environment.NewLine + ex.StackTrace;
				}

				return PosWeighter.status;
			};

			Get["/getStatus"] = parameters => {
				if(PosWeighter.Config.Simulate) {
					return "SIMULATING";
				}
				return PosWeighter.status; 
			};

			Get["/getWeight"] = parameters => {
				// The first reading is discarded, and the second call's result is returned.
				GetWeight();
				return GetWeight().ToString();
			};
		}

		private int weight = 0;
		private int GetWeight() {
			// -1 marks that no reading has arrived yet. The loop below polls every 100 ms and
			// stops after 2000 ms, returning -1 if SetWeight never ran.
			weight = -1;
			PosWeighter.GetWeight(SetWeight);
			int sleepAmount = 100;
			int total = 0;
			while(weight == -1 && total < 2000) {
				Thread.Sleep(sleepAmount);
				total += sleepAmount;
			}
            return weight;
		}

		private void SetWeight(int weight) {
			this.weight = weight;
		}
	}
}
