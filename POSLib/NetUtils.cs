/*
 * Opens a TCP port in the Windows firewall, deletes HTTP URL reservations for a port, and tests
 * whether a port can be bound. The netsh calls go through one runner that starts netsh with no
 * window and waits up to ten seconds. Callers get no result back from it.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace POSLib
{
    /// <summary>
    /// Firewall rules and URL reservations go through Windows' netsh; where it is absent the
    /// failure is only logged.
    /// </summary>
    public static class NetUtils
    {
        public static void InstallFirewallRule(int port)
        {
            // Each port gets its own rule name; for example, port 8080 makes the rule "POS Server
            // 8080".
            RunNetsh("advfirewall firewall add rule name=\"POS Server " + port + "\" dir=in action=allow protocol=TCP localport=" + port);
        }

        /// <summary>
        /// The addresses the server listens on for the port: this machine, by name.
        /// </summary>
        public static Uri[] GetUriParams(int port)
        {
            return new Uri[] { new Uri("http://localhost:" + port + "/") };
        }

        public static void RemoveUrisReservation(Uri[] uris, int port)
        {
            foreach (Uri uri in uris)
            {
                RunNetsh("http delete urlacl url=http://+:" + port + uri.AbsolutePath);
            }
        }

        public static bool CheckPortAvailable(int port)
        {
            try
            {
                TcpListener listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static void RunNetsh(string arguments)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true };
                using (Process process = Process.Start(info))
                {
                    process.WaitForExit(10000);
                }
            }
            catch (Exception ex)
            {
                // Named in full because POSLib has its own Trace class, which writes log files
                // instead.
                System.Diagnostics.Trace.WriteLine("NetUtils: netsh " + arguments + ": " + ex.Message);
            }
        }
    }
}
