// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    public interface IBackgroundCopyFile
    {
        void GetLocalName(ref string name);

        void GetRemoteName(ref string name);
    }
}
