// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    public interface ITrigger
    {
        string Id { get; set; }

        string StartBoundary { get; set; }

        string EndBoundary { get; set; }

        string ExecutionTimeLimit { get; set; }

        bool Enabled { get; set; }
    }
}
