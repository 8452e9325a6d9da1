using System;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
	/// <summary>
	/// Flags indicating the types of events for which the notification interface's callback methods are called.
	/// Specify zero for this parameter if the notification interface doesn't implement any of the callback methods.
	/// </summary>
	[Flags]
	public enum MsBitsNotifyFlags
	{
		/// <summary>
		/// Call the IBackgroundCopyCallback::JobTransferred() method when the job is transferred or the job has been canceled.
		/// </summary>
		BgNotifyJobTransferred = 1,

		/// <summary>
		/// Call the IBackgroundCopyCallback::JobError() method when a nonrecoverable job error occurs.
		/// </summary>
		BgNotifyJobError = 2,

		/// <summary>
		/// Specifies that no events should be generated.
		/// </summary>
		BgNotifyDisable = 4,

		/// <summary>
		/// Call the IBackgroundCopyCallback::JobModification() method when progress is made transferring the files.
		/// BITS calls this method only if at least 500 milliseconds have elapsed since it last called the method, 
		/// so your implementation of the method may not be called for all progress changes.
		/// </summary>
		BgNotifyJobModification = 8,

		/// <summary>
		/// Call the IBackgroundCopyCallback::FileTransferred() method when BITS has successfully transferred all
		/// bytes in a file.
		/// </summary>
		BgNotifyFileTransferred = 16,

		/// <summary>
		/// A union of all notifications except disabled: {BgNotifyJobTransferred, BgNotifyJobError, BgNotifyJobModification, BgNotifyFileTransferred}
		/// </summary>
		BgNotifyAll = BgNotifyJobTransferred | BgNotifyJobError | BgNotifyJobModification | BgNotifyFileTransferred
	}
}
