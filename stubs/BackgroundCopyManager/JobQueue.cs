// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// The jobs of this process, and the folder where every unfinished job is kept as "&lt;id&gt;.job" so that a
    /// later process finds it again (BITS keeps its queue across restarts). The folder is PRISARIX_BITS_DIR,
    /// by default PrisaRixBits in the temporary folder.
    /// </summary>
    internal static class JobQueue
    {
        private static readonly Dictionary<Guid, CopyJob> Jobs = new Dictionary<Guid, CopyJob>();

        private static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("PRISARIX_BITS_DIR") ?? Path.Combine(Path.GetTempPath(), "PrisaRixBits");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        public static string RecordPath(Guid id)
        {
            return Path.Combine(Folder, id.ToString("D") + ".job");
        }

        public static CopyJob Create(string name)
        {
            // BITS creates a job suspended: it starts at Resume.
            var job = new CopyJob(Guid.NewGuid(), name, BG_JOB_STATE.BG_JOB_STATE_SUSPENDED);
            job.Save();
            lock (Jobs)
            {
                Jobs.Add(job.Id, job);
            }
            return job;
        }

        public static List<CopyJob> All()
        {
            lock (Jobs)
            {
                foreach (string path in Directory.GetFiles(Folder, "*.job"))
                {
                    Guid id = Guid.Parse(Path.GetFileNameWithoutExtension(path));
                    if (!Jobs.ContainsKey(id))
                        Jobs.Add(id, CopyJob.Load(id, path));
                }
                return Jobs.Values.ToList();
            }
        }

        public static void Remove(CopyJob job)
        {
            lock (Jobs)
            {
                Jobs.Remove(job.Id);
            }
            File.Delete(RecordPath(job.Id));
        }
    }
}
