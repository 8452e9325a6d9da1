// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    using System.Collections.Generic;

    internal class JobEnumerator : IEnumBackgroundCopyJobs
    {
        private readonly List<CopyJob> _jobs;
        private int _next;

        public JobEnumerator(List<CopyJob> jobs)
        {
            _jobs = jobs;
        }

        public void Next(uint count, out IBackgroundCopyJob job, out uint fetched)
        {
            // The interop hands back one job per call, whatever the count.
            job = _next < _jobs.Count ? _jobs[_next++] : null;
            fetched = job == null ? 0u : 1u;
        }

        public void Reset()
        {
            _next = 0;
        }

        public void GetCount(out uint count)
        {
            count = (uint)_jobs.Count;
        }
    }
}
