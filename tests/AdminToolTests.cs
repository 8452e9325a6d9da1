using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace PrisaRix.Tests
{
    public class AdminToolTests
    {
        [Fact]
        public void AdminToolStartsTheServiceFromItsImagePath()
        {
            // Serves the example site's app config under the same relative path the service
            // requests it by.
            StandIns.Serve(ServiceRunner.AppConfigPath, File.ReadAllText(Path.Combine(StandIns.Repo, "examples", "site", ServiceRunner.AppConfigPath)));
            string lockFile = Path.Combine(StandIns.Root, "scm", "PrisaRix.lock");
            // Remembers the log's current length (0 if there is no log yet), so LogSince returns
            // only what this run appends.
            long logStart = File.Exists(ServiceRunner.ServiceLog) ? new FileInfo(ServiceRunner.ServiceLog).Length : 0;
            var start = new ProcessStartInfo(Path.Combine(StandIns.Repo, "002_PrisaRixWinSvcAdmin", "bin", "Debug", "net48", "PrisaRixWinSvcAdmin.exe")) { UseShellExecute = false };
            // These variables send the lock file, task file, reboot file and BITS directory into
            // the test root.
            start.EnvironmentVariables["PRISARIX_SERVICE_LOCK_DIR"] = Path.GetDirectoryName(lockFile);
            start.EnvironmentVariables["PRISARIX_TASKS_FILE"] = Path.Combine(StandIns.Root, "tasks.txt");
            start.EnvironmentVariables["PRISARIX_REBOOT_FILE"] = Path.Combine(StandIns.Root, "reboot.txt");
            start.EnvironmentVariables["PRISARIX_BITS_DIR"] = Path.Combine(StandIns.Root, "bits");
            using (var admin = Process.Start(start))
                Assert.True(admin.WaitForExit(60000));

            // The lock file holds the started service's pid; Trim drops a trailing newline.
            string pid = File.ReadAllText(lockFile).Trim();
            try
            {
                var sw = Stopwatch.StartNew();
                // Polls every 250 ms for up to 90 s.
                while (!LogSince(logStart).Contains("Receiver Started") && sw.Elapsed.TotalSeconds < 90)
                    Thread.Sleep(250);
                Assert.Contains("Receiver Started", LogSince(logStart));
            }
            finally
            {
                // Stops the service as the stand-in's README says: SIGTERM to the lock file's pid.
                Process.Start("kill", "-TERM " + pid).WaitForExit();
                // Waits up to 60 s (240 × 250 ms) for the /proc entry to go, so the next test does
                // not meet a running service.
                for (int i = 0; i < 240 && Directory.Exists("/proc/" + pid); i++)
                    Thread.Sleep(250);
            }
        }

        private static string LogSince(long start)
        {
            // Shares ReadWrite and Delete because the service may still have the log open.
            using (var stream = new FileStream(ServiceRunner.ServiceLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Seeking past the earlier length skips lines left by previous runs.
                stream.Seek(start, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }
}
