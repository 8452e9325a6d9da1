using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using PrisaRix.Core;
using PrisaRix.Core.WCF;
using PrisaRix.WindowsService.Plugin;
using log4net;
using UpdateInfo = PrisaRix.Core.Drivers.Models.SystemUpdateInfo.UpdateInfo;

namespace PrisaRix.WindowsService
{
    /// <summary>
    /// Singleton that installs update packages. Queued packages are installed one at a time on
    /// a worker thread, which raises InstallStarted and then InstallCompleted (or
    /// InstallInterrupted when the service stops during the install). InstallUpdate and
    /// InstallBIOS run one package on the caller's thread.
    /// </summary>
    public class InstallationManager : IInstallationManager
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>Exit codes of installs that did not run to their end (Controller.OnInstallCompleted).</summary>
        private const int TimedOutExitCode = 30;
        private const int InteractiveModeFailedExitCode = 60;
        private const int OtherFailureExitCode = 120;

        private const string DupSilentSwitch = "/s";
        private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(30);

        public static IInstallationManager Instance
        {
            get { return Inner.Instance; }
        }

        private class Inner
        {
            internal static readonly InstallationManager Instance;

            static Inner()
            {
                Instance = new InstallationManager();
            }
        }

        private readonly Queue<UpdateInfo> _pendingInstalls = new Queue<UpdateInfo>();
        private readonly AutoResetEvent _threadPing = new AutoResetEvent(false);
        private readonly object _installSync = new object();
        private volatile bool _threadIsRunning;
        private Thread _thread;
        private WindowsIdentity _clientIdentity;

        private InstallationManager()
        {
        }

        /// <summary>
        /// The connected tray app's user; a package that is not silent needs one to interact with.
        /// </summary>
        public WindowsIdentity ClientIdentity
        {
            set { _clientIdentity = value; }
        }

        public event EventHandler<OnInstallEventArgs> InstallStarted;
        public event EventHandler<OnInstallEventArgs> InstallCompleted;
        public event EventHandler<OnInstallEventArgs> InstallInterrupted;

        /// <summary>
        /// Queued packages not yet taken by the worker; the one being installed is not counted.
        /// </summary>
        public int PendingEventsCount
        {
            get
            {
                lock (_pendingInstalls)
                    return _pendingInstalls.Count;
            }
        }

        public void Initialize()
        {
            Log.Info("Initializing Installation Manager");
            Dispose();

            _threadIsRunning = true;
            _thread = new Thread(WorkingThread);
            _thread.Start();
        }

        public void Dispose()
        {
            Log.Debug("InstallationManager.Dispose()");

            if (null == _thread)
                return;

            _threadIsRunning = false;
            PingWorkingThread();

            // A running installer is not killed; the worker is aborted and reports the
            // interruption.
            if (!_thread.Join(TimeSpan.FromSeconds(10)))
                _thread.Abort();
            _thread = null;
        }

        /// <summary>
        /// Queues without waking the worker; PingWorkingThread starts the installs.
        /// </summary>
        public void QueueForInstall(UpdateInfo updateInfo)
        {
            lock (_pendingInstalls)
                _pendingInstalls.Enqueue(updateInfo);
        }

        public void PingWorkingThread()
        {
            _threadPing.Set();
        }

        /// <summary>
        /// Installs a BIOS package (see InstallQueued); when it installed, the machine is
        /// rebooted to flash it.
        /// </summary>
        public bool InstallBIOS(UpdateInfo updateInfo)
        {
            return InstallQueued(updateInfo);
        }

        /// <summary>
        /// Runs the package at LocalPath with its CommandLineArgs ("/s" for a silent package
        /// without arguments) and waits for it. Exit code 0 means installed. The package's own
        /// exit code is reported, or 30 when it ran past the timeout (it is then killed), 60 when
        /// it is not silent and no user is connected, 120 when it could not be run. The failed
        /// list in State.Default.SuccessfulDUPInstalls is updated.
        /// </summary>
        public bool InstallUpdate(UpdateInfo updateInfo, out int exitCode)
        {
            if (!updateInfo.SilentInstall && _clientIdentity == null)
            {
                Log.WarnFormat("PID:{0} needs an interactive install, but no user is connected.", updateInfo.PackageId);
                exitCode = InteractiveModeFailedExitCode;
            }
            else
            {
                exitCode = RunPackage(updateInfo);
            }

            bool installed = exitCode == 0;
            RecordInstallResult(updateInfo, installed);
            return installed;
        }

