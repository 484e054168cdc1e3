using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using POSLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the POS server once with mono-service, as the README does, on fresh copies of the
    /// program's database and log and on its own port, and logs in as admin.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public readonly int Port = FreePort();
        public readonly string Folder = PosUtils.GetInstallDir().TrimEnd('\\');
        public HttpClient Admin { get; private set; }
        private Process process;

        /// <summary>
        /// The server's files as they ship, in the source tree.
        /// </summary>
        public static readonly string Source = Path.Combine(PosUtils.GetInstallDir().TrimEnd('\\'), "..", "..", "..", "POSSvr");

        /// <summary>
        /// The server refuses a port that still holds connections of an earlier run, so the first
        /// port from 18090 without any is taken.
        /// </summary>
        public static int FreePort()
        {
            return Enumerable.Range(18090, 100).First(p => !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Any(c => c.LocalEndPoint.Port == p));
        }

        public ServerFixture()
        {
            File.Copy(Path.Combine(Source, "db", "server.db"), Path.Combine(Folder, "db", "server.db"), true);
            File.Copy(Path.Combine(Source, "log", "log.db"), Path.Combine(Folder, "log", "log.db"), true);
            JObject config = JObject.Parse(File.ReadAllText(Path.Combine(Source, "config", "config.json")));
            config["Server"]["ServerPort"] = Port;
            File.WriteAllText(Path.Combine(Folder, "config", "config.json"), config.ToString());
            // An operation and a log file from 2020, for the log cleaning that runs at start.
            using (SQLiteConnection log = new SQLiteConnection("Data Source=" + Path.Combine(Folder, "log", "log.db")))
            {
                log.Open();
                new SQLiteCommand("insert into operations (operation, time, user, tableName) values ('Get', '2020-01-01 00:00:00', 'admin', 'old')", log).ExecuteNonQuery();
            }
            File.WriteAllText(Path.Combine(Folder, "log", "old.txt"), "");
            File.SetLastWriteTime(Path.Combine(Folder, "log", "old.txt"), new DateTime(2020, 1, 1));
            Start();
        }

        private void Start()
        {
            // A lock file left by a killed server makes mono-service refuse to start.
            File.Delete(Path.Combine(Folder, "tests.lock"));
            ProcessStartInfo info = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(Folder, "tests.lock") + " POSSvr.exe") { WorkingDirectory = Folder, UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = Process.Start(info);
            WaitForAdminToken(Port);
            Admin = Login("admin", "admin");
        }

        /// <summary>
        /// The server starts listening a while after its host runs, so admin's login is asked for
        /// until it answers, for up to a minute; null if it never does.
        /// </summary>
        public static string WaitForAdminToken(int port)
        {
            for (int i = 0; i < 120; i++)
            {
                Thread.Sleep(500);
                try
                {
                    using (HttpClient client = new HttpClient())
                    {
                        return client.GetStringAsync("http://localhost:" + port + "/server/login/?user=admin&pwd=admin").Result;
                    }
                }
                catch (AggregateException)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Stops the server the way the README does, so that it removes its lock file.
        /// </summary>
        public void Dispose()
        {
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit(10000);
        }

        /// <summary>
        /// Stops the server, closes the client's connections to it, which leaves them in TIME_WAIT
        /// on the server's port, and starts it again at once on the same files and port, after
        /// whileStopped has run.
        /// </summary>
        public void Restart(Action whileStopped = null)
        {
            Dispose();
            Admin.Dispose();
            whileStopped?.Invoke();
            Start();
        }

        /// <summary>
        /// A client carrying the user's token and session cookie.
        /// </summary>
        public HttpClient Login(string user, string pwd)
        {
            HttpClient client = NewClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", client.GetStringAsync("server/login/?user=" + user + "&pwd=" + pwd).Result);
            return client;
        }

        public HttpClient NewClient()
        {
            return new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri("http://localhost:" + Port + "/") };
        }

        public static StringContent Json(string json)
        {
            return new StringContent(json, Encoding.UTF8, "application/json");
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
