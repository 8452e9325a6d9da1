/*
 * Runs the service's update cycle. Initialize loads settings, wires the download and installation
 * managers and the WCF session callbacks, opens the service host, may wait for the tray app,
 * handles an app-config self-upgrade and loads plug-ins, then starts WorkingThread. WorkingThread
 * runs the Action delegates queued in _actions in order; when the queue empties it queues a
 * two-hour wait, and that wait queues a scan when a poll is forced. A scan fills
 * DriverUpdatesFoundState and AppStateData.Updates, both held on State.Default; tray requests and
 * manager events then move AppStateData.AppState from Listed through Downloading, Downloaded and
 * Installing to InstallationComplete. Every AppStateData property change is pushed to the UI as a
 * trimmed copy and saved, and Dispose, which Initialize also calls first, stops the thread, host,
 * managers and plug-ins.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using System.Threading;
using PrisaRix.Core;
using PrisaRix.Core.Drivers;
using PrisaRix.Core.Drivers.Models;
using PrisaRix.Core.Localization;
using PrisaRix.Core.WCF;
using PrisaRix.WindowsService.DownloadManagerImpl;
using PrisaRix.WindowsService.Plugin;
using log4net;
using PrisaRix.ExtApi;
using UpdateInfo = PrisaRix.Core.Drivers.Models.SystemUpdateInfo.UpdateInfo;

namespace PrisaRix.WindowsService
{
    /// <summary>
    /// Most private methods run either as queued actions on the thread that Initialize starts, or
    /// as callbacks registered in Initialize on UiPrisaRixWcfSession and on the two managers. So
    /// AppStateData, State.Default and _actions are reached from more than one thread. Only
    /// UiSuppressed and the three third-party status callbacks take a lock.
    /// </summary>
    public class Controller : IDisposable
    {
        #region Private Fields...
        /// <summary>
        /// Guards _uiSuppressed; it is taken only by the getter and setter of UiSuppressed.
        /// </summary>
        private readonly object _uiSuppressedSync = new object();
        /// <summary>
        /// Serializes OnIsAutoCheckEnabled, OnEnableAutoCheck and OnRequestApplicationStatus
        /// against each other. Other code that reads or writes AppStateData does not take it.
        /// </summary>
        private readonly object _thirdPartyAppSync = new object();

        /// <summary>
        /// Set by OnPollForUpdates. As an auto-reset event it releases one wait action (index 0 of
        /// its WaitAny) and then clears itself, so several poll requests that arrive before the
        /// wait resumes lead to a single scan.
        /// </summary>
        private readonly AutoResetEvent _forcePollForUpdatesEvt = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset, so once Dispose sets it, every check in WorkingThread and TimerSingleCycle
        /// keeps seeing it. It stays set until WorkingThread resets it on the way out, which is
        /// what lets a later Initialize start a new thread that does not exit at once.
        /// </summary>
        private readonly EventWaitHandle _stopThreadEvt = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Third handle in the wait action's WaitAny; signalling it ends the current wait early
        /// without queuing a scan.
        /// </summary>
        private readonly EventWaitHandle _interruptWaitEvt = new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// Starts from the SuppressUI registry setting in Initialize, and ClientInitialize forces
        /// it to true on a key mismatch. While it is true, the wait action waits with no timeout.
        /// </summary>
        private bool _uiSuppressed = false;
        /// <summary>
        /// Set by ClientInitialize, while _uiAppRequestedState is set by OnRequestState. Initialize
        /// polls both once a second while it waits for the tray app, so they are written on WCF
        /// threads and read on the initializing thread.
        /// </summary>
        private bool _uiAppConnected = false;
        private bool _uiAppRequestedState = false;
        /// <summary>
        /// Thread running WorkingThread; null before Initialize starts it and again after Dispose
        /// has joined or aborted it.
        /// </summary>
        private Thread _thread = null;
        private ServiceHost _host = null;
        private IInstallationManager _installationManager = null;
        private IDownloadManager _downloadManager = null;

        /// <summary>
        /// Adaptors returned by PlugIn.checkRegForPlugIn. Each scan passes them to ProductDrivers,
        /// and Dispose cleans them up. The list starts empty so that Dispose, which Initialize
        /// calls first, can loop over it before any plug-in is loaded.
        /// </summary>
        private List<PluginAdaptor> plugInList = new List<PluginAdaptor>();

        private static readonly ILog Log = Logging.GetWinServiceLogger();
        /// <summary>
        /// Time of the last progress line written by UpdateDriverDownloadState, used to limit those
        /// lines to one per 30 seconds; null until the first progress call.
        /// </summary>
        private DateTime? _lastStatusUpdateTime = null;
        /// <summary>
        /// AppState recorded at the end of the previous UpdateDriverDownloadState call; compared
        /// with the current state to decide whether to switch back to Downloading.
        /// </summary>
        private AppState _lastDownloadState;
        /// <summary>
        /// Tick count used by CheckStatus during the OOBE wait; Initialize sets it to zero just
        /// before starting the timer.
        /// </summary>
        private int counter = 0;
        #endregion

        /// <summary>
        /// FIFO work queue that TimerSingleCycle drains on the worker thread. Initialize may queue
        /// a scan before the thread starts, and the wait action queues a scan after a forced poll.
        /// The steady cycle is therefore wait, then an optional scan, then wait again.
        /// </summary>
        private readonly LinkedList<Action> _actions = new LinkedList<Action>();

        #region ctor

        /// <summary>
        /// Public, so instances other than Instance can be created; Instance itself is built
        /// through Inner the first time it is read.
        /// </summary>
        public Controller()
        {
        }

        /// <summary>
        /// Holds the lazily created singleton. The explicit static constructor keeps the type from
        /// being marked beforefieldinit, so the field initializer runs on the first access to
        /// Inner.Instance rather than at some earlier point.
        /// </summary>
        private class Inner
        {
            static Inner() { }
            internal static readonly Controller Instance = new Controller();
        }

        #endregion

        #region Properties...

        public static Controller Instance
        {
            get { return Inner.Instance; }
        }

        /// <summary>
        /// Read by the wait action on the worker thread and written by Initialize and
        /// ClientInitialize on other threads, hence the lock. Monitor.Enter with lockTaken lets
        /// finally release the lock only if it was actually acquired.
        /// </summary>
        public bool UiSuppressed
        {
            get
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(_uiSuppressedSync, ref lockTaken);
                    return _uiSuppressed;
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(_uiSuppressedSync);
                }
            }

            set
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(_uiSuppressedSync, ref lockTaken);
                    _uiSuppressed = value;
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(_uiSuppressedSync);
                }
            }
        }

        /// <summary>
        /// Full UpdateInfo records behind the updates listed to the tray. OnDownload, OnInstall and
        /// OnBiosInstall look requests up here by UniqueId. A scan empties it when it starts and
        /// fills it only when visible updates are found.
        /// </summary>
        public UpdateInfoList DriverUpdatesFoundState
        {
            get { return State.Default.DriverUpdatesFound; }
            set { State.Default.DriverUpdatesFound = value; }
        }

        /// <summary>
        /// The getter returns the State.Default.LastAppState instance itself, so edits made through
        /// AppStateData change the record that State.Default.Save stores.
        /// </summary>
        public AppStateData AppStateData
        {
            get { return State.Default.LastAppState; }
            set { State.Default.LastAppState = value; }
        }

        /// <summary>
        /// PropertyChanged handler attached in Initialize. For any change except to Updates, it
        /// builds a trimmed copy for the tray: the scalar fields are copied, UpdatesCount holds the
        /// full count, and Updates holds every non-plug-in update plus only the first plug-in one.
        /// Example: three driver updates and two plug-in updates give an Updates list of four and
        /// an UpdatesCount of five. A null event argument skips the push.
        /// </summary>
        private void AppStateData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e != null)
                Log.DebugFormat("AppStateData.{0} changed!", e.PropertyName);
            else
                Log.Debug("Unknown property in AppStateData changed!");

            // A change to Updates alone is not sent. The new list reaches the UI with the next
            // change to another property, such as AppState.
            if (e != null && e.PropertyName != "Updates")
            {
                AppStateData strippedAppStateData = new AppStateData();

                strippedAppStateData.AppState = AppStateData.AppState;
                strippedAppStateData.DownloadsCompleted = AppStateData.DownloadsCompleted;
                strippedAppStateData.InstallationsCompleted = AppStateData.InstallationsCompleted;
                strippedAppStateData.LastPollingTime = AppStateData.LastPollingTime;
                strippedAppStateData.LastStatusChange = AppStateData.LastStatusChange;
                strippedAppStateData.UpdatesCount = AppStateData.Updates.Count;

                List<Update> onlyPlugInUpdates = new List<Update>();
                List<Update> otherUpdates = new List<Update>();

                foreach (Update update in AppStateData.Updates)
                {
                    // Type is lowered before comparing, so PlugIn, PLUGIN and plugin all count as
                    // plug-ins.
                    if (update.Type.ToLower() == "plugin")
                        onlyPlugInUpdates.Add(update);
                    else
                        otherUpdates.Add(update);
                }

                // Add 1 PLugIn Update to Updates
                if (onlyPlugInUpdates.Count > 0)
                {
                    // The tray sees the plug-in set as one entry. OnDownload expands that entry
                    // back into every plug-in update.
                    otherUpdates.Add(onlyPlugInUpdates[0]);
                }

                strippedAppStateData.Updates = otherUpdates;

                UiPrisaRixWcfSession.SetAppStateData(strippedAppStateData);
            }

            // Runs even when the push is skipped, so every property change is followed by a save
            // of State.Default.
            State.Default.Save();
        }

        /// <summary>
        /// Backed by State.Default. The setter ignores zero and negative values and saves only when
        /// it accepts a value.
        /// </summary>
        private static int PollingIntervalMin
        {
            get { return State.Default.PollingIntervalMin; }
            set
            {
                if (value > 0)
                {
                    Log.InfoFormat("Setting PollingIntervalMin to {0}", value);
                    State.Default.PollingIntervalMin = value;
                    State.Default.Save();
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns true once the worker thread has started. It also returns true when it stops the
        /// service itself, for a self-upgrade or on a commercial system, and false when an
        /// exception escapes the main block. It can block for a long time: the OOBE timer wait, up
        /// to 250 seconds of tray handshake (120 + 120 + 10), and an app-config retry loop with no
        /// limit on retries.
        /// </summary>
        public bool Initialize()
        {
            // Tears down any earlier thread, host, managers and plug-ins. Dispose checks each for
            // null, so on a first start it only saves State.Default and calls ServiceShuttingDown.
            Dispose();

            #region Generate unique ID if not already generated

            // An empty read is taken to mean the file is absent. A new GUID string is then written
            // once and kept on later starts.
            if (FileUtils.ReadFromLocalFile("UniqueID.bin") == "") // not found 
            {
                FileUtils.WriteToLocalFile(Guid.NewGuid().ToString(), "UniqueID.bin");
            }

            #endregion

            // LastAppState can be null on a first run; assigning here creates the record that the
            // rest of the controller changes.
            if (AppStateData == null)
                AppStateData = new AppStateData();

            // Only the value 1 turns suppression on; any other value, including the default 0,
            // turns it off. ClientInitialize can later force it on.
            int suppressUi = RegistryHelper.GetSetting(k.ConfigKey.SuppressUI, 0);
            if (suppressUi == 1)
                UiSuppressed = true;
            else
                UiSuppressed = false;

            Log.InfoFormat("AppStateData.LastPollingTime is {0}", AppStateData.LastPollingTime);

            /* Restore previous app state if possible */
            if (State.Default.LastAppState != null)
                AppStateData.Updates = State.Default.LastAppState.Updates;
            // Attached before AppState is set, so the Initializing state itself goes through the
            // handler and is pushed to the UI and saved.
            AppStateData.PropertyChanged += new PropertyChangedEventHandler(AppStateData_PropertyChanged);
            AppStateData.AppState = AppState.Initializing;

            #region Create manager instances
            /* Get instances of Download/InstallationManagers here... */
            _downloadManager = DownloadManager.Instance;
            _installationManager = InstallationManager.Instance;

            /* Register the event handlers */
            _downloadManager.DownloadCompleted += OnDownloadCompleted;
            // Handlers are attached before each manager's Initialize call, so events raised while
            // the manager starts are already routed here.
            _downloadManager.Initialize();

            _installationManager.InstallStarted += OnInstallStarted;
            _installationManager.InstallCompleted += OnInstallCompleted;
            _installationManager.InstallInterrupted += OnInstallInterrupted;
            _installationManager.Initialize();

            #endregion

            try
            {
                /* Set the call back methods of the UiPrisaRixWcfSession class
                 * We should do this BEFORE we open the service..
                 * */
                #region Set callbacks
                UiPrisaRixWcfSession.OnInitialize += ClientInitialize;
                UiPrisaRixWcfSession.OnSetStringAppSetting += SetAppSetting;
                UiPrisaRixWcfSession.OnSetIntAppSetting += SetAppSetting;
                UiPrisaRixWcfSession.OnPollForUpdates += OnPollForUpdates;
                UiPrisaRixWcfSession.OnCancelDownloads += OnCancelDownloads;
                UiPrisaRixWcfSession.OnRequestState += OnRequestState;
                UiPrisaRixWcfSession.OnRebootMachine += OnRebootMachine;
                UiPrisaRixWcfSession.OnInstall += OnInstall;
                UiPrisaRixWcfSession.OnBiosInstall += OnBiosInstall;
                UiPrisaRixWcfSession.OnDownload += OnDownload;
                UiPrisaRixWcfSession.OnPingService += OnPingService;
                UiPrisaRixWcfSession.OnSetCriticalityFilter += OnSetCriticalityFilter;
                UiPrisaRixWcfSession.OnIsAutoCheckEnabled += OnIsAutoCheckEnabled;
                UiPrisaRixWcfSession.OnEnableAutoCheck += OnEnableAutoCheck;
                UiPrisaRixWcfSession.OnRequestApplicationStatus += OnRequestApplicationStatus;

                // Pause requests bypass the controller and go straight to the download manager's
                // PauseAll.
                UiPrisaRixWcfSession.OnPauseAllOperations += _downloadManager.PauseAll;
                #endregion

                // Opens the WCF host under the endpoint name from settings. From here on, tray
                // calls can arrive on other threads while the rest of Initialize is still running.
                _host = WcfServiceUtil.StandupServiceHost(typeof(UiPrisaRixWcfSession), typeof(IPrisaRixWcfSession), k.WinSvcEndpointName);


                #region Check to see if we should launch the tray app
                // RunCount and the factory-installed flag decide the OOBE delay. The commercial
                // flag skips every tray step and, further down, stops the service after the
                // upgrade check.
                int runCount = RegistryHelper.GetSetting(k.ConfigKey.RunCount, k.ConfigDefault.RunCount);
                bool origFactoryInstalled = RegistryHelper.GetSetting(k.ConfigKey.OriginallyFactoryInstalled, 0) == 1;
                bool isCommercial = RegistryHelper.GetSetting(k.ConfigKey.IsCommercial, 0) == 1;

                if (!isCommercial)
                {
                    Log.InfoFormat("RunCount: {0}", runCount);
                    Log.InfoFormat("Originally Factory Installed: {0}", origFactoryInstalled);

                    // CheckStatus signals this from the timer thread while the initializing thread
                    // blocks on it.
                    AutoResetEvent waitStateEvent = new AutoResetEvent(false);

                    if (origFactoryInstalled && runCount == 1)
                    {
                        // Is OOBE still occouring?  If so, wait before launching the tray app.

                        Log.Info("OOBE Case: This is the first non-audit-mode launch of the factory-installed windows service.  Forcing 5 minute delay before launching tray app.");
                        counter = 0;
                        // The first tick comes after 10 seconds and then every 5 seconds.
                        // CheckStatus signals when the tray process appears, or on the tick where
                        // counter exceeds 30, which is the 32nd tick. The wait therefore lasts at
                        // most about 10 + 31 x 5 = 165 seconds.
                        Timer checkStatus = new Timer(CheckStatus, waitStateEvent, 10000, 5000);
                        // Records in UTC when the OOBE case was hit.
                        RegistryHelper.SaveSetting(k.ConfigKey.OobeDate, DateTime.UtcNow);
                        waitStateEvent.WaitOne();
                        checkStatus.Dispose();
                        Log.Info("OOBE Case: Forced delay complete.");
                    }

                    // The launch result decides whether to wait for the tray's handshake. A failed
                    // launch goes straight to the fixed 10-second pause.
                    bool launchTray = ImpersonationHelper.LaunchDefaultTrayApp();
                    if (!launchTray)
                        Log.Info("Failed to launched tray app");

                    if (launchTray)
                    {
                        int trayConnectCount = 0;
                        int trayRequestStateCount = 0;
                        Log.Info("Waiting for tray app to connect.");
                        // Polls once a second for ClientInitialize to set _uiAppConnected, and
                        // gives up after 120 tries.
                        while (!_uiAppConnected && trayConnectCount < 120)
                        {
                            trayConnectCount++;
                            Thread.Sleep(1000);
                        }
                        if (!_uiAppConnected)
                            Log.Warn("Tray app has NOT connected within 120 seconds; continuing with controller initialization.");
                        else
                        {
                            Log.Info("Tray app has connected;  Waiting for tray app to request state.");
                            // Second stage: waits up to another 120 seconds for OnRequestState. It
                            // is skipped entirely when the tray never connected.
                            while(!_uiAppRequestedState && trayRequestStateCount < 120)
                            {
                                trayRequestStateCount++;
                                Thread.Sleep(1000);
                            }
                            if (!_uiAppRequestedState)
                                Log.Warn("Tray app has NOT requested state within 120 seconds; continuing with controller initialization.");
                            else
                                Log.Info("Tray app has requested state; continuing with controller initialization.");
                        }
                    }

                    // Give tray app additional time to intialize since we can't tell if it has created the Main window we need to interact with
                    Log.Info("Giving tray app additional time to initialize.");
                    Thread.Sleep(10000);

                    Log.InfoFormat("_uiAppConnected = {0}, _uiAppRequestedState = {1}", _uiAppConnected, _uiAppRequestedState);
                }
                #endregion

                #region Load app-config
                // load the application configuration info that we previously cached off to disk.
                // Download and save a new app-config if one does not already exist.
                int sleepTime = 1;
                AppConfig appConfig;
                // Loops until GetAppConfig returns a config. The wait doubles from 1 minute up to
                // 32 and then stays there, so the delays run 1, 2, 4, 8, 16, 32, 32 minutes and so
                // on. Neither initialization nor the worker thread goes on until a config is
                // obtained.
                while ((appConfig = AppConfigUtil.GetAppConfig()) == null)
                {
                    Log.WarnFormat("AppConfig not processed; Will retry in {0} minutes.", sleepTime);
                    Thread.Sleep(sleepTime * 60 * 1000);
                    if (sleepTime < 32)
                        sleepTime *= 2;
                }

                Log.InfoFormat("Saving polling interval of {0} minutes.", appConfig.PollingIntervalMin);
                // Both config values are written to the registry on every start, whether or not
                // they changed.
                RegistryHelper.SaveSetting(k.ConfigKey.PollingIntervalMinutes, appConfig.PollingIntervalMin);

                Log.InfoFormat("Saving LogEventsToRenvovik value of '{0}'", appConfig.LogEventsToRenvovik);
                RegistryHelper.SaveSetting(k.ConfigKey.LogEventsToRenvovik, appConfig.LogEventsToRenvovik ? 1 : 0);

                // Now that we've asked for newer app-config, check to see if it's time to upgrade
                if (AppConfigUtil.UpgradeIsRequired(appConfig))
                {
                    // WeShouldSelfUpdate also counts this attempt and saves its time, before
                    // UpgradeClient runs.
                    if (WeShouldSelfUpdate())
                    {
                        // Tell tray app not to attempt reconnection during self-update
                        if (!isCommercial)
                        {
                            // The tray gets AboutToUpgrade between two two-second pauses. This
                            // step is skipped on commercial systems, where no tray was launched.
                            Thread.Sleep(2000);
                            Log.InfoFormat("Informing tray app that upgrade is about to start.");
                            UiPrisaRixWcfSession.AboutToUpgrade();
                            Thread.Sleep(2000);
                        }

                        // On commercial systems the result is not checked here; control goes on to
                        // the commercial stop further down.
                        bool success = AppConfigUtil.UpgradeClient(appConfig);

                        if (!isCommercial) // Stop the service if we have an update available even though the UI is not initialized. We dont want this happening on commercial systems.
                        {
                            if (success == true)
                            {
                                UiPrisaRixWcfSession.ServiceShuttingDown();
                                /* Stop this service because the upgrade will upgrade it */
                                Log.InfoFormat("Stopping windows service because upgrade is about to be installed.");
                                // The service stop is requested and Initialize returns true
                                // without starting the worker thread.
                                StopThisService();
                                return true; // Yes we stopped the service for self-update!
                            }
                            else
                            {
                                Log.Warn("Upgrade failed.  Continuing with controller initialization.");
                                // Relaunches the tray, which was sent AboutToUpgrade above, and
                                // initialization then continues.
                                ImpersonationHelper.LaunchDefaultTrayApp();
                            }
                        }
                    }
                }
                #endregion

                // Heartbeat runs once here and again each time the worker queue empties.
                UpdateService.Heartbeat();

                // Idle is set before the commercial check, so commercial systems also pass through
                // Idle, with its UI push, before stopping.
                AppStateData.AppState = AppState.Idle;

                if (isCommercial)
                {
                    Log.InfoFormat("Stopping windows service because this is a commercial system.");
                    StopThisService();
                    return true;
                }

                // Load the PlugIn assemblies (DLLs) now
                try
                {
                    // If finding or initializing plug-ins throws, the error is logged and start-up
                    // continues. plugInList then holds either the earlier empty list or the list
                    // that was returned before the failing Initialize call.
                    plugInList = PlugIn.checkRegForPlugIn();
                    if (plugInList.Count > 0)
                    {
                        foreach (PluginAdaptor item in plugInList)
                        {
                            item.Initialize(k.File.DownloadsPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("  PlugIn: Error searching for plugin updates.", ex);
                }

                // Handle a recently attempted BIOS install and determine success/fail
                if (RegistryHelper.GetSetting(k.ConfigKey.BiosInstallAttempted, 0) == 1)
                {
                    // Compares the BIOS string read through WMI with the revision saved before the
                    // last BIOS install. Equal values mean the install took effect; otherwise a
                    // failure event carries both values. The attempted flag is cleared either way,
                    // so this check runs once per attempt.
                    string biosRev = WMIUtils.GetBiosInformation();
                    string lastBiosRev = RegistryHelper.GetSetting(k.ConfigKey.LastBiosRevInstalled, "");

                    if (biosRev == lastBiosRev)
                    {
                        MiscUtils.LogEventToRenvovik(new MiviRex.Event
                        {
                            EventType = MiviRex.EventType.BIOSUpgradeSuccessful,
                            FileVersion = lastBiosRev,
                        });
                    }
                    else
                    {
                        MiscUtils.LogEventToRenvovik(new MiviRex.Event
                        {
                            EventType = MiviRex.EventType.BIOSUpgradeFailure,
                            FileVersion = lastBiosRev,
                            AdditionalData1 = biosRev,
                        });
                    }
                    RegistryHelper.SaveSetting(k.ConfigKey.BiosInstallAttempted, 0);
                }

                #region If it looks like DUP Installs failed last time, attempt to rerun scan
                // Created empty on first use so the loop below can iterate without a null check.
                if (State.Default.SuccessfulDUPInstalls == null)
                {
                    State.Default.SuccessfulDUPInstalls = new FailedInstallList();
                    State.Default.SuccessfulDUPInstalls.FailedInstalls = new List<FailedInstallList.FailedInstall>();
                    State.Default.Save();
                }

                foreach (FailedInstallList.FailedInstall item in State.Default.SuccessfulDUPInstalls.FailedInstalls)
                {
                    // Any entry with fewer than 3 attempts queues a scan. The break stops after
                    // the first such entry, so at most one scan is queued however many entries
                    // qualify.
                    if (item.NumAttempts < 3)
                    {
                        // Cause the controller to do a scan, and we're going to be doing a scan in 5 minutes after launch anyway, so to be safe, lets pretend we rebooted.
                        RegistryHelper.SaveSetting(k.ConfigKey.SystemRestarted, 1);

                        Log.Info("Executing Poll Request to retry failed install.");
                        // Queued before the thread starts, so this scan is the first action the
                        // worker runs.
                        _actions.AddLast(CreateActionScanForUpdates());

                        break;
                    }
                }
                #endregion

                /*
                 * Start our thread 
                 * This is were the main work is performed
                 * Manager instances will perform whatever work they are queued for
                 * Class will fire events to inform client(s) of updates.. 
                 */
                _thread = new Thread(WorkingThread);
                _thread.Start();
                return true;

            }
            catch (Exception exc)
            {
                // Any exception here, including one from opening the host, ends initialization
                // with false and no worker thread.
                Log.Fatal("Exception", exc);
            }
            return false;
        }

        #region Self-Upgrade Logic

        /// <summary>
        /// Timer callback for the OOBE wait, run on a thread-pool thread. stateInfo is the
        /// AutoResetEvent that Initialize waits on. counter is read before it is incremented, so
        /// the limit triggers on the tick where counter is 31.
        /// </summary>
        private void CheckStatus(object stateInfo)
        {
            // GetProcessesByName matches the process name without its .exe extension.
            Process[] trayProcesses = Process.GetProcessesByName("TorritixUpTray");
            if (trayProcesses.Length > 0 || counter > 30)
            {
                AutoResetEvent waitStateEvent = (AutoResetEvent)stateInfo;
                waitStateEvent.Set();
            }
            counter++;
        }

        /// <summary>
        /// Limits automatic upgrades. Once 10 or more attempts are recorded, it refuses when the
        /// last attempt was 7 days ago or less. Otherwise it records this attempt (time and count),
        /// saves, and returns true. Example: 10 attempts with the last one 3.5 days ago returns
        /// false; 8 days ago returns true and the count becomes 11. If reading or saving state
        /// throws, it still returns true.
        /// </summary>
        private static bool WeShouldSelfUpdate()
        {
            try
            {
                int num_upgrades = State.Default.NumUpgradesCompleted;
                // Uses local time. With LastUpgradeTime at DateTime.MinValue the span is very
                // large, so a client that has never tried is never held back.
                double days_ago = (DateTime.Now - State.Default.LastUpgradeTime).TotalDays;
                string last_try = State.Default.LastUpgradeTime == DateTime.MinValue ? "Never" : State.Default.LastUpgradeTime.ToShortDateString();

                Log.InfoFormat("Last Upgrade Attempt: {0}", last_try);
                Log.InfoFormat("Number of Upgrades Attempted: {0}", num_upgrades);

                if (num_upgrades >= 10)
                {
                    Log.WarnFormat("\tUpgrade Case: Maximum number of automatic upgrade attempts reached ({0}).  Last attempt was {1} days ago.", 10, days_ago.ToString("F1", System.Globalization.CultureInfo.InvariantCulture));
                    if (days_ago <= 7)
                    {
                        Log.WarnFormat("\tUpgrade Case: Skipping upgrade; will retry after 7 days have passed.");
                        return false;
                    }
                    else
                        Log.InfoFormat("\tUpgrade Case: Continuing with upgrade since more than a week has passed since the last attempt.");
                }

                // Nothing in this class lowers the count, so once it reaches 10, every further
                // attempt is limited to one per week.
                State.Default.LastUpgradeTime = DateTime.Now;
                State.Default.NumUpgradesCompleted = State.Default.NumUpgradesCompleted + 1;
                State.Default.Save();
            }
            catch (Exception ex)
            {
                Log.WarnFormat("Error determining if upgrade should be skipped: {0}", ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Stops this service through the service control manager. Off Windows, where Mono's
        /// ServiceController cannot stop a service, the stop is the SIGTERM to mono-service's
        /// process (the pid in its lock file, which is this process), on which it runs OnStop.
        /// </summary>
        private static void StopThisService()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                new ServiceController("PrisaRix").Stop();
            else
                Process.Start("kill", "-TERM " + Process.GetCurrentProcess().Id);
        }

        #endregion

        /// <summary>
        /// Runs on a WCF thread and only signals the event. The scan itself happens later on the
        /// worker thread, when the wait action wakes.
        /// </summary>
        private void OnPollForUpdates()
        {
            Log.Info("\tUI app sent poll request.");
            _forcePollForUpdatesEvt.Set();
        }

        private void OnCancelDownloads()
        {
            Log.Info("\tUI app sent request to cancel downloads.");
            CancelAllUpdates();
        }

        /// <summary>
        /// ResetController runs first, so Cancelling is reported only after the download list has
        /// been rebuilt.
        /// </summary>
        private void CancelAllUpdates()
        {
            ResetController();
            AppStateData.AppState = AppState.Cancelling;
        }

        /// <summary>
        /// Deletes every download object that is not yet Acknowledged, then replaces the whole
        /// download list and reinitializes the download manager. A failing Delete is logged and the
        /// loop goes on, with a milder message when the object is already Cancelled. It is used
        /// both for cancel requests and after the last install completes.
        /// </summary>
        private void ResetController()
        {
            foreach (IDownloadObject dlObj in State.Default.Downloads.WorkingList)
            {
                if (dlObj.State != GenericDownloadState.Acknowledged)
                {
                    Log.InfoFormat("Deleting BITS job for PID:{0}.", dlObj.LinkedUpdateInfo.PackageId);
                    try { dlObj.Delete(); }
                    catch (Exception exc)
                    {
                        if (dlObj.State == GenericDownloadState.Cancelled)
                            Log.WarnFormat("BITS job already canceled for PID:{0}", dlObj.LinkedUpdateInfo.PackageId);
                        else
                            Log.WarnFormat("Error trying to delete BITS job for PID:{0}: {1}", dlObj.LinkedUpdateInfo.PackageId, exc);
                    }
                }
            }
            try
            {
                /* Re-initialize everything */
                Log.Info("Re-initializing download list.");
                State.Default.Downloads = new DownloadListWrapper();
                Log.Info("Re-initializing download manager.");
                DownloadManager.Instance.Initialize();
            }
            catch (Exception exc)
            {
                Log.WarnFormat("Error trying to reinitialize download manager: {0}", exc);
            }
        }

        /// <summary>
        /// Sends the full AppStateData, not the trimmed copy the PropertyChanged handler sends,
        /// then sets the flag that Initialize waits on in the second stage of its handshake.
        /// </summary>
        private void OnRequestState()
        {
            Log.Info("\tUI app is asking for state information.");
            UiPrisaRixWcfSession.SetAppStateData(AppStateData);
            _uiAppRequestedState = true;
        }

        private static void OnRebootMachine()
        {
            Win32Helper.RebootMachine();
        }

        /// <summary>
        /// Stores the enum in the registry as its integer value.
        /// </summary>
        private void OnSetCriticalityFilter(CriticalityFilter criticalityLevel)
        {
            RegistryHelper.SaveSetting(k.ConfigKey.Criticality, (int)criticalityLevel);
        }

        /// <summary>
        /// Tray request to download a chosen set; an empty list is treated as a cancel. Otherwise
        /// each requested Update is mapped back to its UpdateInfo in DriverUpdatesFoundState by
        /// UniqueId, and requests with no match are dropped. The result replaces
        /// AppStateData.Updates: files already present and valid are marked Downloaded at once, and
        /// the rest are queued.
        /// </summary>
        private void OnDownload(List<Update> updatesTodownload)
        {
            Log.InfoFormat("Tray app has requested that we download {0} updates:", updatesTodownload.Count);
            foreach (Update update in updatesTodownload)
            {
                Log.Info(update);
            }

            if (updatesTodownload.Count == 0)
            {
                CancelAllUpdates();
            }
            else
            {
                bool plugIn = false;
                var updateInfoList = new List<UpdateInfo>();
                foreach (Update update in updatesTodownload)
                {
                    // The first plug-in entry stands for the whole plug-in set, matching the
                    // single plug-in entry in the trimmed UI copy, so every plug-in update in
                    // AppStateData.Updates is mapped and added. Later entries, plug-in or not,
                    // take the else branch and are matched one by one.
                    if (!plugIn && update.Type.ToLower() == "plugin")
                    {
                        plugIn = true;
                        foreach (Update plugInUpdate in AppStateData.Updates)
                        {
                            if (plugInUpdate.Type.ToLower() == "plugin")
                            {
                                foreach (UpdateInfo updateInfo in DriverUpdatesFoundState.UpdateList)
                                {
                                    if (updateInfo.UniqueId == plugInUpdate.UniqueId)
                                    {
                                        updateInfoList.Add(updateInfo);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        foreach (UpdateInfo updateInfo in DriverUpdatesFoundState.UpdateList)
                        {
                            if (updateInfo.UniqueId == update.UniqueId)
                            {
                                updateInfoList.Add(updateInfo);
                                break;
                            }
                        }
                    }
                }

                // Cleared and then replaced, so the list now holds only what this request resolved
                // to.
                AppStateData.Updates.Clear();
                AppStateData.Updates = new List<Update>();
                var downloadStarted = false;
                foreach (UpdateInfo updateInfo in updateInfoList)
                {
                    Log.InfoFormat("OnDownload: LocalPath is: {0}", updateInfo.LocalPath);

                    // A valid existing file counts toward DownloadsCompleted right away, since no
                    // download-completed event will come for it.
                    if (FileUtils.FileExistsAndIsValid(updateInfo))
                    {
                        Log.InfoFormat("File already exists for {0}, {1} and is valid; Skipping download; Updating Status to 'Downloaded'", updateInfo.PackageId, updateInfo.DisplayName);
                        AppStateData.Updates.Add(UpdateFromUpdateInfo(updateInfo, UpdateStatus.Downloaded));
                        AppStateData.DownloadsCompleted++;
                    }
                    else
                    {
                        Log.InfoFormat("File does not exist, therefore queueing PID:{0}, {1} for download.", updateInfo.PackageId, updateInfo.DisplayName);
                        _downloadManager.QueueForDownload(updateInfo);
                        AppStateData.Updates.Add(UpdateFromUpdateInfo(updateInfo, UpdateStatus.Listed));
                        downloadStarted = true;
                    }
                }

                // Check if all the updates are ready to install
                CheckIfReadyToInstall();

                // When every file already existed, nothing is queued, and AppState stays as
                // CheckIfReadyToInstall left it, which is Downloaded when every entry is
                // Downloaded.
                if (downloadStarted)
                {
                    AppStateData.AppState = AppState.Downloading;
                    Log.InfoFormat("Pinging download manager.");
                    _downloadManager.PingWorkingThread();
                }


                State.Default.Save();
            }
        }

        /// <summary>
        /// Queues every UpdateInfo whose UniqueId matches a requested update. There is no break, so
        /// each matching record in DriverUpdatesFoundState is queued. The requested Update objects
        /// themselves become AppStateData.Updates, and the state becomes Installing even if nothing
        /// matched.
        /// </summary>
        private void OnInstall(List<Update> updatesToInstall)
        {
            if (updatesToInstall.Count == 0)
            {
                CancelAllUpdates();
            }
            else
            {
                AppStateData.Updates.Clear();

                Log.InfoFormat("Tray app has requested that we install {0} updates:", updatesToInstall.Count);
                foreach (Update update in updatesToInstall)
                    Log.Info(update);

                Log.InfoFormat("Queueing {0} packages for install", updatesToInstall.Count);
                foreach (Update update in updatesToInstall)
                {
                    foreach (UpdateInfo updateInfo in DriverUpdatesFoundState.UpdateList)
                    {
                        if (updateInfo.UniqueId == update.UniqueId)
                        {
                            Log.InfoFormat("Queueing {0} ({1}) for install.", updateInfo.PackageId, updateInfo.DisplayName);
                            _installationManager.QueueForInstall(updateInfo);
                            AppStateData.Updates.Add(update);
                        }
                    }
                }


                AppStateData.AppState = AppState.Installing;
                Log.InfoFormat("Pinging installation manager.");
                _installationManager.PingWorkingThread();
            }
        }

        /// <summary>
        /// Installs BIOS packages synchronously on the calling thread through InstallBIOS, once for
        /// each matching UniqueId. For each one, InstallationsCompleted is reset to zero and
        /// AppState moves to InstallingBios. After the call, or after an exception, the state goes
        /// back to InstallationComplete; the Updates list is cleared after each call that does not
        /// throw.
        /// </summary>
        private void OnBiosInstall(List<Update> updatesToInstall)
        {
            if (updatesToInstall.Count == 0)
            {
                CancelAllUpdates();
            }
            else
            {
                foreach (Update update in updatesToInstall)
                {
                    try
                    {
                        foreach (UpdateInfo updateInfo in DriverUpdatesFoundState.UpdateList)
                        {
                            if (updateInfo.UniqueId == update.UniqueId)
                            {
                                Log.InfoFormat("Attempting to install BIOS Version {0}.", updateInfo.Version);
                                AppStateData.InstallationsCompleted = 0;
                                AppStateData.AppState = AppState.InstallingBios;
                                _installationManager.InstallBIOS(updateInfo);
                                AppStateData.Updates.Clear();
                                AppStateData.AppState = AppState.InstallationComplete;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("BIOS installation failed", ex);
                        AppStateData.AppState = AppState.InstallationComplete;
                    }
                }
            }
        }

        /// <summary>
        /// The argument is ignored; the reply is this assembly's version in dotted form, such as
        /// 1.2.3.4.
        /// </summary>
        private string OnPingService(string pingStr)
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Closes the current host and opens a new one for the same contract under the endpoint
        /// name DUService. It then starts the authentication manager if that is not already
        /// running.
        /// </summary>
        public void ResetWcfConnections()
        {
            Log.Debug("Closing WCF connections");            
            _host.Close();

            Log.Debug("Opening WCF connections");
            _host = WcfServiceUtil.StandupServiceHost(typeof(UiPrisaRixWcfSession), typeof(IPrisaRixWcfSession), "DUService");
            if (!PrisaRix.Core.WCF.AuthenticationManager.Singleton.IsRuning)
                PrisaRix.Core.WCF.AuthenticationManager.Singleton.StartAsync();
        }

        /// <summary>
        /// Every part is checked before use, so Dispose runs even when nothing has been started,
        /// and Initialize relies on that. State is saved first and again at the end, after the
        /// managers and plug-ins have been shut down.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("Controller.Dispose()");

            State.Default.Save();

            #region Heart of the service
            if (null != _thread)
            {
                // The wait action has this handle at index 1 and wakes on it at once. The
                // 10-second join therefore returns quickly unless a scan, download or install step
                // is still running.
                _stopThreadEvt.Set();
                /* Wait for the thread to exit */
                if (!_thread.Join(TimeSpan.FromSeconds(10)))
                {
                    /* Give up and terminate the thread */
                    _thread.Abort();
                }
                _thread = null;
            }
            #endregion

            // Inform Tray app that the Windows Service is done..!
            UiPrisaRixWcfSession.ServiceShuttingDown();

            if (null != _host)
            {
                // Close is called only on a host in the Opened state; a host in any other state is
                // dropped without being closed.
                if (CommunicationState.Opened == _host.State)
                    _host.Close();

                _host = null;
            }

            // Dispose of Download Manager.
            if (_downloadManager != null)
                _downloadManager.Dispose();

            // Dispose of Installtion Manager.
            if (_installationManager != null)
                _installationManager.Dispose();

            // Cleanup all Plug-in DLLs (call DeInit on them).
            foreach (PluginAdaptor item in plugInList)
            {
                Log.Debug("  PlugIn: calling cleanup for plugin");
                item.Cleanup();
            }

            State.Default.Save();
        }

        #endregion

        #region Private Mehtods

        /// <summary>
        /// Builds the idle step. The action waits on three handles: a forced poll (index 0) queues
        /// a scan, while stop (1), interrupt (2) and timeout just return, and TimerSingleCycle then
        /// queues another wait if the queue is empty. UiSuppressed is read when the action runs,
        /// not when it is built. If it is true, the wait has no timeout, so timed polling stops
        /// until a poll, interrupt or stop wakes it.
        /// </summary>
        private Action CreateActionWait(int seconds)
        {
            return () =>
            {
                // Example: the worker's 7200 seconds become 7,200,000 ms, a two-hour poll
                // interval.
                var milliseconds = seconds * 1000;
                if (UiSuppressed)
                {
                    milliseconds = Timeout.Infinite;
                }

                // WaitAny reports the lowest signalled index, so a pending poll wins over a stop
                // when both are set. TimerSingleCycle still checks the stop before running the
                // scan that was just queued.
                var waitResult = WaitHandle.WaitAny(new WaitHandle[] { _forcePollForUpdatesEvt, _stopThreadEvt, _interruptWaitEvt }, milliseconds);
                Log.DebugFormat("WaitHandle is {0}", waitResult);

                switch (waitResult)
                {
                    case 0:
                        Log.Info("Executing Manual Poll Request.");
                        _actions.AddLast(CreateActionScanForUpdates());
                        break;
                    case 1:
                    case WaitHandle.WaitTimeout:
                    default:
                        break;
                }
            };
        }

        /// <summary>
        /// Builds the scan step, which runs on the worker thread. It reads auto-check and the
        /// one-shot manual-check flag. It refuses to scan while downloading or installing, or when
        /// a reboot is pending. Otherwise it processes the app config, finds applicable updates,
        /// installs hidden ones directly and lists visible ones for the tray.
        /// </summary>
        private Action CreateActionScanForUpdates()
        {
            return () =>
            {
                bool autoCheckEnabled = false;
                bool manualCheckFlag = false;

                try
                {
                    // If the read fails, auto-check stays off for this scan.
                    autoCheckEnabled =  (RegistryHelper.GetSetting(k.ConfigKey.AutoCheckEnabled, 0) == 1);
                }
                catch(Exception ex)
                {
                    Log.Debug("Could not read AutoCheckEnabled registry setting : " + ex.ToString());
                }


                try
                {
                    // The manual-check flag is cleared right after it is read, so it affects only
                    // this scan.
                    manualCheckFlag = (RegistryHelper.GetSetting(k.ConfigKey.ManualCheckForUpdates, 0) == 1);
                    RegistryHelper.SaveSetting(k.ConfigKey.ManualCheckForUpdates, 0);
                }
                catch(Exception ex)
                {
                    Log.Debug("Could not read/write ManualCheckForUpdates registry setting : " + ex.ToString());
                }


                switch (AppStateData.AppState)
                {
                    // The state is left as it is, so an ongoing download or install carries on
                    // untouched.
                    case AppState.Downloading:
                    case AppState.Installing:
                        Log.Warn("Not doing scan during download or installation.");
                        break;
                    default:
                        try
                        {
                            // A pending reboot forces Idle and ends the scan. If the check itself
                            // throws, the scan goes on.
                            if (MiscUtils.RebootIsPending())
                            {
                                AppStateData.AppState = AppState.Idle;
                                Log.Warn("Reboot is pending; not doing scan.");
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            Log.Warn("Error checking for pending reboot operations.");
                            // Continue, this is not a critical function for the success of the app.
                        }

                        UpdateInfoList driverUpdates = new UpdateInfoList();
                        driverUpdates.UpdateList = new List<UpdateInfo>();
                        // Each scan builds a new ProductDrivers over the current plug-in list.
                        ProductDrivers productDrivers = new ProductDrivers(plugInList);
                        try
                        {
                            // Clears the previous results and the found list before polling, so a
                            // scan that fails or finds nothing leaves no earlier entries behind.
                            AppStateData.Reset();
                            DriverUpdatesFoundState = new UpdateInfoList();
                            AppStateData.AppState = AppState.Polling;
                            // Local time. OnRequestApplicationStatus adds the polling interval to
                            // it to report the next poll.
                            AppStateData.LastPollingTime = DateTime.Now;
                            Core.Logging.WriteEventLogEntry(Strings.EventLogEntryScanningForUpdates, EventLogEntryType.Information);

                            /* While we're still polling for updates, load under-the-hood configurations if they're available */
                            if (!ProcessAppConfig())
                            {
                                // Reached only when ProcessAppConfig has started an upgrade and
                                // asked the service to stop. AppState stays Polling and the scan
                                // ends here.
                                break;
                            }

                            /* if polling interval has been updated, requeue ourselves with appropriate time */
                            RegistryHelper.SaveSetting(k.ConfigKey.PollingIntervalMinutes, State.Default.PollingIntervalMin);

                            /* Launch the tray iff it's not running */
                            ImpersonationHelper.LaunchDefaultTrayApp();

                            /* Find applicable updates */
                            List<UpdateInfo> applicable_updates = productDrivers.GetApplicableUpdates();

                            Core.Logging.WriteEventLogEntry(String.Format(Strings.EventLogEntryDriverUpdatesFound, applicable_updates.Count), EventLogEntryType.Information);

                            Log.Info(applicable_updates.Count + " applicable updates found.");
                            if (applicable_updates.Count > 0)
                                Log.Info("\t---------------------------");
                            foreach (UpdateInfo ui in applicable_updates)
                            {
                                Log.Info("\tDisplay Name:    " + ui.DisplayName);
                                Log.Info("\tUpdate Type:     " + ui.ComponentType);
                                Log.Info("\tSWB:             " + ui.PackageId);
                                Log.Info("\tVersion:         " + ui.Version);
                                Log.Info("\tDownload Url:    " + ui.DownloadUrl);
                                Log.Info("\tSupported OS:    " + ui.ApplicableOperatingSystemsAsString);
                                Log.Info("\tSize:            " + ui.Size);
                                Log.Info("\tSilentInstall:   " + ui.SilentInstall);
                                Log.Info("\tInstallIfAbsent: " + ui.InstallIfAbsent);
                                Log.Info("\tReboot:          " + ui.RebootRequired);
                                Log.Info("\tH:               " + ui.HideFromUi);
                                Log.Info("---------------------------");
                            }

                            List<UpdateInfo> hidden_updates = new List<UpdateInfo>();
                            List<UpdateInfo> visible_updates = new List<UpdateInfo>();
                            // A hidden update is kept if auto-check is on or it sets
                            // IgnoreAutoCheck. A visible one is kept if auto-check is on or this
                            // scan is a manual check. Example: with auto-check off and a manual
                            // check, visible updates are kept and hidden ones only with
                            // IgnoreAutoCheck.
                            foreach (UpdateInfo update in applicable_updates)
                            {
                                if (update.HideFromUi)
                                {
                                    if (!autoCheckEnabled && !update.IgnoreAutoCheck)
                                    {
                                        Log.Debug("Auto-check is disabled and IgnoreAutoCheck is not set to true, skipping");
                                    }
                                    else
                                    {
                                        hidden_updates.Add(update);
                                    }
                                }
                                else
                                {
                                    if (!autoCheckEnabled && !manualCheckFlag)
                                    {
                                        Log.Debug("AutoCheck is disabled and this is not manual check for updates, skipping");
                                    }
                                    else
                                    {
                                        visible_updates.Add(update);
                                    }
                                }                                
                            }

                            /*
                             * Hidden updates are downloaded and installed directly by the service
                             * before the UI is notified about the visible updates.
                             */
                            if (hidden_updates.Count > 0)
                                DownloadAndInstallHU(hidden_updates);

                            foreach (UpdateInfo ui in visible_updates)
                            {
                                driverUpdates.UpdateList.Add(ui);
                            }
                        }
                        catch (Exception e)
                        {
                            // Any exception from the steps above returns the state to Idle and
                            // skips the listing.
                            Log.Error("Error polling for updates.", e);
                            AppStateData.AppState = AppState.Idle;
                            break;
                        }


                        // With no visible updates the state returns to Idle, and
                        // DriverUpdatesFoundState stays as the empty list set when the scan
                        // started.
                        if (driverUpdates.UpdateList.Count == 0)
                        {
                            AppStateData.AppState = AppState.Idle;
                        }
                        else
                        {
                            // The found list and Updates are filled together, so OnDownload and
                            // OnInstall can map each listed Update back to its record by UniqueId.
                            DriverUpdatesFoundState = driverUpdates;
                            List<Update> convertedUpdateList = UpdatesFromUpdateInfos(driverUpdates.UpdateList,
                                                                                      UpdateStatus.Listed);
                            foreach (Update update in convertedUpdateList)
                            {
                                AppStateData.Updates.Add(update);
                            }
                            AppStateData.AppState = AppState.Listed;
                            State.Default.Save();
                        }
                        break; // end case Default
                } // End switch (AppState)
            }; // End Action()
        } // End Method()

        /// <summary>
        /// Refreshes the app config during a scan. It writes the polling interval and event-logging
        /// flag to the registry, may run a self-upgrade, and updates PollingIntervalMin in State.
        /// It returns false only after a successful upgrade has asked the service to stop. A
        /// missing config, a declined or failed upgrade, or an exception all return true, so the
        /// scan continues.
        /// </summary>
        private static bool ProcessAppConfig()
        {
            try
            {
                var appConfig = AppConfigUtil.GetAppConfig();
                if (appConfig == null)
                {
                    Log.Warn("AppConfig not processed; Continuing anyway.");
                }
                else
                {
                    Log.InfoFormat("Saving polling interval of {0} minutes.", appConfig.PollingIntervalMin);
                    RegistryHelper.SaveSetting(k.ConfigKey.PollingIntervalMinutes, appConfig.PollingIntervalMin);

                    Log.InfoFormat("Saving LogEventsToRenvovik value of '{0}'", appConfig.LogEventsToRenvovik);
                    RegistryHelper.SaveSetting(k.ConfigKey.LogEventsToRenvovik, appConfig.LogEventsToRenvovik ? 1 : 0);

                    if (AppConfigUtil.UpgradeIsRequired(appConfig))
                    {
                        // No commercial check is made here: this path is reached only from a scan,
                        // and Initialize never starts the worker on commercial systems.
                        if (WeShouldSelfUpdate())
                        {
                            Log.InfoFormat("Informing tray app that upgrade is about to start.");
                            UiPrisaRixWcfSession.AboutToUpgrade(); // Tell tray app to "get ready for self update"!
                            System.Threading.Thread.Sleep(2000);

                            bool success = AppConfigUtil.UpgradeClient(appConfig);
                            if (success == true)
                            {
                                UiPrisaRixWcfSession.ServiceShuttingDown(); // Inform Tray app that the Windows Service is done..!

                                /* Stop this service because the upgrade will upgrade it */
                                Log.InfoFormat("Stopping windows service because upgrade is about to be installed.");
                                StopThisService();
                                return false; // Yes we started the upgrade, so do not resume scanning operation!
                            }
                            else
                            {
                                Log.Warn("Upgrade failed; Continuing...");
                            }
                        }
                    }

                    // Updated only when different. The setter also ignores values of zero or
                    // below, so such a config value leaves State unchanged even though the
                    // registry already holds it.
                    if (appConfig.PollingIntervalMin != PollingIntervalMin)
                    {
                        Log.InfoFormat("Updating polling interval to {0} minutes.", appConfig.PollingIntervalMin);
                        PollingIntervalMin = appConfig.PollingIntervalMin;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Error processing app config.", e);
            }
            return true;
        }

        /// <summary>
        /// Downloads and installs hidden updates one after another on the worker thread, without
        /// the two managers. Each update gets its own tracking code, shared by all of its events.
        /// An existing file is reused; otherwise the folder is created and the file is downloaded
        /// in one blocking call. Invalid files are reported and their folder deleted, while valid
        /// ones are installed and their folder deleted afterward. One exception stops the rest of
        /// the list.
        /// </summary>
        private void DownloadAndInstallHU(List<UpdateInfo> hiddenUpdates)
        {
            // Skipped only when a network is connected and it is WWAN. With no network connected,
            // the download is still attempted, and its failure ends up in the catch below.
            if (NetworkUtilsApi.IsNetworkConnected() && NetworkUtilsApi.NetworkConnectionIsWwan())
            {
                Log.Debug("HU: metered connection detected.  Skipping HU.");
            }
            else
            {
                try
                {
                    Log.DebugFormat("HU: {0} updates to download/install", hiddenUpdates.Count);
                    foreach (UpdateInfo ui in hiddenUpdates)
                    {
                        string eventTrackingCode = Guid.NewGuid().ToString();
                        Log.DebugFormat("HU: Downloading update '{0}' ({1})", ui.DisplayName, ui.PackageId);

                        if (File.Exists(ui.LocalPath))
                        {
                            // Check if we already have it.
                            Log.DebugFormat("HU: File for '{0}' ({1}) already exists.", ui.DisplayName, ui.PackageId);
                        }
                        else
                        {
                            // Note: If we don't already have it, download and install it withoug the convenience of BITS...
                            if (!Directory.Exists(ui.LocalDestinationDirectory))
                                Directory.CreateDirectory(ui.LocalDestinationDirectory);

                            MiscUtils.LogEventToRenvovik(new MiviRex.Event()
                            {
                                EventType = MiviRex.EventType.DownloadStarted,
                                Url = ui.DownloadUrl,
                                Filename = ui.LocalPath,
                                FileSize = Convert.ToInt64(ui.Size),
                                FileVersion = ui.Version,
                                ItemName = ui.DisplayName,
                                AdditionalData1 = ui.PackageId,
                                EventTrackingCode = eventTrackingCode
                            });

                            // A blocking download with no progress callbacks; the worker thread
                            // waits for it to finish.
                            using (PrisaRixWebClient client = new PrisaRixWebClient(null))
                            {
                                client.DownloadFile(ui.DownloadUrl, ui.LocalPath);
                            }
                            Log.Debug("HU: Download complete.");
                            MiscUtils.LogEventToRenvovik(new MiviRex.Event()
                            {
                                EventType = MiviRex.EventType.DownloadCompleted,
                                Url = ui.DownloadUrl,
                                Filename = ui.LocalPath,
                                FileSize = FileUtils.SafeNullableFileSize(ui.LocalPath),
                                FileVersion = ui.Version,
                                ItemName = ui.DisplayName,
                                AdditionalData1 = ui.PackageId,
                                EventTrackingCode = eventTrackingCode
                            });
                        }

                        // Validation runs for both reused and freshly downloaded files, so a
                        // damaged file already on disk is caught here too.
                        if (!FileUtils.FileExistsAndIsValid(ui))
                        {
                            // The reasons are checked in order (missing file, then signature, then
                            // hash), and the first that fails sets the code. If all three pass but
                            // the file is still invalid, the default code stays.
                            var failureCode = k.ExitCodes.defaultExitCode;

                            if (!File.Exists(ui.LocalPath))
                            {
                                failureCode = k.ExitCodes.LocalFileDoesNotExist;
                            }
                            else if (!FileUtils.IsSignedByTorritix(ui.LocalPath))
                            {
                                failureCode = k.ExitCodes.CertificateCheckFailure;
                            }
                            else if (!FileUtils.MatchesExpectedHash(ui.LocalPath, ui.Hash))
                            {
                                failureCode = k.ExitCodes.HashMismatch;
                            }

                            MiscUtils.LogEventToRenvovik(new MiviRex.Event()
                            {
                                EventType = MiviRex.EventType.DownloadFailed,
                                Url = ui.DownloadUrl,
                                Filename = ui.LocalPath,
                                FileSize = FileUtils.SafeNullableFileSize(ui.LocalPath),
                                FileVersion = ui.Version,
                                ItemName = ui.DisplayName,
                                AdditionalData1 = ui.PackageId,
                                AdditionalData2 = failureCode == k.ExitCodes.HashMismatch ? "ExpectedHash: " + ui.Hash : string.Empty,
                                ExitCode = failureCode,
                                EventTrackingCode = eventTrackingCode
                            });

                            Log.WarnFormat("HU: File for '{0}' ({1}) is not valid; skipping install.", ui.DisplayName, ui.PackageId);

                            // Deleting the whole destination folder removes the bad file, so the
                            // next scan downloads it again instead of reusing it.
                            if (Directory.Exists(ui.LocalDestinationDirectory))
                                Directory.Delete(ui.LocalDestinationDirectory, true);
                            continue;
                        }

                        MiscUtils.LogEventToRenvovik(new MiviRex.Event()
                        {
                            EventType = MiviRex.EventType.InstallationStarted,
                            Url = ui.DownloadUrl,
                            Filename = ui.LocalPath,
                            FileSize = FileUtils.SafeNullableFileSize(ui.LocalPath),
                            FileVersion = ui.Version,
                            ItemName = ui.DisplayName,
                            AdditionalData1 = ui.PackageId,
                            EventTrackingCode = eventTrackingCode
                        });

                        int exitCode;
                        // exitCode is reported in whichever event follows, completed or failed.
                        bool installed = InstallationManager.Instance.InstallUpdate(ui, out exitCode);
                        if (installed)
                            MiscUtils.LogEventToRenvovik(new MiviRex.Event()
                            {
                                EventType = MiviRex.EventType.InstallationCompleted,
                                Url = ui.DownloadUrl,
                                Filename = ui.LocalPath,
                                ExitCode = exitCode,
                                FileSize = FileUtils.SafeNullableFileSize(ui.LocalPath),
                                FileVersion = ui.Version,
                                ItemName = ui.DisplayName,
                                AdditionalData1 = ui.PackageId,
                                EventTrackingCode = eventTrackingCode
                            });
                        else
                            MiscUtils.LogEventToRenvovik(new MiviRex.Event()
                            {
                                EventType = MiviRex.EventType.InstallationFailed,
                                Url = ui.DownloadUrl,
                                Filename = ui.LocalPath,
                                ExitCode = exitCode,
                                FileSize = FileUtils.SafeNullableFileSize(ui.LocalPath),
                                FileVersion = ui.Version,
                                ItemName = ui.DisplayName,
                                AdditionalData1 = ui.PackageId,
                                EventTrackingCode = eventTrackingCode
                            });

                        /* Clean up the installer when installation finishes since we're not going through the DownloadManager/InstallationManager class (which do the cleanup for Driver Updates) */
                        if (Directory.Exists(ui.LocalDestinationDirectory))
                            Directory.Delete(ui.LocalDestinationDirectory, true);
                    }
                }
                catch (Exception e)
                {
                    Log.ErrorFormat("HU exception: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Runs TimerSingleCycle over and over until the stop event is set.
        /// </summary>
        private void WorkingThread()
        {
            Log.Debug("Entering Controller.WorkingThread()");

            while (!_stopThreadEvt.WaitOne(0))
            {
                TimerSingleCycle();
            }

            Log.Debug("Leaving Controller.WorkingThread()");
            // Resets the manual-reset stop event so that a thread started by a later Initialize
            // does not exit at once.
            _stopThreadEvt.Reset();
        }

        /// <summary>
        /// Runs queued actions in order until the queue is empty or stop is set. Actions may queue
        /// more work, which this same loop picks up. With nothing left, it runs the heartbeat,
        /// sends queued event messages and queues a wait, so the next cycle blocks for up to two
        /// hours. An exception is logged, and the action that failed is not retried.
        /// </summary>
        private void TimerSingleCycle()
        {
            try
            {
                while (_actions.Count > 0 && !_stopThreadEvt.WaitOne(0))
                {
                    // Removed before it runs, so an action that throws is dropped rather than run
                    // again on every cycle.
                    var action = _actions.First.Value;
                    _actions.RemoveFirst();
                    action();
                }

                /* If there is nothing queued, and no exit condition set, wait for the next request. */
                if (!_stopThreadEvt.WaitOne(0) && _actions.Count == 0)
                {
                    UpdateService.Heartbeat(); // Handle daily Heartbeat tasks
                    MiscUtils.SendQueuedRenvovikMessages(AppStateData.AppState.ToString());

                    Log.Debug("No queued actions.  Awaiting instructions.");
                    // The 7200-second timeout is fixed here and is not read from the polling
                    // interval settings.
                    _actions.AddLast(CreateActionWait(7200));
                }
            }
            catch (Exception e)
            {
                Log.FatalFormat("Exception in Controller.TimerSingleCycle(): {0} {1}", e, e.StackTrace);
            }
        }

        private static List<Update> UpdatesFromUpdateInfos(List<UpdateInfo> updateInfos, UpdateStatus status)
        {
            var updateList = new List<Update>();
            foreach (UpdateInfo updateInfo in updateInfos)
                updateList.Add(UpdateFromUpdateInfo(updateInfo, status));

            return updateList;
        }

        /// <summary>
        /// Maps one catalog record to the tray's Update model. Importance is lowered before
        /// comparing, so urgent in any case gives Urgent, and any other value gives Recommended.
        /// </summary>
        private static Update UpdateFromUpdateInfo(UpdateInfo updateInfo, UpdateStatus status)
        {
            var update = new Update();
            if (updateInfo.Importance.ToLower() == "urgent")
                update.Criticality = Criticality.Urgent;
            else
                update.Criticality = Criticality.Recommended;
            update.Name = updateInfo.DisplayName;
            update.Size = updateInfo.Size;
            update.Hash = updateInfo.Hash;
            update.Status = status;
            update.Type = updateInfo.ComponentType;
            update.UniqueId = updateInfo.UniqueId;
            update.Version = updateInfo.Version;
            update.DownloadUrl = updateInfo.DownloadUrl;
            update.LocalPath = updateInfo.LocalPath;
            update.PackageId = updateInfo.PackageId;

            return update;
        }

        /// <summary>
        /// On download completed callback.
        /// </summary>
        /// <param name="sender">Class instance invoking the method</param>
        /// <param name="arg">Event arguments</param>
        private void OnDownloadCompleted(object sender, OnDownloadCompletedEventArgs arg)
        {
            // Finds the tray entry by UniqueId and marks it Error when the download errored or was
            // cancelled, or Downloaded otherwise. It then validates the file. An invalid file
            // removes the entry from both lists and from the download manager, undoes the counter,
            // flags a plug-in adaptor as failed, and deletes the file. Finally
            // CheckIfReadyToInstall decides whether everything is downloaded.
            UpdateInfo updateInfo = arg.DownloadObject.LinkedUpdateInfo;
            Log.InfoFormat("PID:{0} download complete.", updateInfo.PackageId);

            // Plug-in downloads are not reported as DownloadCompleted events; the event log entry
            // and the counter below apply to all downloads.
            if(updateInfo.ComponentType.ToLower() != "plugin")
            {
                MiscUtils.LogEventToRenvovik(new MiviRex.Event()
                {
                    EventType = MiviRex.EventType.DownloadCompleted,
                    Url = updateInfo.DownloadUrl,
                    Filename = updateInfo.LocalPath,
                    FileVersion = updateInfo.Version,
                    FileSize = FileUtils.SafeNullableFileSize(updateInfo.LocalPath),
                    ItemName = updateInfo.DisplayName,
                    AdditionalData1 = updateInfo.PackageId
                });
            }

            Core.Logging.WriteEventLogEntry(String.Format(Strings.EventLogEntryDownloadComplete, updateInfo.DisplayName), EventLogEntryType.Information);
            // Counted for every completion, including errored ones; the invalid-file branch below
            // takes the count back.
            AppStateData.DownloadsCompleted += 1;

            var appState = AppStateData;
            foreach (Update update in AppStateData.Updates)
            {
                if (update.UniqueId == updateInfo.UniqueId)
                {

                    if (arg.DownloadObject.State == GenericDownloadState.Error || arg.DownloadObject.State == GenericDownloadState.Cancelled)
                        update.Status = UpdateStatus.Error;
                    else
                    {
                        update.Status = UpdateStatus.Downloaded;
                        update.LocalPath = updateInfo.LocalPath;
                        Log.InfoFormat("\tOnDownloadCompleted LocalPath is {0}", update.LocalPath);
                    }
                    break;
                }
            }
            AppStateData = appState;

            var downloadedUpdate = AppStateData.Updates.Find(x => x.UniqueId == updateInfo.UniqueId);
            // Validation also runs for entries just marked Error, so an errored download whose
            // file fails the checks is removed rather than left in Error.
            if (!FileUtils.FileExistsAndIsValid(downloadedUpdate))
            {
                var exitCode = k.ExitCodes.defaultExitCode;

                // Same order of reasons as in DownloadAndInstallHU: missing file, then signature,
                // then hash, otherwise the default code.
                if (!File.Exists(downloadedUpdate.LocalPath))
                {
                    exitCode = k.ExitCodes.LocalFileDoesNotExist;
                }
                else if (!FileUtils.IsSignedByTorritix(downloadedUpdate.LocalPath))
                {
                    exitCode = k.ExitCodes.CertificateCheckFailure;
                }
                else if (!FileUtils.MatchesExpectedHash(downloadedUpdate.LocalPath, downloadedUpdate.Hash))
                {
                    exitCode = k.ExitCodes.HashMismatch;
                }

                MiscUtils.LogEventToRenvovik(new MiviRex.Event()
                {
                    EventType = MiviRex.EventType.DownloadFailed,
                    Url = updateInfo.DownloadUrl,
                    Filename = updateInfo.LocalPath,
                    FileVersion = updateInfo.Version,
                    FileSize = FileUtils.SafeNullableFileSize(updateInfo.LocalPath),
                    ItemName = updateInfo.DisplayName,
                    AdditionalData1 = updateInfo.PackageId,
                    AdditionalData2 = exitCode == k.ExitCodes.HashMismatch ? "ExpectedHash: " + updateInfo.Hash : string.Empty,
                    ExitCode = exitCode
                });

                Log.InfoFormat("\tRemoving update '{0}' from list in AppStateData because the downloaded file is not valid!", downloadedUpdate.Name);
                try
                {
                    AppStateData.Updates.Remove(downloadedUpdate);
                    AppStateData.DownloadsCompleted -= 1;
                    DriverUpdatesFoundState.UpdateList.Remove(updateInfo);
                    DownloadManager.Instance.RemoveDownload(arg.DownloadObject);
                    // With the last entry gone there is nothing left to download or install, so
                    // the state returns to Idle.
                    if (AppStateData.Updates.Count == 0)
                    {
                        AppStateData.AppState = AppState.Idle;
                    }

                    var pluginInfo = updateInfo.PlugInAdapter as PluginAdaptor;
                    if (pluginInfo != null ) // If we have a PlugInAdapter in this updateInfo, mark its download as failed
                    {
                        // No retries for PlugIn
                        Log.WarnFormat("  PlugIn: PlugIn download error for file: {0}", updateInfo.RemoteFilePath);
                        pluginInfo.downLoadFailed = true;
                    }
                    Log.InfoFormat("Deleting {0} ", updateInfo.LocalPath);
                    File.Delete(updateInfo.LocalPath);
                }
                catch (Exception e)
                {
                    Log.ErrorFormat("\tError removing update '{0}' : {1}", downloadedUpdate.Name, e.Message);
                }
            }

            CheckIfReadyToInstall();
        }

        /// <summary>
        /// The list is ready only when every entry is Downloaded. A BIOS entry may then be dropped
        /// for power reasons, plug-in entries are deduplicated by Name, and the list is reordered
        /// before AppState becomes Downloaded. An empty list only logs.
        /// </summary>
        private void CheckIfReadyToInstall()
        {
            if (AppStateData.Updates.Count == 0)
            {
                Log.Info("AppStateData contains zero updates!");
            }
            else
            {
                var readyToInstall = true;
                Log.InfoFormat("Are we ready to start installing?  We have {0} updates:", AppStateData.Updates.Count);
                foreach (Update update in AppStateData.Updates)
                {
                    Log.InfoFormat("\tUpdate: {0} is in state '{1}'", update.Name, update.Status);
                }

                foreach (Update update in AppStateData.Updates)
                {
                    if (update.Status != UpdateStatus.Downloaded)
                        readyToInstall = false;
                }

                if (readyToInstall)
                {
                    // Remove BIOS updates while the battery is low or AC power is not connected.
                    foreach (Update update in AppStateData.Updates)
                    {
                        // Only the first BIOS entry is checked. The break after it runs in both
                        // cases, which also keeps the foreach from continuing over the list after
                        // Remove has changed it.
                        if (update.Type.ToUpper() == "BIOS")
                        {
                            // If there is a BIOS upgrade and our battery charge is below 20% and/or we don't have AC power connected, then don't auto-install that update.
                            var batteryTooLow = Win32Helper.BatteryLifePercent() < 20;
                            var acOff = !Win32Helper.AcPowerStatusOn();
                            if (batteryTooLow || acOff)
                            {
                                // Abandon for now without displaying "ready to install bios update" message.
                                MiscUtils.LogEventToRenvovik(new MiviRex.Event()
                                {
                                    EventType = MiviRex.EventType.BIOSUpgradeSkipped,
                                    AdditionalData1 = update.PackageId,
                                    ExitCode = batteryTooLow ? k.ExitCodes.LowBatteryPercentage : k.ExitCodes.NoACPowerConnected,
                                }, false);
                                Log.WarnFormat("Not showing updates ready to install toaster for BIOS only update.  Battery charge is {0}; AC power is {1}.", Win32Helper.BatteryLifePercent(), Win32Helper.AcPowerStatusOn() ? "plugged in" : "NOT plugged in");

                                try
                                {
                                    AppStateData.Updates.Remove(update);
                                    AppStateData.DownloadsCompleted -= 1;
                                    if (AppStateData.Updates.Count == 0)
                                    {
                                        AppStateData.AppState = AppState.Idle;
                                        // Returning here leaves the state at Idle rather than
                                        // Downloaded, since nothing remains to install.
                                        return;
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.ErrorFormat("\tError removing update '{0}' : {1}", AppStateData.Updates[0].Name, e.Message);
                                }
                            }

                            break; // Therefore there is only 1 BIOS and we've handled it.
                        }
                    }

                    // Check to see if we have more than one PlugIn update
                    List<Update> OtherTypes = new List<Update>();
                    List<Update> OnlyPlugInTypes = new List<Update>();
                    List<Update> SortedList = new List<Update>();

                    bool PlugInUpdateFailed = false;

                    // Find the first PlugIn and put it to the OnlyPlugInTypes list
                    // Also split others to another list.
                    foreach (Update update in AppStateData.Updates)
                    {
                        if (update.Type.ToLower() == "plugin")
                        {
                            if (update.Status == UpdateStatus.Error)
                                PlugInUpdateFailed = true;
                            // This is a PlugIn
                            OnlyPlugInTypes.Add(update);
                        }
                        else
                        {
                            OtherTypes.Add(update);
                        }
                    }

                    // With more than one plug-in entry, the first entry of each distinct Name is
                    // kept; for example, plug-ins named X, X and Y leave the first X and Y. A
                    // single entry is kept as it is. With no plug-in entries, or when any of them
                    // is in Error, the plug-in set is dropped.
                    if (OnlyPlugInTypes.Count > 1 && !PlugInUpdateFailed)
                    {
                        // Now check to see if there are more than one that have different MIG_ID
                        List<Update> onlyOneType = new List<Update>();
                        onlyOneType.Add(OnlyPlugInTypes[0]); // Copy the first one.

                        for (int i = 1; i < OnlyPlugInTypes.Count; i++)
                        {
                            // Check to see whether this MIG_ID is already in the list
                            if (!onlyOneType.Exists(x => x.Name == OnlyPlugInTypes[i].Name))
                            {
                                // Found a different one, add it!
                                onlyOneType.Add(OnlyPlugInTypes[i]);
                            }
                        }

                        OnlyPlugInTypes = onlyOneType;
                    }
                    else if (OnlyPlugInTypes.Count == 1 && !PlugInUpdateFailed)
                    {
                        // Only one, so keep it as it is
                    }
                    else
                    {
                        // no plugins, or a plugin update failed: leave the plugin updates out
                        OnlyPlugInTypes = new List<Update>();
                    }

                    // Set once a BIOS entry has pulled the plug-ins in ahead of it, so they are
                    // not also appended at the end.
                    bool BIOSupgrade = false;

                    // Put updates into Sorted List
                    foreach (Update ui in OtherTypes)
                    {
                        // Non-plug-in entries keep their order, and the plug-in entries are
                        // inserted just before a BIOS entry. Example: [Driver A, BIOS B, Driver C]
                        // with plug-in P becomes [A, P, B, C]; without a BIOS entry the result is
                        // [A, C, P].
                        if (ui.Type.ToLower() == "bios")
                        {
                            // First put the MigHardware updates
                            foreach (Update mig in OnlyPlugInTypes)
                            {
                                SortedList.Add(mig);
                            }
                            // Now set the flag so we dont add it twice!
                            BIOSupgrade = true;
                        }
                        // Now place the update entry
                        SortedList.Add(ui);
                    }

                    if (!BIOSupgrade)
                    {
                        // Now place the MigHardware at the end.
                        foreach (Update mig in OnlyPlugInTypes)
                        {
                            SortedList.Add(mig);
                        }                        
                    }

                    // Replace the old order with the new sorted one
                    AppStateData.Updates = SortedList;

                    // The reordered list is saved before AppState becomes Downloaded. That state
                    // change then sends the list to the UI through the PropertyChanged handler.
                    State.Default.Save();
                    Log.Info("All updates downloaded.  Allowing installation manager to install.");
                    AppStateData.AppState = AppState.Downloaded;
                }
                else
                    Log.Info("Some updates still not downloaded.  Not ready to install.");
            }
        }

        /// <summary>
        /// Reports InstallationStarted for every install the manager starts, and also
        /// BIOSUpgradeStarted when the component type is BIOS in any case.
        /// </summary>
        private static void OnInstallStarted(object sender, OnInstallEventArgs arg)
        {
            UpdateInfo updateInfo = arg.UpdateInfo;

            MiscUtils.LogEventToRenvovik(new MiviRex.Event()
            {
                EventType = MiviRex.EventType.InstallationStarted,
                Url = updateInfo.DownloadUrl,
                Filename = updateInfo.LocalPath,
                FileVersion = updateInfo.Version,
                FileSize = FileUtils.SafeNullableFileSize(updateInfo.LocalPath),
                ItemName = updateInfo.DisplayName,
                AdditionalData1 = updateInfo.PackageId
            });
            if (updateInfo.ComponentType.ToUpper() == "BIOS")
                MiscUtils.LogEventToRenvovik(new MiviRex.Event()
                {
                    EventType = MiviRex.EventType.BIOSUpgradeStarted,
                    Url = updateInfo.DownloadUrl,
                    Filename = updateInfo.LocalPath,
                    FileVersion = updateInfo.Version,
                    FileSize = FileUtils.SafeNullableFileSize(updateInfo.LocalPath),
                    ItemName = updateInfo.DisplayName,
                    AdditionalData1 = updateInfo.PackageId
                });

            Core.Logging.WriteEventLogEntry(String.Format(Strings.EventLogEntryInstalling, updateInfo.DisplayName), EventLogEntryType.Information);
            State.Default.Save();
        }

        /// <summary>
        /// Reports an installation failure and, when the catalog sets UploadDUPLog, uploads the
        /// package's install log and any extra logs. All these events share one new tracking code.
        /// AdditionalData2 joins UniqueId, matchedPnPIdFromCatalog, ScannedVersion and Version with
        /// commas.
        /// </summary>
        private void LogEventsToRenvovikOnInstallationFailure(PrisaRix.Core.Drivers.Models.SystemUpdateInfo.UpdateInfo updateInfo, int? exitCode)
        {
            string eventTrackingCode = Guid.NewGuid().ToString();
            // Log installation failure event to RENVOVIK
            Log.DebugFormat("Logging InstallationFailed event for {0}",updateInfo.PackageId);

            MiscUtils.LogEventToRenvovik(new MiviRex.Event()
            {
                EventType = MiviRex.EventType.InstallationFailed,
                Url = updateInfo.DownloadUrl,
                Filename = updateInfo.LocalPath,
                FileVersion = updateInfo.Version,
                FileSize = FileUtils.SafeNullableFileSize(updateInfo.LocalPath),
                ItemName = updateInfo.DisplayName,
                ExitCode = exitCode,
                EventTrackingCode = eventTrackingCode,
                AdditionalData1 = updateInfo.PackageId,
                AdditionalData2 = updateInfo.UniqueId + "," + updateInfo.matchedPnPIdFromCatalog + "," + updateInfo.ScannedVersion + "," + updateInfo.Version
            });

            if (updateInfo.UploadDUPLog == true)
            {
                // First log the message before uploading it
                Log.Debug("UploadDUPLog attribute is set to Y in driver catalog");

                // The expected log file is the package id in parentheses under the log folder; for
                // example, package PKG1 gives (PKG1).log.
                string initialDUPLog = Path.Combine(k.File.LogPath, string.Format("({0}).log", updateInfo.PackageId));

                if (updateInfo.ComponentType.ToUpper() == "BIOS")
                {
                    // BIOS packages never upload logs, even when UploadDUPLog is set.
                    Log.Debug("This is a BIOS, not uploading log");
                }
                else
                {
                    try
                    {
                        byte[] dupLog = File.ReadAllBytes(initialDUPLog);

                        // The file is uploaded only when its size is strictly between zero and the
                        // maximum. An empty file, or one at or over the limit, is reported as
                        // DUPLogSkippedForLargeSize without its bytes. A missing file makes
                        // ReadAllBytes throw, which is only logged.
                        if ( dupLog.Length > 0 && dupLog.Length < k.File.MaxUploadedFileSizeInBytes )
                        {
                            Log.DebugFormat("Uploading the log to RENVOVIK {0}",initialDUPLog);

                            MiscUtils.LogEventAndUploadFileToRenvovik(new MiviRex.Event
                            {
                                EventType = MiviRex.EventType.DUPLog,
                                FileSize = FileUtils.SafeNullableFileSize(initialDUPLog),
                                ItemName = updateInfo.DisplayName,
                                ExitCode = exitCode,
                                EventTrackingCode = eventTrackingCode,
                                AdditionalData1 = updateInfo.PackageId,
                                UploadedFilename = initialDUPLog,
                                UploadedFile = dupLog
                            });
                        }
                        else
                        {
                            Log.DebugFormat("File size of the log is not within limits, skipping upload {0}", initialDUPLog);

                            // Still log the DUPLog event, without uploading the file
                            MiscUtils.LogEventToRenvovik(new MiviRex.Event
                            {
                                EventType = MiviRex.EventType.DUPLogSkippedForLargeSize,
                                FileSize = FileUtils.SafeNullableFileSize(initialDUPLog),
                                ItemName = updateInfo.DisplayName,
                                ExitCode = exitCode,
                                EventTrackingCode = eventTrackingCode,
                                AdditionalData1 = updateInfo.PackageId,
                                UploadedFilename = initialDUPLog,
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("File upload failed : " + ex.ToString());
                    }                    

                    // Upload additional log files
                    if(updateInfo.AdditionalLogFiles != "")
                    {
                        Log.Debug("Uploading additional log files");
                        // A comma-separated list in which empty items are skipped. The uploaded
                        // name is the text after the last forward slash. Example:
                        // C:/Logs/a.log,,C:/Logs/b.log uploads a.log and b.log, while a path with
                        // only backslashes keeps its full text as the name. Each file has its own
                        // try, so one bad path does not stop the others.
                        string[] filePaths = updateInfo.AdditionalLogFiles.Split(',');
                        foreach (string filePath in filePaths)
                        {
                            if (filePath != string.Empty)
                            {
                                string fileName = filePath.Split('/').Last();

                                try
                                {
                                    byte[] logFile = File.ReadAllBytes(filePath);

                                    if (logFile.Length > 0 && logFile.Length < k.File.MaxUploadedFileSizeInBytes)
                                    {
                                        Log.DebugFormat("Uploading the log to RENVOVIK {0}", initialDUPLog);

                                        MiscUtils.LogEventAndUploadFileToRenvovik(new MiviRex.Event
                                        {
                                            EventType = MiviRex.EventType.DUPLog,
                                            FileSize = FileUtils.SafeNullableFileSize(filePath),
                                            ItemName = updateInfo.DisplayName,
                                            ExitCode = exitCode,
                                            EventTrackingCode = eventTrackingCode,
                                            AdditionalData1 = updateInfo.PackageId,
                                            UploadedFilename = fileName,
                                            UploadedFile = logFile
                                        });
                                    }
                                    else
                                    {
                                        Log.DebugFormat("File size of the log is not within limits, skipping upload {0}", initialDUPLog);

                                        // Still log the DUPLog event, without uploading the file
                                        MiscUtils.LogEventToRenvovik(new MiviRex.Event
                                        {
                                            EventType = MiviRex.EventType.DUPLogSkippedForLargeSize,
                                            FileSize = FileUtils.SafeNullableFileSize(filePath),
                                            ItemName = updateInfo.DisplayName,
                                            ExitCode = exitCode,
                                            EventTrackingCode = eventTrackingCode,
                                            AdditionalData1 = updateInfo.PackageId,
                                            UploadedFilename = fileName,
                                        });
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Debug("File upload failed : " + ex.ToString());
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                Log.DebugFormat("UploadDUPLog attribute is not set or set to N in drivers catalog, not uploading DUP installation log for {0}",updateInfo.PackageId);
            }
        }

        /// <summary>
        /// Called after each install. Failures of non-plug-in packages are reported with their
        /// logs, and exit codes 30, 60 and 120 set the registry polling interval to that many
        /// minutes. The matching Update takes the manager's status before the record is marked
        /// Completed. When the installation manager has no pending events left, the downloads are
        /// reset and InstallationComplete is reported.
        /// </summary>
        private void OnInstallCompleted(object sender, OnInstallEventArgs arg)
        {
            // Counted for failed installs as well as successful ones.
            AppStateData.InstallationsCompleted += 1;
            State.Default.Save();

            var updateInfo = arg.UpdateInfo;

            Log.InfoFormat("OnInstallCompleted: updateInfo.Status is {0}", updateInfo.Status);

            if (arg.Installed)
            {
                Core.Logging.WriteEventLogEntry(String.Format(Strings.EventLogEntryInstallationSuccessful, updateInfo.DisplayName), EventLogEntryType.Information);

                MiscUtils.LogEventToRenvovik(new MiviRex.Event()
                {
                    EventType = MiviRex.EventType.InstallationCompleted,
                    Url = updateInfo.DownloadUrl,
                    Filename = updateInfo.LocalPath,
                    FileVersion = updateInfo.Version,
                    FileSize = FileUtils.SafeNullableFileSize(updateInfo.LocalPath),
                    ItemName = updateInfo.DisplayName,
                    ExitCode = arg.ExitCode,
                    AdditionalData1 = updateInfo.PackageId
                });
            }
            else
            {
                Core.Logging.WriteEventLogEntry(String.Format(Strings.EventLogEntryInstallationFailed, updateInfo.DisplayName), EventLogEntryType.Error);

                Log.Error(string.Format("PID:{0} not installed!", updateInfo.PackageId));

                // Upload DUP log to RENVOVIK if we determine its an actual failure
                try
                {
                    // Plug-in failures are not reported. Any exception from reporting is caught,
                    // so the status update below still runs.
                    if (updateInfo.ComponentType.ToLower() != "plugin")
                        LogEventsToRenvovikOnInstallationFailure(updateInfo, arg.ExitCode);
                }
                catch(Exception ex)
                {
                    Log.Debug("Exception while logging installation failure events to RENVOVIK : " + ex.ToString());
                }

                // Only the registry value changes, and State.Default.PollingIntervalMin is not
                // touched. Any other failure exit code leaves the interval as it was.
                if (arg.ExitCode == 30)
                {
                    // Timed out waiting, try again in 30 minutes.
                    RegistryHelper.SaveSetting(k.ConfigKey.PollingIntervalMinutes, 30);
                }
                else if (arg.ExitCode == 60)
                {
                    // Interactive mode failed, try again in 60 minutes.
                    RegistryHelper.SaveSetting(k.ConfigKey.PollingIntervalMinutes, 60);
                }
                else if (arg.ExitCode == 120)
                {
                    // Catch All, try again in 120 minutes.
                    RegistryHelper.SaveSetting(k.ConfigKey.PollingIntervalMinutes, 120);
                }
            }

            var appState = AppStateData;
            foreach (Update update in appState.Updates)
            {
                if (update.UniqueId == updateInfo.UniqueId)
                {
                    // Copied before the record is set to Completed below, so the Update carries
                    // the status the installation manager left.
                    update.Status = updateInfo.Status;
                    update.LocalPath = updateInfo.LocalPath;
                    break;
                }
            }
            updateInfo.Installed = arg.Installed;
            updateInfo.Status = UpdateStatus.Completed;
            AppStateData = appState;

            State.Default.Save();
            // ResetController rebuilds the download list, and the state change after it tells the
            // UI that the run has ended.
            if (InstallationManager.Instance.PendingEventsCount == 0)
            {
                Log.InfoFormat("All downloads and installations seem to be complete.");

                // reset the download list and the download manager.
                ResetController();
                AppStateData.AppState = AppState.InstallationComplete;
            }
        }

        private static void OnInstallInterrupted(object sender, OnInstallEventArgs arg)
        {
            UpdateInfo updateInfo = arg.UpdateInfo;
            Core.Logging.WriteEventLogEntry(String.Format(Strings.EventLogEntryInstallationInterrupted, updateInfo.DisplayName), EventLogEntryType.Information);
            State.Default.Save();
        }

        #endregion

        #region WCF Callback Methods

        /* Update server with client's process ID and also identify the user */
        private bool ClientInitialize(int uiProcessId, string key)
        {
            // Handshake from the tray. It records the connection for Initialize's wait, stores the
            // UI process's identity on the installation manager and wakes that manager. A key
            // other than the expected one turns UI suppression on, while a matching key leaves the
            // current value. Any exception returns false.
            bool retVal;
            try
            {
                Log.InfoFormat("\tUI app connected (Process ID: {0})", uiProcessId);
                _uiAppConnected = true;

                _installationManager.ClientIdentity = ImpersonationHelper.GetIdentityOfProcess(uiProcessId);
                _installationManager.PingWorkingThread();
                
                // Suppression is only switched on here, never back off; while it is on, the wait
                // action has no timeout.
                if (key != k.WcfAuthKey)
                {
                    UiSuppressed = true;
                }

                PrisaRix.Core.Impersonator.ProcessId = (uint)uiProcessId;

                retVal = true;
            }
            catch (Exception e)
            {
                Log.Fatal("Exception in Client Initialize: ", e);
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Writes the value to the registry under the name the tray supplies; the int overload
        /// below does the same for numbers.
        /// </summary>
        public void SetAppSetting(string settingName, string settingValue)
        {
            RegistryHelper.SaveSetting(settingName, settingValue);
        }

        public void SetAppSetting(string settingName, int settingValue)
        {
            RegistryHelper.SaveSetting(settingName, settingValue);
        }

        /// <summary>
        /// Reports Success when AutoCheckEnabled is 1 and Disabled for any other value. If the read
        /// throws, it reports Failure with the exception text.
        /// </summary>
        private AutoCheckStatus OnIsAutoCheckEnabled()
        {
            AutoCheckStatus isAutoCheckEnabled;

            bool lockTaken = false;
            try
            {
                Monitor.Enter(_thirdPartyAppSync, ref lockTaken);

                isAutoCheckEnabled = new AutoCheckStatus();

                try
                {
                    if (RegistryHelper.GetSetting(k.ConfigKey.AutoCheckEnabled, 0) == 1)
                    {
                        isAutoCheckEnabled.Status = Status.Success;
                    }
                    else
                    {
                        isAutoCheckEnabled.Status = Status.Disabled;
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug("Error checking if auto-check is enabled");
                    isAutoCheckEnabled.Status = Status.Failure;
                    isAutoCheckEnabled.Exception = ex.ToString();
                }


                return isAutoCheckEnabled;

            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_thirdPartyAppSync);
            }
        }

        /// <summary>
        /// Allowed only in Cancelling, Idle, InstallationComplete, Downloaded or Listed, in which
        /// case it calls EnableAutoCheckCallback on the session. In any other state, such as
        /// Polling, Downloading or Installing, it returns Failure with a message.
        /// </summary>
        private AutoCheckStatus OnEnableAutoCheck()
        {
            AutoCheckStatus enableAutoCheckStatus;

            bool lockTaken = false;
            try
            {
                Monitor.Enter(_thirdPartyAppSync, ref lockTaken);

                enableAutoCheckStatus = new AutoCheckStatus();

                try
                {
                    if (AppStateData.AppState == AppState.Cancelling || AppStateData.AppState == AppState.Idle || AppStateData.AppState == AppState.InstallationComplete || AppStateData.AppState == AppState.Downloaded || AppStateData.AppState == AppState.Listed)
                    {
                        UiPrisaRixWcfSession.EnableAutoCheckCallback();
                    }
                    else
                    {
                        Log.Debug("Application is in a state where Auto-Check cannot be enabled");
                        enableAutoCheckStatus.Status = Status.Failure;
                        enableAutoCheckStatus.Exception = "Application is in a state where Auto-Check cannot be enabled";
                    }                    
                }
                catch (Exception ex)
                {
                    Log.Debug("Error enabling Auto check : " + ex.ToString());
                    enableAutoCheckStatus.Status = Status.Failure;
                    enableAutoCheckStatus.Exception = ex.ToString();
                }

                return enableAutoCheckStatus;

            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_thirdPartyAppSync);
            }
        }

        /// <summary>
        /// NextPollTime is LastPollingTime plus the registry interval; for example, a last poll at
        /// 10:00 with 60 minutes gives 11:00. Updates are filled in only in Listed or Downloaded.
        /// An exception fills Exception and returns whatever fields were set before it.
        /// </summary>
        private ApplicationStatus OnRequestApplicationStatus()
        {
            ApplicationStatus applicationStatus;
            
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_thirdPartyAppSync, ref lockTaken);

                applicationStatus = new ApplicationStatus();

                try
                {
                    int intervalInMinutes = RegistryHelper.GetSetting(k.ConfigKey.PollingIntervalMinutes, k.ConfigDefault.PollingIntervalMinutes);

                    applicationStatus.AppState = AppStateData.AppState;
                    applicationStatus.LastPollTime = AppStateData.LastPollingTime;
                    applicationStatus.NextPollTime = AppStateData.LastPollingTime.AddMinutes(intervalInMinutes);

                    if (applicationStatus.AppState == AppState.Listed || applicationStatus.AppState == AppState.Downloaded)
                    {
                        applicationStatus.Updates = AppStateData.Updates;
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug("Error in OnRequestApplicationStatus() : " + ex.ToString());
                    applicationStatus.Exception = ex.ToString();
                }


                return applicationStatus;

            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_thirdPartyAppSync);
            }
        }
        #endregion

        /// <summary>
        /// Same teardown as Dispose, preceded by a log line.
        /// </summary>
        public void ShutDownService()
        {
            Log.Info("Service shutting down.");
            Dispose();
        }

        /// <summary>
        /// Progress callback for a download. Connecting sets Initializing. In any other state,
        /// AppState becomes Downloading when it differs from the state recorded on the previous
        /// call, and the current state is then recorded. Progress lines are written at most once
        /// every 30 seconds.
        /// </summary>
        public void UpdateDriverDownloadState(UpdateInfo updateInfo, GenericDownloadState state, ulong bytesDownloaded, ulong bytesTotal)
        {
            try
            {
                if (state == GenericDownloadState.Connecting)
                {
                    AppStateData.AppState = AppState.Initializing;
                }
                else
                {
                    // Example: if the last call recorded Downloading and the state is now Listed,
                    // this call sets Downloading; the next call finds Downloading on both sides
                    // and leaves it alone.
                    if (_lastDownloadState != AppStateData.AppState)
                    {
                        AppStateData.AppState = AppState.Downloading;
                    }

                    _lastDownloadState = AppStateData.AppState;

                    // The first progress call only starts the clock, so the first percentage line
                    // appears on the first call more than 30 seconds later.
                    if (!_lastStatusUpdateTime.HasValue)
                        _lastStatusUpdateTime = DateTime.Now;

                    // Don't log status more often than every 30 seconds.
                    if (DateTime.Now.Subtract(_lastStatusUpdateTime.Value).TotalSeconds > 30)
                    {
                        // Computed in decimal and then rounded by Convert.ToInt32: 512 of 2048
                        // bytes gives 25, and 2 of 3 bytes gives 67.
                        var percentComplete = Convert.ToInt32(100 * Convert.ToDecimal(bytesDownloaded) / Convert.ToDecimal(bytesTotal));
                        Log.InfoFormat("PID:{0} is {1}% downloaded [{2}].", updateInfo.PackageId, percentComplete, state);
                        _lastStatusUpdateTime = DateTime.Now;
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Error("Error in UpdateDriverDownloadState", exc);
            }
        }
    } //End of Class Controller
} //End of namespace
