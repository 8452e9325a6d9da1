namespace PrisaRix.Core.WCF
{
    /// <summary>
    /// The service's overall state, pushed to the clients in AppStateData and sent to the
    /// telemetry server by name.
    /// </summary>
    public enum AppState
    {
        Unknown,
        Initializing,
        Idle,
        Polling,
        Listed,
        Downloading,
        Downloaded,
        Installing,
        InstallingBios,
        InstallationComplete,
        Cancelling
    }
}
