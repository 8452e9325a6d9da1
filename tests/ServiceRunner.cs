using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PrisaRix.Core;
using PrisaRix.Examples;

namespace PrisaRix.Tests
{
    /// <summary>
    /// Runs the built service under mono-service as the README starts it, with the stand-in
    /// server up, and connects example tray clients to its endpoint.
    /// </summary>
    public sealed class ServiceRunner : IDisposable
    {
        public static readonly string ServiceLog = Path.Combine(k.File.LogPath, "Service.Log");
        private static readonly string ExeDir = Path.Combine(StandIns.Repo, "001_PrisaRixWindowsService", "bin", "Debug", "net48");
        public const string AppConfigPath = "noauth/prisarix_appconfig_v1.txt";
        /// <summary>The WMI machine file for the next start, when not the one of the environment.</summary>
        public string MachineFile;
        private Process _process;
        private long _logStart;

        /// <summary>
        /// Starts the service with the README's sample app config, or the one given, and waits
        /// until its worker thread runs, unless waitFor is null.
        /// </summary>
        public void Start(string waitFor = "Receiver Started", string appConfig = null)
        {
            StandIns.Serve(AppConfigPath, appConfig ?? File.ReadAllText(Path.Combine(StandIns.Repo, "examples", "site", AppConfigPath)));
            _logStart = File.Exists(ServiceLog) ? new FileInfo(ServiceLog).Length : 0;
            var start = new ProcessStartInfo("mono-service", string.Format("--no-daemon -l:\"{0}\" -d:\"{1}\" \"{1}/PrisaRixWindowsService.exe\"",
                Path.Combine(StandIns.Root, "service.lock"), ExeDir)) { UseShellExecute = false };
            start.EnvironmentVariables["PRISARIX_TASKS_FILE"] = Path.Combine(StandIns.Root, "tasks.txt");
            start.EnvironmentVariables["PRISARIX_REBOOT_FILE"] = Path.Combine(StandIns.Root, "reboot.txt");
            start.EnvironmentVariables["PRISARIX_BITS_DIR"] = Path.Combine(StandIns.Root, "bits");
            if (MachineFile != null)
                start.EnvironmentVariables["WMI_MACHINE_FILE"] = MachineFile;
            _process = Process.Start(start);
            if (waitFor != null)
                WaitForLog(waitFor, 90);
        }

        /// <summary>
        /// Sends SIGTERM, as the service control manager's stop does through mono-service, and
        /// waits for the process to end.
        /// </summary>
        public void Stop()
        {
            if (_process == null || _process.HasExited)
                return;
            Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
            if (!_process.WaitForExit(60000))
                _process.Kill();
            _process = null;
        }

        /// <summary>
        /// The service log written since this start.
        /// </summary>
        public string Log()
        {
            if (!File.Exists(ServiceLog))
                return "";
            using (var stream = new FileStream(ServiceLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.Seek(Math.Min(_logStart, stream.Length), SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        public string WaitForLog(string text, int seconds = 60)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds)
            {
                string log = Log();
                if (log.Contains(text))
                    return log;
                Thread.Sleep(250);
            }
            throw new TimeoutException("Service.Log never showed: " + text + "\n" + Log());
        }

        public TrayClient Connect()
        {
            return new TrayClient(k.ConfigDefault.WcfTcpPort);
        }

        /// <summary>
        /// Waits until the client has received a callback that contains the text.
        /// </summary>
        public static string WaitForCallback(TrayClient client, string text, int seconds = 60)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds)
            {
                lock (client.Callbacks)
                    foreach (var callback in client.Callbacks)
                        if (callback.Contains(text))
                            return callback;
                Thread.Sleep(100);
            }
            throw new TimeoutException("No callback with: " + text + " in " + string.Join(" | ", client.Callbacks));
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
