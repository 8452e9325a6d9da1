/*
 * Lets a transport report a download's progress, acknowledgement, temporary errors and failures,
 * and attach a message to failures.
 */
namespace PrisaRix.WindowsService.DownloadManagerImpl
{
	public interface IDownloadTransportCallbacks
	{
        void OnDownloadTemporaryError(IDownloadObject item);
		void OnDownloadAcknowledged(IDownloadObject item);
		void OnDownloadFailed(IDownloadObject item, string message);
		void OnDownloadUpdated(IDownloadObject item);
	}
}
