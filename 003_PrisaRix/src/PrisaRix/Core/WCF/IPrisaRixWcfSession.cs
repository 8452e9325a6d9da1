using System.Collections.Generic;
using System.ServiceModel;

namespace PrisaRix.Core.WCF
{
    /// <summary>
    /// The session the tray app (and an allowed third party) holds with the service.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IPrisaRixWcfSessionCallbacks))]
    public interface IPrisaRixWcfSession
    {
        [OperationContract]
        bool Initialize(int processId, string key);

        [OperationContract]
        void SetAppSettingString(string settingName, string settingValue);

        [OperationContract]
        void SetAppSettingInt(string settingName, int settingValue);

        [OperationContract]
        void RebootMachine();

        [OperationContract]
        void PollForUpdates();

        [OperationContract]
        void SetCriticalityFilter(CriticalityFilter criticalityLevel);

        [OperationContract]
        void Install(List<Update> updatesToInstall);

        [OperationContract]
        void InstallBios(List<Update> updatesToInstall);

        [OperationContract]
        void Download(List<Update> updatesToDownload);

        [OperationContract]
        string PingService(string pingStr);

        [OperationContract]
        void CancelDownloads();

        [OperationContract]
        void RequestState();

        [OperationContract]
        AutoCheckStatus IsAutoCheckEnabled();

        [OperationContract]
        AutoCheckStatus EnableAutoCheck();

        [OperationContract]
        ApplicationStatus RequestApplicationStatus();
    }
}
