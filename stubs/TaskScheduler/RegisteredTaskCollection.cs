// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    internal class RegisteredTaskCollection : IRegisteredTaskCollection
    {
        private readonly List<IRegisteredTask> _tasks;

        public RegisteredTaskCollection(IEnumerable<IRegisteredTask> tasks)
        {
            _tasks = tasks.ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return _tasks.GetEnumerator();
        }
    }
}
