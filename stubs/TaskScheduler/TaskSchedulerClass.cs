// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    public class TaskSchedulerClass
    {
        public void Connect(object serverName, object user, object domain, object password)
        {
            // Only the local scheduler exists here (the callers pass nulls), so there is nothing to connect to.
        }

        public ITaskFolder GetFolder(string path)
        {
            return new TaskFolder(path);
        }

        public ITaskDefinition NewTask(uint flags)
        {
            return new TaskDefinition();
        }
    }
}
