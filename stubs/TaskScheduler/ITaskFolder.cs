// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    public interface ITaskFolder
    {
        IRegisteredTaskCollection GetTasks(int flags);

        void DeleteTask(string name, int flags);

        IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, _TASK_LOGON_TYPE logonType, object sddl);
    }
}
