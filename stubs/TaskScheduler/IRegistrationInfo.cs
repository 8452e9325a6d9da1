// Stand-in for the Windows Task Scheduler 2.0 COM interop (TaskScheduler, from taskschd.dll): records tasks in a file, never runs them.
namespace TaskScheduler
{
    public interface IRegistrationInfo
    {
        string Author { get; set; }

        string URI { get; set; }

        string Description { get; set; }

        string Date { get; set; }
    }
}
