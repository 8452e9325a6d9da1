// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    public interface IBackgroundCopyCallback
    {
        void JobTransferred(IBackgroundCopyJob job);

        void JobError(IBackgroundCopyJob job, IBackgroundCopyError error);

        void JobModification(IBackgroundCopyJob job, uint reserved);
    }
}
