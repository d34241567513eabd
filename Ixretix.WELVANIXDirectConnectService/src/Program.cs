using System;
using System.Reflection;
using System.ServiceProcess;

namespace Ixretix.WELVANIXDirectConnectService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] servicesToRun = new ServiceBase[] {
                new WELVANIXDirectConnectWindowsService()
            };

            if (Environment.UserInteractive) // This checks to see if the service is running normally or in interactive mode
            {
                RunInteractive(servicesToRun); //If running in interactive mode, then provide for Visual Studio Debugging
            }
            else
            {
                ServiceBase.Run(servicesToRun);
            }
        }

        private static void RunInteractive(ServiceBase[] servicesToRun)
        {
            Console.WriteLine("Services running in interactive mode."); //A best practice when running interactively
            Console.WriteLine();

            // OnStart is protected, so it is reached by reflection; invoking this base method
            // still runs each service's override.
            MethodInfo onStartMethod = typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic);

            foreach (ServiceBase service in servicesToRun)
            {
                Console.WriteLine("Starting {0}...", service.ServiceName);
                // An empty argument array is passed because no start parameters are supplied
                // interactively.
                onStartMethod.Invoke(service, new object[] { new string[] { } });
                Console.WriteLine("Started");
            }

            // Blocks until Enter so the process stays alive while the services run; they are not
            // stopped here.
            Console.ReadLine();
        }
    }
}
