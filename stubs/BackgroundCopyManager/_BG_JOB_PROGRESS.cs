// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    public struct _BG_JOB_PROGRESS
    {
        /// <summary>
        /// ulong.MaxValue (BG_SIZE_UNKNOWN) until the server has given the size of every file.
        /// </summary>
        public ulong BytesTotal;
        public ulong BytesTransferred;
    }
}