        private void WorkingThread()
        {
            while (_threadIsRunning)
            {
                _threadPing.WaitOne();

                for (;;)
                {
                    UpdateInfo updateInfo;
                    lock (_pendingInstalls)
                    {
                        if (!_threadIsRunning || 0 == _pendingInstalls.Count)
                            break;
                        updateInfo = _pendingInstalls.Dequeue();
                    }

                    try
                    {
                        InstallQueued(updateInfo);
                    }
                    catch (ThreadAbortException)
                    {
                        Raise(InstallInterrupted, new OnInstallEventArgs(updateInfo, false));
                    }
                    catch (Exception ex)
                    {
                        Log.Fatal("Exception in InstallationManager.WorkingThread", ex);
                    }
                }
            }
        }

        /// <summary>
        /// One install with its events: a BIOS that may not be flashed now (battery, AC power,
        /// BIOS password) only gets InstallCompleted with the k.ExitCodes reason.
        /// </summary>
        private bool InstallQueued(UpdateInfo updateInfo)
        {
            bool isBios = updateInfo.ComponentType.ToUpper() == "BIOS";
            bool installed = false;
            int exitCode;

            if (!isBios || BiosMayBeInstalled(updateInfo, out exitCode))
            {
                Log.InfoFormat("Installing PID:{0} ({1})", updateInfo.PackageId, updateInfo.DisplayName);
                Raise(InstallStarted, new OnInstallEventArgs(updateInfo, false));

                if (updateInfo.PlugInAdapter is PluginAdaptor)
                    installed = InstallPlugin((PluginAdaptor)updateInfo.PlugInAdapter, out exitCode);
                else if (isBios)
                    installed = FlashBios(updateInfo, out exitCode);
                else
                    installed = InstallUpdate(updateInfo, out exitCode);
            }

            Log.InfoFormat("PID:{0} installed: {1} (exit code {2})", updateInfo.PackageId, installed, exitCode);
            if (!installed)
                updateInfo.Status = UpdateStatus.InstallFailed;
            else if (updateInfo.RebootRequired || isBios)
                updateInfo.Status = UpdateStatus.InstalledRebootRequired;
            else
                updateInfo.Status = UpdateStatus.Installed;

            Raise(InstallCompleted, new OnInstallEventArgs(updateInfo, installed, exitCode));
            // The package's folder goes once it has run, as Controller.DownloadAndInstallHU says.
            if (Directory.Exists(updateInfo.LocalDestinationDirectory))
                Directory.Delete(updateInfo.LocalDestinationDirectory, true);

            if (isBios && installed)
            {
                Log.Info("BIOS package installed; rebooting to flash it.");
                Win32Helper.RebootMachine();
            }
            return installed;
        }

        private static bool BiosMayBeInstalled(UpdateInfo updateInfo, out int exitCode)
        {
            if (Win32Helper.BatteryLifePercent() < k.MinBatteryPctForBiosInstall)
                exitCode = k.ExitCodes.LowBatteryPercentage;
            else if (!Win32Helper.AcPowerStatusOn())
                exitCode = k.ExitCodes.NoACPowerConnected;
            else if (WMIUtils.IsBiosPasswordSet())
                exitCode = k.ExitCodes.BiosPasswordIsSet;
            else
                exitCode = 0;

            if (exitCode != 0)
                Log.WarnFormat("Not installing BIOS {0} now (exit code {1}).", updateInfo.Version, exitCode);
            return exitCode == 0;
        }

        /// <summary>
        /// Records the attempt (read back at the next start and when choosing a BIOS; attempts
        /// are counted per revision) and runs the package.
        /// </summary>
        private bool FlashBios(UpdateInfo updateInfo, out int exitCode)
        {
            int attempts = 1;
            if (RegistryHelper.GetSetting(k.ConfigKey.LastBiosRevInstalled, "") == updateInfo.Version)
                attempts = RegistryHelper.GetSetting(k.ConfigKey.BiosInstallAttempts, 0) + 1;
            RegistryHelper.SaveSetting(k.ConfigKey.BiosInstallAttempts, attempts);
            RegistryHelper.SaveSetting(k.ConfigKey.LastBiosRevInstalled, updateInfo.Version);
            RegistryHelper.SaveSetting(k.ConfigKey.BiosInstallAttempted, 1);

            exitCode = RunPackage(updateInfo);
            return exitCode == 0;
        }

