// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    [System.Flags]
    public enum BG_JOB_NOTIFY_FLAGS
    {
        BG_NOTIFY_JOB_TRANSFERRED = 1,
        BG_NOTIFY_JOB_ERROR = 2,
        BG_NOTIFY_JOB_MODIFICATION = 8
    }
}
