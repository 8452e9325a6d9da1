/*
 * Names the transport-neutral states that a download object reports.
 */
namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    public enum GenericDownloadState
    {
        /// <summary>
        /// This member has value zero, so a default-initialized state reads as Unknown.
        /// </summary>
        Unknown,
        Queued,
        Connecting,
        Transferring,
        Stopped,
        Pending,
        Error,
        TemporaryError,
        Transferred,
        Acknowledged,
        Cancelled
    }
}
