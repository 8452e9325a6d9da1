// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    internal class ExecAction : IExecAction
    {
        public string Id { get; set; }

        public string Path { get; set; }

        public string WorkingDirectory { get; set; }

        public string Arguments { get; set; }
    }
}
