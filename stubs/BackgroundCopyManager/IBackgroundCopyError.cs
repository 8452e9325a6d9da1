// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    public interface IBackgroundCopyError
    {
        void GetError(ref BG_ERROR_CONTEXT context, ref int code);

        void GetErrorDescription(uint languageId, ref string description);

        void GetErrorContextDescription(uint languageId, ref string description);
    }
}
