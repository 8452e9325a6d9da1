namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    /// <summary>
    /// A download's state with its byte counts, as one transport reports them.
    /// </summary>
    public class DownloadState
    {
        public DownloadState(GenericDownloadState state, ulong bytesTransferred, ulong bytesTotal)
        {
            State = state;
            BytesTransferred = bytesTransferred;
            BytesTotal = bytesTotal;
        }

        public GenericDownloadState State { get; private set; }

        public ulong BytesTransferred { get; private set; }

        public ulong BytesTotal { get; private set; }
    }
}
