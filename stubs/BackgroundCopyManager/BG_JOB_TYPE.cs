// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    public enum BG_JOB_TYPE
    {
        BG_JOB_TYPE_DOWNLOAD = 0
    }
}
