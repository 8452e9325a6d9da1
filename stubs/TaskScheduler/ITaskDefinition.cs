// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    public interface ITaskDefinition
    {
        IRegistrationInfo RegistrationInfo { get; }

        IPrincipal Principal { get; }

        ITaskSettings Settings { get; }

        IActionCollection Actions { get; }

        ITriggerCollection Triggers { get; }
    }
}