        /// <summary>
        /// A plug-in update is installed by its plug-in, which installs all of its packages.
        /// </summary>
        private static bool InstallPlugin(PluginAdaptor plugIn, out int exitCode)
        {
            var result = plugIn.InitiateUpdate(plugIn.installInfo, null);
            bool installed = result != null && result.installResults != null &&
                result.installResults.All(r => r.status.ToLower() == "success");
            exitCode = installed ? 0 : OtherFailureExitCode;
            return installed;
        }

        /// <summary>
        /// Runs the package, one at a time, and writes its output and exit code to
        /// LogPath\(PackageId).log.
        /// </summary>
        private int RunPackage(UpdateInfo updateInfo)
        {
            if (!File.Exists(updateInfo.LocalPath))
            {
                Log.WarnFormat("Package not found: {0}", updateInfo.LocalPath);
                return k.ExitCodes.LocalFileDoesNotExist;
            }

            string args = updateInfo.CommandLineArgs;
            if (String.IsNullOrEmpty(args) && updateInfo.SilentInstall)
                args = DupSilentSwitch;

            var output = new StringBuilder();
            output.AppendFormat("{0:u} {1} {2}", DateTime.Now, updateInfo.LocalPath, args).AppendLine();
            int exitCode;

            lock (_installSync)
            {
                try
                {
                    using (var process = new Process())
                    {
                        process.StartInfo = new ProcessStartInfo(updateInfo.LocalPath, args)
                        {
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            WorkingDirectory = Path.GetDirectoryName(updateInfo.LocalPath)
                        };
                        DataReceivedEventHandler append = (sender, e) =>
                        {
                            if (e.Data != null)
                                lock (output)
                                    output.AppendLine(e.Data);
                        };
                        process.OutputDataReceived += append;
                        process.ErrorDataReceived += append;

                        Log.InfoFormat("Running {0} {1}", updateInfo.LocalPath, args);
                        process.Start();
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();

                        if (process.WaitForExit((int)InstallTimeout.TotalMilliseconds))
                        {
                            process.WaitForExit(); // flushes the redirected output
                            exitCode = process.ExitCode;
                        }
                        else
                        {
                            Log.WarnFormat("PID:{0} still running after {1}; killing it.", updateInfo.PackageId, InstallTimeout);
                            process.Kill();
                            exitCode = TimedOutExitCode;
                        }
                    }
                }
                catch (Exception ex) when (!(ex is ThreadAbortException)) // an abort is an interruption
                {
                    Log.Error(String.Format("Unable to run {0}", updateInfo.LocalPath), ex);
                    lock (output)
                        output.AppendLine(ex.Message);
                    exitCode = OtherFailureExitCode;
                }
            }

            lock (output)
                output.AppendFormat("{0:u} exit code {1}", DateTime.Now, exitCode).AppendLine();
            try
            {
                Directory.CreateDirectory(k.File.LogPath);
                File.WriteAllText(Path.Combine(k.File.LogPath, String.Format("({0}).log", updateInfo.PackageId)), output.ToString());
            }
            catch (Exception ex)
            {
                Log.Warn("Unable to write the package log", ex);
            }
            return exitCode;
        }

        /// <summary>
        /// A failed install adds the package to the failed list or counts one more attempt; an
        /// installed one leaves the list.
        /// </summary>
        private static void RecordInstallResult(UpdateInfo updateInfo, bool installed)
        {
            var failedList = State.Default.SuccessfulDUPInstalls ?? new FailedInstallList();
            if (failedList.FailedInstalls == null)
                failedList.FailedInstalls = new List<FailedInstallList.FailedInstall>();

            var entry = failedList.FailedInstalls.Find(f => f.FileName == updateInfo.RemoteFilePath);
            if (installed)
            {
                if (entry != null)
                    failedList.FailedInstalls.Remove(entry);
            }
            else if (entry == null)
                failedList.FailedInstalls.Add(new FailedInstallList.FailedInstall { FileName = updateInfo.RemoteFilePath, NumAttempts = 1 });
            else
                entry.NumAttempts++;

            State.Default.SuccessfulDUPInstalls = failedList;
            State.Default.Save();
        }

        private void Raise(EventHandler<OnInstallEventArgs> handler, OnInstallEventArgs args)
        {
            if (handler != null)
                handler(this, args);
        }
    }
}
