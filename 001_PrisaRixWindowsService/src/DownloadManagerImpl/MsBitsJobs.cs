/*
 * Works like MsBitsFiles, but for a BITS job enumerator: the base receives closures that reset it,
 * fetch the next job and read the job count.
 */
using System.Collections.Generic;
namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    public class MsBitsJobs : MsBitsEnum<BackgroundCopyManager.IBackgroundCopyJob> {
    public MsBitsJobs(BackgroundCopyManager.IEnumBackgroundCopyJobs jobs)
      : base(() => jobs.Reset(), () => jobItem(jobs), () => jobCount(jobs)) {
    }

      // Enumerate over the jobs.
      static BackgroundCopyManager.IBackgroundCopyJob jobItem(BackgroundCopyManager.IEnumBackgroundCopyJobs jobs) {
        BackgroundCopyManager.IBackgroundCopyJob job;
        uint fetched = 0;
        // Fetches one job; if fetched is not 1, no job was returned, so null comes back instead of
        // the out value.
        jobs.Next(1, out job, out fetched);
        return fetched == 1 ? job : null;
      }

      static int jobCount(BackgroundCopyManager.IEnumBackgroundCopyJobs jobs) {
        uint count;
        jobs.GetCount(out count);
        return (int)count;
      }

  }
}
