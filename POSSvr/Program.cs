/*
 * Chooses how the program runs. With /openDialog it initialises Server and shows the form.
 * Otherwise it builds the service and either hands it to the service control manager or, when
 * started interactively, starts it directly and keeps the process alive.
 */
using System;
using System.ServiceProcess;
using System.Reflection;
using System.Threading;
using System.Linq;
using System.Windows.Forms;

namespace POSSvr
{
	static class Program
    {
        /// <summary>
        /// Punto de entrada principal para la aplicación.
        /// </summary>
        static void Main(string[] args)
        {
            // The configuration window: FormServer relaunches this program with /openDialog.
            if (args.Contains("/openDialog"))
            {
                Server.Init(false);
                Application.Run(new FormServer(Server.Config));
                return;
            }
            ServiceBase[] servicesToRun = new ServiceBase[] { new POSService() };

            if (Environment.UserInteractive)
            {
                RunInteractive(servicesToRun, args);
            }
            else
            {
                ServiceBase.Run(servicesToRun);
            }
        }

        static void RunInteractive(ServiceBase[] servicesToRun, string[] args)
        {
            Console.WriteLine("Services running in interactive mode.");
            Console.WriteLine();

            // OnStart is protected, so it is invoked through reflection with NonPublic, and
            // passing args through lets /testing work in this mode too.
            MethodInfo onStartMethod = typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic);

            foreach (ServiceBase service in servicesToRun)
            {
                Console.Write("Starting {0}...", service.ServiceName);
                onStartMethod.Invoke(service, new object[] { args });
                Console.Write("Started");
            }
          
            // Loop while testing some command...
            while (true)
            {
                // The endless sleep keeps the process and the host started in OnStart alive, so
                // only ending the process stops it.
                Thread.Sleep(1000);
            }
        }
        public static bool debug = false;
    }
}
