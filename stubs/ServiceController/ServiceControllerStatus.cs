// Stand-in for System.ServiceProcess.ServiceControllerStatus (the framework's values), for the
// ServiceController stand-in.
namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        Running = 4
    }
}
