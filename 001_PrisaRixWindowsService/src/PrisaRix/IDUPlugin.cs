/*
 * Defines the error codes handed to OnError and the interface a download/update plugin implements:
 * setup with a download directory, check steps that take and return DownloadInfo, starting an
 * update, server URL access, list refresh and cleanup.
 */
namespace PrisaRix
{
  public enum DUPluginError
  {
    ERR_SIGNATURE_MISMATCH,
    ERR_NETWORK_DOWN,
    ERR_DOWNLOADS,
    ERR_UNKNOWN
  }

  interface IDUPlugin
  {
    bool Initialize(string downloadDir);
    DownloadInfo PreUpdateCheck();
    DownloadInfo DoUpdateCheck(DownloadInfo manifestsSuccessful,
      DownloadInfo manifestsFailed);
    UpdateResult InitiateUpdate(DownloadInfo packages,
      LaunchConfig cfg);

    void OnError(DUPluginError error,
      DownloadInfo packages);

    void SetDownloadServerURL(string url);
    string GetDownloadServerURL();
    DownloadInfo RefreshDownloadList(DownloadInfo packages);
    void Cleanup();
  }
}
