// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    internal class Principal : IPrincipal
    {
        public string DisplayName { get; set; }

        public string Id { get; set; }

        public string GroupId { get; set; }

        public _TASK_RUNLEVEL RunLevel { get; set; }

        public _TASK_LOGON_TYPE LogonType { get; set; }
    }
}
