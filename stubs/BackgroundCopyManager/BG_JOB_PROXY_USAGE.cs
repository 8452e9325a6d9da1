// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    public enum BG_JOB_PROXY_USAGE
    {
        BG_JOB_PROXY_USAGE_OVERRIDE = 2
    }
}
