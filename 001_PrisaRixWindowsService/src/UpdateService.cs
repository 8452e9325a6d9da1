/*
 * Runs a Windows service that logs environment details in OnStart and then hands the real startup
 * to a one-shot thread-pool timer, so OnStart returns without waiting. The timer callback waits
 * out audit mode and OOBE, records the first-run date and run count in the registry, sends a
 * heartbeat, then starts Controller.Instance. Stop and shutdown both go through PreStopOperations,
 * which looks for the app in the uninstall registry keys and shuts the controller down; the
 * _stopEventReceived flag set by OnStop is what lets the startup wait loops give up. Session and
 * power events drive tray-app relaunches, saving of State.Default and further heartbeats, and
 * Program.Main sets process-wide COM security before running the service.
 */
using MiviRex;
using PrisaRix.Core;
using PrisaRix.Core.Drivers;
using PrisaRix.Core.Localization;
using log4net;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Security.AccessControl;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using PrisaRix.Core.WCF;
using ConfigKey = PrisaRix.Core.k.ConfigKey;
using ConfigDefault = PrisaRix.Core.k.ConfigDefault;

namespace PrisaRix.WindowsService
{
    public class UpdateService : ServiceBase
    {
        /// <summary>
        /// Fake up our timer that will provide single call for service
        /// initialization.  This timer will provide a callback immediately,
        /// with an infinite interval time. 
        /// </summary>
        private Timer _initializeTimer;
        private static readonly ILog Log = Logging.GetWinServiceLogger();
        /// <summary>
        /// Set by OnStop and polled after each 10-second sleep in PreInitCheck's wait loops on the
        /// timer thread, so a stop during audit mode or OOBE ends initialization before the
        /// controller starts.
        /// </summary>
        private bool _stopEventReceived;

        public UpdateService()
        {
            // Some of these flags are overwritten by InitializeComponent, which runs last:
            // CanHandleSessionChangeEvent ends up true and ServiceName ends up "PrisaRix", so
            // OnSessionChange does receive events.
            CanHandlePowerEvent = true;
            CanPauseAndContinue = false;
            CanHandleSessionChangeEvent = false;
            CanShutdown = true;
            CanStop = true;
            ServiceName = string.Format("Torritix {0} Windows Service", "Update");
            InitializeComponent();
        }

        // Used for debugging so that the service is not shut down.
        public void FakeBlockingRun()
        {
            // OnStart never reads its args, so null is acceptable here.
            OnStart(null);
            Thread.CurrentThread.Join();    // Forever, because noone will kill us now!
            OnStop();
        }

        // When the Windows Service starts up.
        protected override void OnStart(string[] args)
        {
            try
            {
                // The version is used only for the startup log line.
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

                // Any of these environment queries can throw; the catch logs it and startup still
                // goes on to create the timer.
                Log.InfoFormat("Service Started; Client Version: {0}; OS: {1}; Service Tag: {2}; BIOS SystemId: {3}; Thread UI: {4}; Installed UI: {5}",
                               v,
                               MiscUtils.GetTorritixOsVersion(),
                               ServiceTagWrapper.GetServiceTag(),
                               WMIUtils.GetPlatformId(),
                               Thread.CurrentThread.CurrentUICulture,
                               CultureInfo.InstalledUICulture);
                Log.InfoFormat("Network Status: {0}", NetworkUtils.GetInternetStateDescription());

                // Each debug setting is read with a default of 0, so a missing registry value is
                // logged as 0.
                Log.InfoFormat(
                    "Debug Logging: {0} / Test Server Catalogs: {1} / Test Server App Config: {2} / Test Server RENVOVIK: {3} / FSUIF: {4}",
                    RegistryHelper.GetSetting(ConfigKey.Debug_EnableDebugLogging, 0),
                    RegistryHelper.GetSetting(ConfigKey.Debug_UseTestServerCatalogs, 0),
                    RegistryHelper.GetSetting(ConfigKey.Debug_UseTestServerAppConfig, 0),
                    RegistryHelper.GetSetting(ConfigKey.Debug_UseTestServerRenvovik, 0),
                    RegistryHelper.GetSetting(ConfigKey.Debug_ForceSelfUpdateInstallerFailure, 0));

            }
            catch (Exception ex)
            {
                Log.Error("Exception in OnStart() : " + ex);
            }

            // A due time of 0 with an infinite period makes InitializeService run exactly once,
            // immediately, on a thread-pool thread; holding the timer in a field keeps it from
            // being collected before it fires.
            _initializeTimer = new Timer(InitializeService, null, 0, Timeout.Infinite);
        }

