using PrisaRix.Core;
using log4net;
using System;
using System.ServiceProcess;

namespace PrisaRix.WinSvcAdmin
{
    /// <summary>
    /// Reads and starts a Windows service through the service control manager.
    /// </summary>
    public static class WinServiceUtils
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        public static ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            using (var controller = new ServiceController(serviceName))
            {
                return controller.Status;
            }
        }

        /// <summary>
        /// Starts the service unless it is already running or starting, and waits up to 30
        /// seconds for it to run.
        /// </summary>
        public static void StartService(string serviceName)
        {
            using (var controller = new ServiceController(serviceName))
            {
                if (controller.Status == ServiceControllerStatus.Running || controller.Status == ServiceControllerStatus.StartPending)
                {
                    Log.InfoFormat("Service '{0}' is already {1}.", serviceName, controller.Status);
                    return;
                }
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }
    }
}
