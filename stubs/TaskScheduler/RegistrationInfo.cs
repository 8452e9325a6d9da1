// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    internal class RegistrationInfo : IRegistrationInfo
    {
        public string Author { get; set; }

        public string URI { get; set; }

        public string Description { get; set; }

        public string Date { get; set; }
    }
}
