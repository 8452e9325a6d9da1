/*
 * Identifies a download's transport; MsBits is its only member and also the default value.
 */
namespace PrisaRix.WindowsService.DownloadManagerImpl
{
	public enum NetworkProvider
	{
		MsBits
	}
}
