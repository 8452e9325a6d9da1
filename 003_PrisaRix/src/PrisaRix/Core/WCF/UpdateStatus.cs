namespace PrisaRix.Core.WCF
{
   
    /// <summary>
    /// Members have implicit values 0 to 9; reordering changes the values WCF clients see.
    /// </summary>
    public enum UpdateStatus
    {
        ReadyToDownload,
        DownloadFailed,
        Downloaded,
        ReadyToInstall,
        Installed,
        InstallFailed,
        InstalledRebootRequired,
        Listed,
        Error,
        Completed
    }
}
