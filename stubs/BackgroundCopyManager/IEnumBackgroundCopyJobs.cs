// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    public interface IEnumBackgroundCopyJobs
    {
        void Next(uint count, out IBackgroundCopyJob job, out uint fetched);

        void Reset();

        void GetCount(out uint count);
    }
}
