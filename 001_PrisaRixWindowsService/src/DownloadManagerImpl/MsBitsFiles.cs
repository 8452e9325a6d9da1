/*
 * Presents a BITS file enumerator through the MsBitsEnum base by giving it three closures over the
 * same enumerator, which reset it, fetch the next file and read the count.
 */
using System.Collections.Generic;
namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    public class MsBitsFiles : MsBitsEnum<BackgroundCopyManager.IBackgroundCopyFile>
  {
    public MsBitsFiles(BackgroundCopyManager.IEnumBackgroundCopyFiles files)
      : base(() => files.Reset(), () => fileItem(files), () => jobCount(files)) {
    }

      // Enumerate over the files.
      static BackgroundCopyManager.IBackgroundCopyFile fileItem(BackgroundCopyManager.IEnumBackgroundCopyFiles files) {
        BackgroundCopyManager.IBackgroundCopyFile file;
        uint fetched = 0;
        // Requests a single item; if the enumerator has none left, fetched is not 1 and the method
        // returns null.
        files.Next(1, out file, out fetched);
        return fetched == 1 ? file : null;
      }

      static int jobCount(BackgroundCopyManager.IEnumBackgroundCopyFiles files) {
        uint count;
        files.GetCount(out count);
        // The uint count from BITS is cast to int for the base.
        return (int)count;
      }
  }
}
