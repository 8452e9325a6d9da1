// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    public enum _TASK_CREATION
    {
        TASK_CREATE_OR_UPDATE = 6
    }
}
