// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    internal class TimeTrigger : ITimeTrigger
    {
        public string Id { get; set; }

        public string StartBoundary { get; set; }

        public string EndBoundary { get; set; }

        public string ExecutionTimeLimit { get; set; }

        public bool Enabled { get; set; }
    }
}
