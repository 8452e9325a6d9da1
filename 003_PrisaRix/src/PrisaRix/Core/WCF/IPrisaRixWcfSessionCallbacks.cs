using System.ServiceModel;

namespace PrisaRix.Core.WCF
{
    /// <summary>
    /// Calls the service makes on a connected client. The one-way calls may be made from inside an
    /// operation without waiting on the client.
    /// </summary>
    public interface IPrisaRixWcfSessionCallbacks
    {
        [OperationContract(IsOneWay = true)]
        void ServiceShuttingDown();

        [OperationContract(IsOneWay = true)]
        void AboutToUpgrade();

        [OperationContract]
        bool PingTrayApp(string ping);

        [OperationContract(IsOneWay = true)]
        void EnableAutoCheckCallback();

        [OperationContract(IsOneWay = true)]
        void SetAppStateData(AppStateData stateData);
    }
}
