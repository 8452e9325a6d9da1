// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    public class BackgroundCopyManager3_0Class : IBackgroundCopyManager
    {
        public void CreateJob(string displayName, BG_JOB_TYPE type, ref GUID jobId, ref IBackgroundCopyJob job)
        {
            // BG_JOB_TYPE_DOWNLOAD is the only job type there is here.
            CopyJob created = JobQueue.Create(displayName);
            jobId = GUID.From(created.Id);
            job = created;
        }

        public void EnumJobs(uint flags, out IEnumBackgroundCopyJobs jobs)
        {
            // flags 0 asks for this user's jobs: here all jobs of this process and those kept by earlier ones.
            jobs = new ListEnumerator(JobQueue.All());
        }
    }
}
