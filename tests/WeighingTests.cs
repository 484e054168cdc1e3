/*
 * Each test writes a scale config file, starts the weighing service by invoking its protected
 * OnStart through reflection, and then reads the service's HTTP endpoints on localhost. xUnit
 * builds a fresh instance for every test, so each test has its own service, and Dispose stops it
 * afterwards.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.ServiceProcess;
using POSLib;
using POSWeightSvc;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The weighing service, started and stopped as the service host does, on configs written
    /// here; no scale is attached.
    /// </summary>
    public class WeighingTests : IDisposable
    {
        private readonly POSWeightService service = new POSWeightService();
        private readonly HttpClient client = new HttpClient();

        private static void WriteConfig(string type, int port, bool simulate)
        {
            // The path is the install directory with its trailing backslash trimmed, then
            // config/weighterConfig.json. PortName names a device no scale answers on, so an
            // unsimulated ZFOC start fails.
            File.WriteAllText(Path.Combine(PosUtils.GetInstallDir().TrimEnd('\\'), "config", "weighterConfig.json"),
                "{ \"Type\": \"" + type + "\", \"ServerPort\": " + port + ", \"PortName\": \"/dev/no-such-scale\", \"Simulate\": " + simulate.ToString().ToLower() + ", \"Sleep\": false }");
        }

        private void Run(string method)
        {
            // GetMethod finds the protected virtual on ServiceBase, and Invoke runs the service's
            // override. OnStart expects a string[] of arguments, so an empty array is passed,
            // while OnStop takes none.
            typeof(ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, method == "OnStart" ? new object[] { new string[0] } : new object[0]);
        }

        private string Get(int port, string path)
        {
            // Result blocks, so a refused connection or an error status surfaces as an
            // AggregateException.
            return client.GetStringAsync("http://localhost:" + port + path).Result;
        }

        public void Dispose()
        {
            // Stopping after every test frees port 18091 for the next test.
            Run("OnStop");
        }

        [Fact]
        public void ShowsTheErrorOfAScaleThatCannotBeOpened()
        {
            WriteConfig("ZFOC", 18091, false);
            Run("OnStart");
            Assert.Contains("Status:</b> ERROR", Get(18091, "/"));
            Assert.StartsWith("ERROR", Get(18091, "/getStatus"));
            // GetAsync is used because, unlike GetStringAsync, it does not throw on a 500 status.
            Assert.Equal(HttpStatusCode.InternalServerError, client.GetAsync("http://localhost:18091/getWeight").Result.StatusCode);
        }

        [Fact]
        public void SimulatesTheWeightWhenAskedTo()
        {
            WriteConfig("NONE", 18091, true);
            Run("OnStart");
            Assert.Contains("Status:</b> STARTED<br> <b>Weight:</b>12345", Get(18091, "/"));
            Assert.Equal("SIMULATING", Get(18091, "/getStatus"));
            Assert.Equal("12345", Get(18091, "/getWeight"));
        }

        [Fact]
        public void ReloadsTheEditedConfig()
        {
            WriteConfig("NONE", 18091, false);
            Run("OnStart");
            Assert.Equal("STARTED", Get(18091, "/getStatus"));
            WriteConfig("NONE", 18092, true);
            // Stopping the host ends the reload request itself, as HttpListener.Stop does, so the
            // new host is waited for.
            client.GetAsync("http://localhost:18091/reload").ContinueWith(t => { }).Wait();
            string status = null;
            // Polls up to 50 times at 100 ms intervals, about five seconds, until port 18092
            // answers.
            for (int i = 0; i < 50 && status == null; i++)
            {
                System.Threading.Thread.Sleep(100);
                try
                {
                    status = Get(18092, "/getStatus");
                }
                catch (AggregateException)
                {
                }
            }
            // If the port never answered, status is still null and the assertion fails.
            Assert.Equal("SIMULATING", status);
        }
    }
}
