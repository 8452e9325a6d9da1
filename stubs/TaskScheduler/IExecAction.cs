// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    public interface IExecAction : ITaskAction
    {
        string Path { get; set; }

        string WorkingDirectory { get; set; }

        string Arguments { get; set; }
    }
}
