/*
 * Names the kinds of failure a download can end with, plus None for no error.
 */
namespace PrisaRix.WindowsService.DownloadManagerImpl
{
  public enum DownloadErrorType
  {
    None,
    Http403,
    RetryTimeout,
    Unknown
  }
}
