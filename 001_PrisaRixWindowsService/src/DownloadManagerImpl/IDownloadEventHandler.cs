/*
 * Declares one HandleEvent overload per download event type, so the overload that runs is picked
 * from the event argument's compile-time type.
 */
namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    public interface IDownloadEventHandler
    {
        void HandleEvent(EventAddDigitalDownload evt);

        void HandleEvent(EventCompleted evt);       
            
        void HandleEvent(EventUpdated evt);

        void HandleEvent(EventTemporaryError evt);

        void HandleEvent(EventError evt);
        void HandleEvent(EventPauseAll evt);
        void HandleEvent(EventResumeAll evt);
    }
}
