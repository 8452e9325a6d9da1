// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    internal class TaskDefinition : ITaskDefinition
    {
        public IRegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();

        public IPrincipal Principal { get; } = new Principal();

        public ITaskSettings Settings { get; } = new TaskSettings();

        public IActionCollection Actions { get; } = new ActionCollection();

        public ITriggerCollection Triggers { get; } = new TriggerCollection();
    }
}
