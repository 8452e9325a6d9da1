// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    /// <summary>
    /// Only part of BITS IBackgroundCopyJob; the real interface also has GetTimes and
    /// SetDescription.
    /// </summary>
    public interface IBackgroundCopyJob
    {
        void AddFile(string remoteUrl, string localName);

        void GetId(ref GUID id);

        void GetDisplayName(out string name);

        void GetState(ref BG_JOB_STATE state);

        void GetProgress(ref _BG_JOB_PROGRESS progress);

        void GetError(ref IBackgroundCopyError error);

        void EnumFiles(ref IEnumBackgroundCopyFiles files);

        void SetNotifyInterface(object notify);

        void SetNotifyFlags(uint flags);

        void SetMinimumRetryDelay(uint seconds);

        void SetPriority(BG_JOB_PRIORITY priority);

        void SetProxySettings(BG_JOB_PROXY_USAGE usage, string proxyList, string proxyBypassList);

        void Resume();

        void Suspend();

        void Cancel();

        void Complete();
    }
}
