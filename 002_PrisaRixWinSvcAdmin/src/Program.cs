using PrisaRix.Core;
using log4net;
using System;
using System.ServiceProcess;

namespace PrisaRix.WinSvcAdmin
{
    class Program
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        private static void Main(string[] args)
        {
            Log.Debug("WinSvcAdmin: Windows Service Admin started.");

            try
            {
                ServiceControllerStatus svcStatus = WinServiceUtils.GetServiceStatus(k.WinSvcName);
                Log.DebugFormat("WinSvcAdmin: Windows Service status is '{0}'.", svcStatus);

                Log.Info("Attempting to start windows service.");
                WinServiceUtils.StartService(k.WinSvcName);
                // Read the status again after StartService, which waits up to 30 seconds for the
                // service to run, so the log shows the state after the attempt.
                svcStatus = WinServiceUtils.GetServiceStatus(k.WinSvcName);
                Log.DebugFormat("WinSvcAdmin: Windows Service status is now '{0}'.", svcStatus);
            }
            catch (Exception ex)
            {
                // Any failure from status or start is logged here and not rethrown, so the tool
                // always exits normally.
                Log.Error("WinSvcAdmin: Error starting Windows Service", ex);
            }
        }
    }
}
