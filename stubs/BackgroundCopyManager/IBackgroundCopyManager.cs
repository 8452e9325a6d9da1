// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    public interface IBackgroundCopyManager
    {
        void CreateJob(string displayName, BG_JOB_TYPE type, ref GUID jobId, ref IBackgroundCopyJob job);

        void EnumJobs(uint flags, out IEnumBackgroundCopyJobs jobs);
    }
}
