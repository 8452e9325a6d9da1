// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    using System.Net;

    public class BackgroundCopyManager3_0Class : IBackgroundCopyManager
    {
        /// <summary>
        /// BITS transfers in its own process; these jobs transfer in the caller's. Mono finds the paths of its
        /// certificate stores at a process's first TLS handshake without a lock, so two first handshakes at once
        /// (a job's and the caller's own) can store a wrong path and fail every later one. The paths are found
        /// here, on the thread that creates the manager, before any job transfers.
        /// </summary>
        static BackgroundCopyManager3_0Class()
        {
            typeof(WebRequest).Assembly.GetType("Mono.Btls.MonoBtlsProvider").GetMethod("GetSystemStoreLocation").Invoke(null, null);
        }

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
