// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    public interface IPrincipal
    {
        string DisplayName { get; set; }

        string Id { get; set; }

        string GroupId { get; set; }

        _TASK_RUNLEVEL RunLevel { get; set; }

        _TASK_LOGON_TYPE LogonType { get; set; }
    }
}
