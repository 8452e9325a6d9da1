// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    internal class RegisteredTask : IRegisteredTask
    {
        private readonly string _folder;

        public RegisteredTask(string folder, string name)
        {
            _folder = folder;
            Name = name;
        }

        public string Name { get; private set; }

        public IRunningTask Run(object parameters)
        {
            // The run request is recorded; the action is never executed.
            TaskStore.RecordRun(_folder, Name);
            return new RunningTask();
        }
    }
}
