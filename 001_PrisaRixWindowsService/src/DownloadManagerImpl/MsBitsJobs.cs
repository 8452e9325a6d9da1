using System.Collections.Generic;
namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    public class MsBitsJobs : MsBitsEnum<BackgroundCopyManager.IBackgroundCopyJob> {
    protected override IEnumerator<BackgroundCopyManager.IBackgroundCopyJob> CreateEnumerator() {
      BackgroundCopyManager.IEnumBackgroundCopyJobs jobs = new BackgroundCopyManager.IEnumBackgroundCopyJobs();

      // Enumerate over the jobs.
      BackgroundCopyManager.IBackgroundCopyJob jobItem() {
        BackgroundCopyManager.IBackgroundCopyJob job;
        uint fetched = 0;
        jobs.Next(1, out job, out fetched);
        return fetched == 1 ? job : null;
      }

      int jobCount() {
        uint count;
        jobs.GetCount(out count);
        return (int)count;
      }

      return new MsBitsEnumerator<BackgroundCopyManager.IBackgroundCopyJob>(delegate { return jobs != null; },
        jobItem, jobCount);
    }

  }
}
