// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    using System;
    using System.IO;
    using System.Net;

    internal class CopyError : IBackgroundCopyError
    {
        private readonly BG_ERROR_CONTEXT _context;
        private readonly int _code;
        private readonly string _description;

        /// <summary>
        /// BITS retries a transient error after the job's minimum retry delay; any other error stops the job.
        /// </summary>
        public readonly bool Transient;

        private CopyError(BG_ERROR_CONTEXT context, int code, string description, bool transient)
        {
            _context = context;
            _code = code;
            _description = description;
            Transient = transient;
        }

        /// <summary>
        /// Maps a failed transfer step to the BITS error: a failure on the temporary file is a local file
        /// error (a missing folder is transient, so the job's owner can recreate it), an HTTP status is
        /// BG_E_HTTP_ERROR_nnn = 0x80190000 + nnn, anything else is a transient transport error.
        /// </summary>
        public static CopyError From(Exception e, bool localFile)
        {
            if (localFile)
                return new CopyError(BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE, e.HResult, e.Message, e is DirectoryNotFoundException);
            var web = e as WebException;
            var response = web == null ? null : web.Response as HttpWebResponse;
            if (response != null)
                return new CopyError(BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_REMOTE_FILE, unchecked((int)0x80190000) + (int)response.StatusCode, e.Message, false);
            return new CopyError(BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_GENERAL_TRANSPORT, web == null ? e.HResult : TransportCode(web.Status), e.Message, true);
        }

        /// <summary>
        /// The BG_E_* codes of the project's BgHresult for the network failures.
        /// </summary>
        private static int TransportCode(WebExceptionStatus status)
        {
            switch (status)
            {
                case WebExceptionStatus.ConnectFailure:
                    return unchecked((int)0x8020002D);
                case WebExceptionStatus.ConnectionClosed:
                    return unchecked((int)0x8020002E);
                case WebExceptionStatus.NameResolutionFailure:
                    return unchecked((int)0x80200031);
                case WebExceptionStatus.ReceiveFailure:
                    return unchecked((int)0x80200036);
                case WebExceptionStatus.SecureChannelFailure:
                    return unchecked((int)0x80200038);
                case WebExceptionStatus.SendFailure:
                    return unchecked((int)0x80200039);
                case WebExceptionStatus.Timeout:
                    return unchecked((int)0x8020003B);
                case WebExceptionStatus.TrustFailure:
                    return unchecked((int)0x8020003C);
                default:
                    return unchecked((int)0x8020003D);
            }
        }

        public void GetError(ref BG_ERROR_CONTEXT context, ref int code)
        {
            context = _context;
            code = _code;
        }

        public void GetErrorDescription(uint languageId, ref string description)
        {
            description = _description;
        }

        public void GetErrorContextDescription(uint languageId, ref string description)
        {
            switch (_context)
            {
                case BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE:
                    description = "The error occurred while the local file was being processed.";
                    break;
                case BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_REMOTE_FILE:
                    description = "The error occurred while the remote file was being processed.";
                    break;
                default:
                    description = "The error occurred in the transport layer: the client could not reach the server.";
                    break;
            }
        }
    }
}
