// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    using System;
    using System.Linq;

    internal class TaskFolder : ITaskFolder
    {
        private readonly string _path;

        public TaskFolder(string path)
        {
            _path = path;
        }

        public IRegisteredTaskCollection GetTasks(int flags)
        {
            return new RegisteredTaskCollection(TaskStore.Names(_path).Select(name => new RegisteredTask(_path, name)));
        }

        public void DeleteTask(string name, int flags)
        {
            TaskStore.Delete(_path, name);
        }

        public IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, _TASK_LOGON_TYPE logonType, object sddl)
        {
            // Without a path the task is named by its registration URI (AppConfigUtil relies on this).
            string name = path ?? definition.RegistrationInfo.URI ?? Guid.NewGuid().ToString("B");
            TaskStore.Register(_path, name, (TaskDefinition)definition);
            return new RegisteredTask(_path, name);
        }
    }
}
