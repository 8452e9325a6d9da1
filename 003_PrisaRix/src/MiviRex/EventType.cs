namespace MiviRex
{
    /// <summary>
    /// Telemetry event types. The names are sent to the server as text, so they keep the
    /// spelling the server expects.
    /// </summary>
    public enum EventType
    {
        DownloadStarted,
        DownloadCompleted,
        DownloadFailed,
        DOWNLOAD,
        InstallationStarted,
        InstallationCompleted,
        InstallationFailed,
        BIOSUpgradeStarted,
        BIOSUpgradeSuccessful,
        BIOSUpgradeFailure,
        BIOSUpgradeSkipped,
        DUPLog,
        DUPLogSkippedForLargeSize,
        Dup_ConfigError_HardwareIDWithYellowBang,
        Dup_ConfigError_HardwareIDNoLongerYellowBang,
        PluginHUDownloadAttempt,
        PluginHUDownloadSuccessful,
        PluginHUDownloadFailed,
        PluginHUInstallAttempt,
        PluginHUInstallSuccessful,
        PluginHUInstallFailed,
        PlatformCatalogName,
        ClientStatus,
        LaunchedAppFirstTimeOnBootup,
        ServiceUninstalled,
        Before32803ST
    }
}