        // This method initializes the service.
        private void InitializeService(object stateInfo)
        {
            // Written before any checks, so the started entry appears even when PreInitCheck later
            // stops the service.
            Logging.WriteEventLogEntry(Strings.EventLogEntryWindowsServiceStarted, EventLogEntryType.Information);
            
            
            // Make sure the system supplier is "Torritix".
            if (!MiscUtils.SystemIsTorritix)
                Log.Info("System is not manufactured by Torritix.");

            try
            {
                // A permissions failure is only logged; initialization continues without it.
                FileUtils.SetNtfsPermissionsForUsers(k.File.AppDataPath, FileSystemRights.ReadAndExecute, AccessControlType.Allow);
            }
            catch (Exception ex)
            {
                Log.Error("Exception while setting Ntfs permissions : " + ex);
            }

            // PreInitCheck may block for minutes and returns false only when a stop arrived during
            // one of its waits; in that case the controller is never initialized.
            if(!PreInitCheck())
            {
                Log.Debug("Disposing initialization timer because PreInitCheck is stopping the service.");
                _initializeTimer.Dispose();
                _initializeTimer = null;
                return;
            }

            // send status registry entry
            Heartbeat();

            Log.Info("Initializing Service.");
            try
            {
                // A false result or an exception is only logged; either way control falls through
                // to disposing the timer, and no retry is scheduled.
                if (Controller.Instance.Initialize())
                    Log.Info("Receiver Started");
                else Log.Error("Receiver Failed to Start.");
            }
            catch (Exception ex)
            {
                Log.Fatal("InitializeService", ex);
            }

            // Destroy the timer.
            Log.Debug("Disposing of initialization timer.");
            // Disposing inside its own callback is allowed; with an infinite period the timer
            // would not fire again anyway.
            _initializeTimer.Dispose();
            _initializeTimer = null;
        }

