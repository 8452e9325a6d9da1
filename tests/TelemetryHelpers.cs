using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using PrisaRix.Core;

namespace PrisaRix.Tests
{
    /// <summary>
    /// The registry and files the telemetry, heartbeat and self-upgrade tests set up and read.
    /// </summary>
    public static class TelemetryHelpers
    {
        public static readonly string MessageQueueFile = Path.Combine(k.File.AppDataPath, "MessageQueue.bin");
        public static readonly string TasksFile = Path.Combine(StandIns.Root, "tasks.txt");
        private static readonly string SettingsKey = string.Format(@"SOFTWARE\{0}\{1}", k.Registry.Manufacturer, k.Registry.ApplicationName);

        /// <summary>
        /// Forgets the service's settings and queued telemetry, as on a machine where it never ran.
        /// </summary>
        public static void FreshRegistry()
        {
            Registry.LocalMachine.DeleteSubKeyTree(SettingsKey, false);
            File.Delete(MessageQueueFile);
        }

        /// <summary>
        /// Forgets earlier self-upgrades: the downloaded installer and the attempts that
        /// WeShouldSelfUpdate counts (State.NumUpgradesCompleted, a user-scoped setting that Mono
        /// keeps in a user.config folder beside the service exe, its working directory).
        /// </summary>
        public static void NeverUpgraded(string installerFolder)
        {
            string exeDir = Path.Combine(StandIns.Repo, "001_PrisaRixWindowsService", "bin", "Debug", "net48");
            foreach (var dir in Directory.GetDirectories(exeDir, "PrisaRixWindowsService.exe_Url_*").Concat(new[] { Path.Combine(k.File.DownloadsPath, installerFolder) }))
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            File.Delete(TasksFile);
        }

        /// <summary>
        /// The event type of each recorded telemetry request, waiting as StandIns.Telemetry does.
        /// </summary>
        public static List<string> Events(params string[] waitFor)
        {
            return StandIns.Telemetry(waitFor).Select(l => (string)((Dictionary<string, object>)StandIns.Parse(l)["query"])["eventTypeName"]).ToList();
        }

        /// <summary>
        /// A PE file (this test assembly) signed by osslsigncode with a certificate made now for
        /// "CN=Torritix Inc".
        /// </summary>
        public static byte[] SignedInstaller()
        {
            string dir = Path.Combine(StandIns.Root, "signing");
            Directory.CreateDirectory(dir);
            File.Copy(typeof(TelemetryHelpers).Assembly.Location, Path.Combine(dir, "unsigned.exe"), true);
            File.Delete(Path.Combine(dir, "signed.exe"));
            Run(dir, "openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj \"/CN=Torritix Inc\" -keyout key.pem -out cert.pem");
            Run(dir, "osslsigncode", "sign -certs cert.pem -key key.pem -in unsigned.exe -out signed.exe");
            return File.ReadAllBytes(Path.Combine(dir, "signed.exe"));
        }

        public static string Md5(byte[] content)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(content)).Replace("-", "");
        }

        /// <summary>
        /// The process that mono-service's lock file names, as the service control manager's
        /// stand-in finds the service.
        /// </summary>
        public static Process ServiceProcess()
        {
            return Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(StandIns.Root, "service.lock")).Trim()));
        }

        private static void Run(string dir, string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(file + " failed: " + output);
            }
        }
    }
}
