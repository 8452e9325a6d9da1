using System.Collections.Generic;
namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    public class MsBitsFiles : MsBitsEnum<BackgroundCopyManager.IBackgroundCopyFile>
  {
    protected override IEnumerator<BackgroundCopyManager.IBackgroundCopyFile> CreateEnumerator() {
      BackgroundCopyManager.IEnumBackgroundCopyFiles files = new BackgroundCopyManager.IEnumBackgroundCopyFiles();

      // Enumerate over the files.
      BackgroundCopyManager.IBackgroundCopyFile fileItem() {
        BackgroundCopyManager.IBackgroundCopyFile file;
        uint fetched = 0;
        files.Next(1, out file, out fetched);
        return fetched == 1 ? file : null;
      }

      int jobCount() {
        uint count;
        files.GetCount(out count);
        return (int)count;
      }

      return new MsBitsEnumerator<BackgroundCopyManager.IBackgroundCopyFile>(delegate { return files != null; },
        fileItem, jobCount);
    }
  }
}