        /// <summary>
        /// Sends one LaunchedAppFirstTimeOnBootup event per assembly version, guarded by a registry
        /// flag whose name includes the version, so a new build sends it once more; it is called
        /// from every Heartbeat but normally sends only the first time.
        /// </summary>
        private static void LogOneTimePing()
        {
            // Both dates stay empty if their lookup throws, and the event is still sent with
            // whatever was filled in.
            var lastInstall = string.Empty;
            var lastRetrieval = string.Empty;
            try
            {
                // When LastAppConfigRetrievalDate is missing, the DateTime.Now default makes the
                // event report the current date.
                lastRetrieval =
                    RegistryHelper.GetSetting(ConfigKey.LastAppConfigRetrievalDate, DateTime.Now).ToString("yyyy-MM-dd");
                // If this line throws, lastRetrieval has already been set and only lastInstall
                // stays empty.
                lastInstall =
                    Controller.Instance.AppStateData.LastPollingTime.ToString("yyyy-MM-dd");
            }
            catch (Exception){}

            var ver = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            var LoggedOneTimePingKey = string.Format("{0}_{1}", ConfigKey.LoggedOneTimePing, ver);

            try
            {

                // The default of 0 makes a missing flag count as not yet sent.
                if (RegistryHelper.GetSetting(LoggedOneTimePingKey, 0) == 0)
                {
                    Log.Info("Executing OTP.");
                    MiscUtils.LogEventToRenvovik(new Event
                    {
                        EventType = EventType.LaunchedAppFirstTimeOnBootup,
                        AdditionalData1 = lastInstall,
                        AdditionalData2 = lastRetrieval
                    }, true);
                    // The flag is written only after the send returns without throwing; if it
                    // throws, the catch logs a warning and the ping is tried again on the next
                    // Heartbeat.
                    RegistryHelper.SaveSetting(LoggedOneTimePingKey, 1);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Error logging one time ping.", ex);
            }

        }

        /// <summary>
        /// Blocks the calling timer thread until the system has left audit mode and then OOBE, each
        /// followed by a fixed 60-second pause, then updates first-run and run-count settings;
        /// returns false only if a stop arrived during a wait loop.
        /// </summary>
        private bool PreInitCheck()
        {
            if (RegistryHelper.SystemIsInAuditMode())
            {
                Log.Info("System is in audit mode; Waiting until system is out of audit mode before initializing service.");
                // i counts 10-second sleeps; i % 6 == 0 logs a progress line once a minute, at i =
                // 6, 12, 18 and so on.
                var i = 0;
                while (RegistryHelper.SystemIsInAuditMode())
                {
                    i++;
                    Thread.Sleep(10000);
                    if (i % 6 == 0)
                    {
                        Log.Info("System still in audit mode... ");
                    }

                    // Checked only after each sleep, so a stop can take up to 10 seconds to be
                    // noticed here; it is not checked during the 60-second pause that follows the
                    // loop.
                    if (_stopEventReceived)
                    {
                        Log.Info("Stop event received while waiting for system to exit audit mode.");
                        // Asks the service base to stop; returning false tells InitializeService
                        // to dispose the timer and skip the controller.
                        Stop();
                        return false;
                    }
                }

                Log.Info("System is no longer in audit mode.  Waiting 60 seconds...");
                Thread.Sleep(60000);
                Log.Info("Continuing with service startup.");
            }

            // Runs after the audit-mode wait has finished, so the two waits happen one after the
            // other with the same polling and logging pattern.
            if (RegistryHelper.SystemOobeIsInProgress())
            {
                Log.Info("System OOBE is in progress; Waiting until OOBE has completed before initializing service.");
                var i = 0;
                while (RegistryHelper.SystemOobeIsInProgress())
                {
                    i++;
                    Thread.Sleep(10000);
                    if (i % 6 == 0)
                        Log.Info("System OOBE still in progress...");

                    if (_stopEventReceived)
                    {
                        Log.Info("Stop event received while waiting for system to complete OOBE.");
                        Stop();
                        return false;
                    }
                }

                Log.Info("System OOBE is no longer in progress.  Waiting 60 seconds...");
                Thread.Sleep(60000);
                Log.Info("Continuing with service startup.");
            }

            // OobeDate is written once, as UTC, on the first run where it is missing; later runs
            // leave it unchanged.
            if (!RegistryHelper.SettingExists(ConfigKey.OobeDate))
            {
                //newly installed app
                Log.InfoFormat("Setting OOBE Date at {0}", DateTime.UtcNow);
                RegistryHelper.SaveSetting(ConfigKey.OobeDate, DateTime.UtcNow);
            }

            // Counts every pass that gets this far: a stored 4 becomes 5, and a missing value
            // starts from ConfigDefault.RunCount, so the first run saves that default plus one.
            var runCount = RegistryHelper.GetSetting(ConfigKey.RunCount, ConfigDefault.RunCount);
            RegistryHelper.SaveSetting(ConfigKey.RunCount, ++runCount);

            return true;
        }

        // When the Windows Service stops.
        protected override void OnStop()
        {
            // Set before anything else so the wait loops in PreInitCheck see it and stop waiting.
            _stopEventReceived = true;

            Log.Info("UpdateService: Stop event received");

            // Do all the stop duties.
            PreStopOperations();
        }

        // Do-all when service is to be stopped.
        private static void PreStopOperations()
        {
            // log uninstall event
            if (ClientUninstalled(k.AppDisplayName))
            {
                // Reached only when ClientUninstalled returns true; because that method first
                // sleeps 10 seconds, every stop or shutdown waits at least that long before the
                // controller is shut down.
                Log.Info("   ****** Application uninstalled.");
                MiscUtils.LogEventToRenvovik(new Event {EventType = EventType.ServiceUninstalled}, true);
            }

            // Invoke the callbacks for the Controller.
            try
            {
                // Runs whether or not the uninstall event was sent; an exception is logged so the
                // stopped log line and event-log entry are still written.
                Controller.Instance.ShutDownService();
            }
            catch (Exception ex)
            {
                Log.Error("   Error invoking callback to shut down controller.", ex);
            }

            Log.Info("   Service Stopped");
            Logging.WriteEventLogEntry(Strings.EventLogEntryWindowsServiceStopped, EventLogEntryType.Information);
        }

        // Checks whether the application is no longer listed as installed.
        private static bool ClientUninstalled(string displayName)
        {
            // Returns false as soon as an uninstall subkey has a DisplayName (or _DisplayName)
            // equal to displayName ignoring case and a DisplayVersion that AppVersionInfo.IsEqual
            // matches to this assembly's version; a name match with a different version keeps
            // searching, and any exception escaping to the outer catch also yields false.
            try
            {
                // HACK: there seems to be a timing issue when querying the 
                // uninstall key during windows service start up, causing apparent
                // orphan cases.  sleep for 10 seconds.
                System.Threading.Thread.Sleep(10000);

                RegistryKey hklm;
                RegistryKey hklmx64 = null;
                RegistryKey hklmx86 = null;

                // The same subkey path is opened through both the 64-bit and the 32-bit registry
                // view; a failure leaves that variable null and the view is skipped.
                try { hklmx64 = RegistryFake4.GetKeyFromKeyName(@"HKEY_LOCAL_MACHINE\" + ConfigKey.uninstall32RegKey, RegistryFake4.RegistryView.Registry64, false); }
                catch { } // typically caused by not found key

                try { hklmx86 = RegistryFake4.GetKeyFromKeyName(@"HKEY_LOCAL_MACHINE\" + ConfigKey.uninstall32RegKey, RegistryFake4.RegistryView.Registry32, false); }
                catch { } // typically caused by not found key

                // Pass 0 searches the 64-bit view and pass 1 the 32-bit view.
                for (int i = 0; i < 2; i++)  // don't bother with the "not a server" flavour
                {
                    hklm = null;
                    if (i == 0)
                    {
                        // first time through use x64 key
                        if (hklmx64 != null)
                        {
                            hklm = hklmx64;
                            Log.DebugFormat("Looking in registry (x64) for '{0}'. ", displayName);
                        }
                    }
                    else
                    {
                        // then use x86 key
                        if (hklmx86 != null)
                        {
                            hklm = hklmx86;
                            Log.DebugFormat("Looking in registry (x86) for '{0}'.", displayName);
                        }
                    }

                    // Skips a view whose key could not be opened.
                    if (hklm == null)
                        continue;

                    var subKeyNames = hklm.GetSubKeyNames();
                    foreach (var s in subKeyNames)
                    {
                        string value = null;
                        // If OpenSubKey returns null, the GetValue call below throws, which the
                        // catch logs before skipping that subkey.
                        var subKey = hklm.OpenSubKey(s);

                        try
                        {
                            // Falls back to "_DisplayName" when DisplayName is absent; a value
                            // that is not a string fails the cast and is handled by the catch.
                            value = (string)subKey.GetValue("DisplayName");
                            if (value == null)
                                value = (string)subKey.GetValue("_DisplayName");
                        }
                        catch (Exception ex)
                        {
                            Log.ErrorFormat("Unable to get display name from uninstall registry key. {0}", ex.Message);
                            if (subKey != null)
                                subKey.Close();
                            continue;
                        }
                        
                        // Both names are upper-cased with the current culture before comparing, so
                        // differing case still matches.
                        if (value != null && value.ToUpper().Equals(displayName.ToUpper()))
                        {
                            var displayVersion = "";
                            try
                            {
                                // A missing DisplayVersion gives null, which is passed on to
                                // AppVersionInfo as it is.
                                displayVersion = (string) subKey.GetValue("DisplayVersion");
                            }
                            catch (Exception ex)
                            {
                                Log.ErrorFormat("Unable to get version from uninstall registry key.{0}", ex.Message);
                                subKey.Close();
                                continue;
                            }

                            var goodVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                            Log.DebugFormat("Our Version: {0},  Installed Version: {1}", goodVersion, displayVersion);
                            // Only an entry whose version is equal to the running assembly counts
                            // as installed; all open keys are closed before returning false.
                            if (new AppVersionInfo(displayVersion).IsEqual(goodVersion))
                            {
                                Log.DebugFormat("Found installed application '{0}'", displayName);
                                subKey.Close();
                                if (hklmx64 != null)
                                    hklmx64.Close();
                                if (hklmx86 != null)
                                    hklmx86.Close();
                                return false;
                            }
                        }
                        subKey.Close();
                    }
                    hklm.Close();
                }
                // Also reached when neither view's key could be opened, in which case the app is
                // reported as uninstalled.
                Log.DebugFormat("Application '{0}' not found on system.", displayName);
                return true;
            }
            catch (Exception ex)
            {
                Log.DebugFormat("Exception trying to get uninstall status: {0}", ex.Message);
                // Errors are treated as still installed, so no uninstall event is sent.
                return false;
            }      
        }

        // When the service is shut down.
        protected override void OnShutdown()
        {
            // Shutdown does not set _stopEventReceived; it only runs the same stop duties as
            // OnStop.
            Log.Info("UpdateService: Shutdown event received");
            PreStopOperations();
        }

        /// <summary>
        /// 0 or 1 flag used with Interlocked.CompareExchange in StartTrayApp so that only one
        /// tray-app check runs at a time.
        /// </summary>
        int checkingTrayApp = 0;

        // When the service receives notice that the user has logged on or
        // off of the system.
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // Let the log file know.
            Log.Info("SimpleService.OnSessionChange" + DateTime.Now.ToLongTimeString()
                     + " - Session change notice received: "
                     + changeDescription.Reason
                     + "  Session ID: "
                     + changeDescription.SessionId);

            // On logoff or lock, the UI session is told the service is shutting down and the
            // handler then blocks for 5 seconds.
            if (changeDescription.Reason == SessionChangeReason.SessionLogoff || changeDescription.Reason == SessionChangeReason.SessionLock)
            {
                UiPrisaRixWcfSession.ServiceShuttingDown();
                Thread.Sleep(5000);
            }



            // Logon and unlock start StartTrayApp on a task, so this handler returns at once while
            // the check and its sleeps run elsewhere.
            if (changeDescription.Reason == SessionChangeReason.SessionLogon || changeDescription.Reason == SessionChangeReason.SessionUnlock)
            {
                //wait until new UI is fully exited before sending the restart trayapp call
                var task = new Task(StartTrayApp);
                task.Start();
            }
        }

        private void StartTrayApp()
        {    
            // Swaps in 1 only when the flag is 0; a concurrent call sees 1 and returns without
            // doing anything.
            if (Interlocked.CompareExchange(ref checkingTrayApp, 1, 0) == 0)
            {
                Log.Debug("Pinging tray app.");
                // The tray app is launched only when the ping fails, and only after a 30-second
                // wait.
                if (!UiPrisaRixWcfSession.PingTrayApp())
                {
                    Thread.Sleep(30000);
                    Log.Debug("Launching tray app.");
                    ImpersonationHelper.LaunchDefaultTrayApp();
                }

                // Resetting the flag lets later session events run the check again.
                checkingTrayApp = 0;
            }
        }

        /// <summary>
        /// Suspend, low-battery and suspend-query events persist State.Default; resume events send
        /// a heartbeat, which logs a status event only if 14 days have passed; other statuses are
        /// just logged, and the base result is returned in all cases.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Log.InfoFormat("UpdateService: Power event '{0}' received", powerStatus);
            switch (powerStatus)
            {
                case PowerBroadcastStatus.QuerySuspend:
                case PowerBroadcastStatus.Suspend:
                case PowerBroadcastStatus.BatteryLow:
                    // State.Default is the synchronized settings instance; Save writes each
                    // property through the settings provider named on it.
                    State.Default.Save();
                    break;

                case PowerBroadcastStatus.ResumeCritical:
                case PowerBroadcastStatus.ResumeSuspend:
                    Heartbeat();
                    break;
            }
            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// Called at startup and on resume; it always runs the one-time-ping check, then sends a
        /// ClientStatus event at most once per 14 days, measured from the LastPingDate registry
        /// setting.
        /// </summary>
        public static void Heartbeat()
        {
            try
            {
                Log.Debug("UpdateService.Heartbeat()");

                LogOneTimePing();

                //Check how long it's been since the last ping.
                if (!RegistryHelper.SettingExists(ConfigKey.LastPingDate))
                    RegistryHelper.SaveSetting(ConfigKey.LastPingDate, DateTime.Now.Subtract(TimeSpan.FromDays(365)));

                // A missing LastPingDate has just been seeded 365 days back, so the first
                // heartbeat on a machine always sends, since 365 is at least 14.
                var lastPingDate = RegistryHelper.GetSetting(ConfigKey.LastPingDate,
                                                             DateTime.Now.Subtract(TimeSpan.FromDays(365)));
                // Days truncates to whole days, so 13 days and 23 hours counts as 13 and no
                // heartbeat is sent.
                var daysBetweenLastPing = DateTime.Now.Subtract(lastPingDate).Days;
                Log.DebugFormat("Last ping was {0}, {1} days ago.", lastPingDate, daysBetweenLastPing);

                //days equal to or greater than 14 days - send a heartbeat
                if (daysBetweenLastPing < 14)
                {
                    Log.Debug("Not logging heartbeat now.");
                }
                else
                {
                    // Stays false when the WMI query throws.
                    var biosPasswordSet = false;
                    try
                    {
                        biosPasswordSet = WMIUtils.IsBiosPasswordSet();
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("Error determining if BIOS password is set : " + ex);
                    }

                    //adding additional logging options for debug logging, test server settings and restarting of self update install
                    var enableDebug = RegistryHelper.GetSetting(ConfigKey.Debug_EnableDebugLogging, 0);
                    var useTestServerCatalogs = RegistryHelper.GetSetting(ConfigKey.Debug_UseTestServerCatalogs, 0);
                    var useTestServerAppConfig = RegistryHelper.GetSetting(ConfigKey.Debug_UseTestServerAppConfig, 0);
                    var useTestServerRenvovik = RegistryHelper.GetSetting(ConfigKey.Debug_UseTestServerRenvovik, 0);
                    var forceSelfUpdateInstallerFailure = RegistryHelper.GetSetting(ConfigKey.Debug_ForceSelfUpdateInstallerFailure, 0);
                    

                    // AdditionalData1 carries the previous LastPingDate, because the new one is
                    // saved only after sending; missing dates fall back to DateTime.MinValue
                    // formatted as yyyyMMdd.
                    var msg = new Event { EventType = EventType.ClientStatus };
                    msg.AdditionalData1 =
                                    String.Format("AutoCheckEnabled: {0}; OriginallyFactoryInstalled: {1}; LastPingDate: {2}; OobeDate: {3}; BIOSPasswordSet: {4}; InstalledByMyTorritix: {5}; ApparentOrphanCase: {6}",
                                        RegistryHelper.GetSetting(ConfigKey.AutoCheckEnabled, 0),
                                        RegistryHelper.GetSetting(ConfigKey.OriginallyFactoryInstalled, 0),
                                        RegistryHelper.GetSetting(ConfigKey.LastPingDate, DateTime.MinValue.ToString("yyyyMMdd")),
                                        RegistryHelper.GetSetting(ConfigKey.OobeDate, DateTime.MinValue.ToString("yyyyMMdd")),
                                        biosPasswordSet ? "True" : "False",
                                        RegistryHelper.GetSetting(ConfigKey.InstalledByMyTorritix, 0),
                                        RegistryHelper.GetSetting(ConfigKey.ApparentOrphanCase, 0));

                    // AdditionalData2 is filled only when at least one debug setting equals
                    // exactly 1.
                    if (enableDebug == 1 || useTestServerCatalogs == 1 || useTestServerAppConfig == 1 || useTestServerRenvovik == 1 || forceSelfUpdateInstallerFailure == 1)
                        msg.AdditionalData2 =
                                        String.Format("Debug_EnableDebugLogging: {0}; Debug_UseTestServerCatalogs: {1}; Debug_UseTestServerAppConfig: {2}; Debug_UseTestServerRenvovik: {3}; Debug_ForceSelfUpdateInstallerFailure: {4}",
                                        enableDebug, useTestServerCatalogs, useTestServerAppConfig, useTestServerRenvovik, forceSelfUpdateInstallerFailure);

                    MiscUtils.LogEventToRenvovik(msg, true);

                    // Saved only after the send returns; if anything throws, the outer catch logs
                    // it and the next heartbeat tries again.
                    RegistryHelper.SaveSetting(ConfigKey.LastPingDate, DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Error in Heartbeat: {0}", ex.Message);
            }

        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // components is disposed only when it is non-null; the base call then releases
            // ServiceBase resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            CanHandlePowerEvent = true;
            CanHandleSessionChangeEvent = true;
            ServiceName = "PrisaRix";
        }
        #endregion
    }

    /// <summary>
    /// Process entry point and the COM security declarations it uses.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// P/Invoke for the COM call that sets default process-wide security; the int result is an
        /// HRESULT.
        /// </summary>
        [DllImport("ole32.dll", CharSet = CharSet.Auto)]
        public static extern int CoInitializeSecurity(
                    IntPtr pVoid,
                    int cAuthSvc,
                    IntPtr asAuthSvc,
                    IntPtr pReserved1,
                    RpcAuthnLevel level,
                    RpcImpLevel impers,
                    IntPtr pAuthList,
                    EoAuthnCap dwCapabilities,
                    IntPtr pReserved3);

        /// <summary>
        /// Values match the Win32 RPC_C_AUTHN_LEVEL constants.
        /// </summary>
        public enum RpcAuthnLevel
        {
            Default = 0,
            None = 1,
            Connect = 2,
            Call = 3,
            Pkt = 4,
            PktIntegrity = 5,
            PktPrivacy = 6
        }
        /// <summary>
        /// Values match the Win32 RPC_C_IMP_LEVEL constants.
        /// </summary>
        public enum RpcImpLevel
        {
            Default = 0,
            Anonymous = 1,
            Identify = 2,
            Impersonate = 3,
            Delegate = 4,
        }

        /// <summary>
        /// Flag values match the Win32 EOLE_AUTHENTICATION_CAPABILITIES constants and can be
        /// combined.
        /// </summary>
        public enum EoAuthnCap
        {
          /// <summary> 
          /// No capabilities defined. 
          /// </summary> 
          None = 0x00, 
          /// <summary> 
          /// Unsupported. 
          /// </summary> 
          MutualAuth = 0x01, 
          SecureRefs = 0x02, 
          AccessControl = 0x04, 
          /// <summary> 
          /// Use DCOM AppID info. 
          /// </summary> 
          AppId = 0x08, 
          Dynamic = 0x10, 
          /// <summary> 
          /// Use static cloaking. 
          /// </summary> 
          StaticCloaking = 0x20, 
          /// <summary> 
          /// Use dynamic cloaking. 
          /// </summary> 
          DynamicCloaking = 0x40, 
          AnyAuthority = 0x80, 
          /// <summary> 
          /// Only usable when static cloaking is used. If set, the channel 
          /// will make the entire reference chain identity and authentication 
          /// information available. 
          /// </summary> 
          MakeFullSic = 0x100, 
          /// <summary> 
          /// Full SIC processing will be allowed for the setting on which 
          /// this is set, but the server is required to perform it or the 
          /// call will be rejected. 
          /// </summary> 
          RequireFullSic = 0x200, 
          AutoImpersonate = 0x400, 
          /// <summary> 
          /// Default value. 
          /// </summary> 
          Default = 0x800,
          /// <summary> 
          /// Turns off interception of custom marshaling during cloaking, which prevents the 
          /// marshaling of arbitrary data across process space boundaries using cloaking.
          /// </summary> 
          NoCustomMarshal = 0x2000, 
          DisableAaa = 0x1000, 

        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // COM accepts this call only once per process and before COM marshals interfaces, so
            // it runs first; Impersonate lets servers this process calls act with the service's
            // identity.
            CoInitializeSecurity
            (
                IntPtr.Zero,  //Allow all access 
                -1,           //Let COM choose which Authentication service to enable. 
                IntPtr.Zero,    // Let COM choose which Authorization service to enable. 
                IntPtr.Zero,  //reserved 
                RpcAuthnLevel.Default,  //Authentication level for proxy. 
                RpcImpLevel.Impersonate,//Impersonation level for proxy. 
                IntPtr.Zero,    //Authentication information for each authentication service. 
                EoAuthnCap.None,  //Additional client or server-side capabilities. 
                IntPtr.Zero         //Reserved 
            );
                
            var myService = new UpdateService();
            // Removing all listeners, including the default one, means Trace output from this
            // process goes nowhere.
            Trace.Listeners.Clear();
            ServiceBase[] servicesToRun = new ServiceBase[] { myService };
            // Blocks until the service stops; the service control manager calls OnStart, OnStop
            // and the other event handlers on this instance.
            ServiceBase.Run(servicesToRun);
        }
    }
}
