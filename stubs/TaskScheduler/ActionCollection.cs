// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    using System.Collections.Generic;

    internal class ActionCollection : IActionCollection
    {
        public readonly List<ExecAction> Items = new List<ExecAction>();

        public ITaskAction Create(_TASK_ACTION_TYPE type)
        {
            // TASK_ACTION_EXEC is the only action type there is here.
            var action = new ExecAction();
            Items.Add(action);
            return action;
        }
    }
}
