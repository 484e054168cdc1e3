using System;
using System.Threading;
using System.ServiceProcess;
using System.Reflection;
using POSLib;

namespace POSWeightSvc {
    static class Program {
        static bool firstInstance;
        static Mutex mutex = new Mutex(true, "{E78EE8FA-95B4-4510-9F3B-E722B2E96BF7}", out firstInstance);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main() {
            // A second instance would compete for the same port and scale.
            if (!firstInstance) return;
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new POSWeightService() 
            };
            if (Environment.UserInteractive)
            {
                RunInteractive(ServicesToRun);
            }
            else
            {
                ServiceBase.Run(ServicesToRun);
            }
        }
        static void RunInteractive(ServiceBase[] servicesToRun)
        {
            Console.WriteLine("Services running in interactive mode.");
            Console.WriteLine();

            MethodInfo onStartMethod = typeof(ServiceBase).GetMethod("OnStart",
                BindingFlags.Instance | BindingFlags.NonPublic);

            foreach (ServiceBase service in servicesToRun)
            {
                Console.Write("Starting {0}...", service.ServiceName);
                onStartMethod.Invoke(service, new object[] { new string[] { } });
                Console.Write("Started");
            }

            // Put a loop here to make sure the process does not end.
            while (true)
            {
                Thread.Sleep(1000);
            }
        }
    }
}
