// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    public interface IRegisteredTask
    {
        string Name { get; }

        IRunningTask Run(object parameters);
    }
}
