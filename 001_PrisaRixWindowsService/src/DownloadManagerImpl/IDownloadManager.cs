namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    using System;
    using static PrisaRix.Core.Drivers.Models.SystemUpdateInfo;

    /// <summary>
    /// Queues update packages for background transfer, controls pausing and resuming, and reports
    /// completion.
    /// </summary>
    public interface IDownloadManager
    {
        /// <summary>
        ///     Gets the number of events to be processed at the end of the queue
        /// </summary>
        int PendingEventsCount { get; }

        /// <summary>Gets the number of currently active file transfers.</summary>
        /// <returns>The number of currently active file transfers.</returns>
        int ActiveTransfers { get; }

        /// <summary>
        /// Set once Initialize has run; callers check it before queuing or controlling transfers.
        /// </summary>
        bool Initialized { get; }

        /// <summary>
        /// Raised when a queued download finishes; subscribe before queuing to receive every
        /// completion.
        /// </summary>
        event EventHandler<OnDownloadCompletedEventArgs> DownloadCompleted;

        void Initialize();

        void Dispose();

        void QueueForDownload(UpdateInfo updateInfo);

        void PauseAll();

        /// <summary>Resumes transfer operations for all BITS processes in the queue.</summary>
        /// <param name="forceStopped">
        ///     Flag that indicates whether to resume transfer operations
        ///     for all BITS processes in the STOPPED or SUSPENDED state.
        /// </param>
        void ResumeAll(bool forceStopped);

        void PingWorkingThread();

        void RemoveDownload(IDownloadObject item);

    }
}
