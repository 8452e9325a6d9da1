// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    public interface IBackgroundCopyFile3 : IBackgroundCopyFile
    {
        void GetTemporaryName(ref string name);
    }
}
