// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    using System.Collections.Generic;

    internal class TriggerCollection : ITriggerCollection
    {
        public readonly List<TimeTrigger> Items = new List<TimeTrigger>();

        public ITrigger Create(_TASK_TRIGGER_TYPE2 type)
        {
            // TASK_TRIGGER_TIME is the only trigger type there is here.
            var trigger = new TimeTrigger();
            Items.Add(trigger);
            return trigger;
        }
    }
}
