/*
 * Serves one WCF session for each connected UI client and links those sessions to the hosting
 * service. Each session adds itself to the static Clients list when it is constructed and leaves
 * it in Dispose. Initialize checks the caller against that list, and the static callback methods
 * send to every session on it. Client calls are passed on to static delegate hooks that the host
 * assigns, so a call whose hook is null does nothing or returns a fallback. Only two keys are
 * accepted, and a caller with the third-party key is turned away unless a session using the
 * service key belongs to a running tray executable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.ServiceModel;
using PrisaRix.Core;
using PrisaRix.Core.WCF;
using log4net;

namespace PrisaRix.WindowsService
{
  /// <summary>
  /// With PerSession, WCF creates one instance per client connection, so the instance fields below
  /// hold that client's state while the static members are shared by all sessions.
  /// </summary>
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
  internal sealed class UiPrisaRixWcfSession : IPrisaRixWcfSession, IDisposable
  {
    private static readonly ILog Log = Core.Logging.GetWinServiceLogger();
    /// <summary>
    /// Lock for Clients; the broadcast methods hold it for their whole loop, so callbacks to
    /// clients run one at a time.
    /// </summary>
    private static readonly object ClientsSync = new object();
    /// <summary>
    /// Live sessions. The constructor adds each one before Initialize can run, so the caller is
    /// already counted when Initialize looks at this list.
    /// </summary>
    private static readonly List<UiPrisaRixWcfSession> Clients = new List<UiPrisaRixWcfSession>();

    /// <summary>
    /// Channel back to this client; Dispose sets it to null, which makes the broadcast methods skip
    /// this session.
    /// </summary>
    private IPrisaRixWcfSessionCallbacks _callbackChannel;
    /// <summary>
    /// Set by Initialize, even for a rejected key, and read by other sessions to tell a tray
    /// session (service key) from a third party.
    /// </summary>
    private string _key;
    /// <summary>
    /// Process id the client reported; Initialize compares it with the ids of running tray
    /// executables.
    /// </summary>
    private int _processId;

    #region Delegates

    public delegate void DownloadDelegate(List<Update> updatesToDownload);

    public delegate AutoCheckStatus EnableAutoCheckDelegate();

    public delegate bool InitializeDelegate(int uiProcessId,
      string key);

    public delegate void InstallDelegate(List<Update> updatesToInstall);

    public delegate AutoCheckStatus IsAutoCheckEnabledDelegate();

    public delegate void ParameterlessDelegate();

    public delegate string PingServiceDelegate(string pingStr);

    public delegate void PollReturnDelegate();

    public delegate ApplicationStatus RequestApplicationStatusDelegate();

    public delegate void SetCriticalityFilterDelegate(CriticalityFilter criticalityLevel);

    public delegate void SetIntAppSettingDelegate(string settingName,
      int settingValue);

    public delegate void SetStringAppSettingDelegate(string settingName,
      string settingValue);

    #endregion

    #region Events

    /// <summary>
    /// Hooks the host fills in. Because they are static, one assignment serves every session, and
    /// each interface method below forwards to its hook.
    /// </summary>
    public static InitializeDelegate OnInitialize;
    public static SetStringAppSettingDelegate OnSetStringAppSetting;
    public static SetIntAppSettingDelegate OnSetIntAppSetting;
    public static ParameterlessDelegate OnRebootMachine;
    public static PollReturnDelegate OnPollForUpdates;
    public static SetCriticalityFilterDelegate OnSetCriticalityFilter;
    public static InstallDelegate OnInstall;
    public static InstallDelegate OnBiosInstall;
    public static DownloadDelegate OnDownload;
    public static PingServiceDelegate OnPingService;
    public static ParameterlessDelegate OnCancelDownloads;
    public static ParameterlessDelegate OnRequestState;
    public static ParameterlessDelegate OnPauseAllOperations;
    public static ParameterlessDelegate OnResumeAllOperations;
    public static IsAutoCheckEnabledDelegate OnIsAutoCheckEnabled;
    public static EnableAutoCheckDelegate OnEnableAutoCheck;
    public static RequestApplicationStatusDelegate OnRequestApplicationStatus;

    #endregion

    /// <summary>
    /// Must run inside the WCF call that opens the session, because it reads this client's callback
    /// channel and channel events from OperationContext.Current.
    /// </summary>
    public UiPrisaRixWcfSession()
    {
      Log.DebugFormat("UI App {0} connected", GetHashCode());
      lock (ClientsSync)
      {
        Clients.Add(this);
      }
      _callbackChannel = OperationContext.Current.GetCallbackChannel<IPrisaRixWcfSessionCallbacks>();

      // These handlers only log. A faulted or closed session stays in Clients until Dispose runs,
      // for example after a failed callback.
      OperationContext.Current.InstanceContext.Faulted += InstanceContextOnFaulted;
      OperationContext.Current.Channel.Faulted += ChannelOnFaulted;
      OperationContext.Current.Channel.Closed += Channel_Closed;
    }

    static void Channel_Closed(object sender,
      EventArgs e)
    {
      int numClients;
      lock (ClientsSync)
      {
        numClients = Clients.Count;
      }
      Log.InfoFormat("Communication channel closed.  {0} clients now connected.",
        numClients);
    }

    private void InstanceContextOnFaulted(object sender,
      EventArgs eventArgs)
    {
      int numClients;
      lock (ClientsSync)
      {
        numClients = Clients.Count;
      }
      Log.ErrorFormat("Channel Instance Faulted; {0} clients connected.  (not disposing.)", numClients);
    }

    private void ChannelOnFaulted(object sender,
      EventArgs eventArgs)
    {
      int numClients;
      lock (ClientsSync)
      {
        numClients = Clients.Count;
      }
      Log.ErrorFormat("Channel faulted; {0} clients connected. (not disposing.)", numClients);
    }

    #region IPrisaRixWcfSession Implementation

    /// <summary>
    /// Returns true only when the key is accepted, the connection check passes and OnInitialize
    /// returns true; each refusal sends ServiceShuttingDown to the caller and disposes this
    /// session.
    /// </summary>
    public bool Initialize(int processId,
      string key)
    {
      // Stored before any check so that this session's own key and pid are in the snapshot taken
      // below.
      _key = key;
      _processId = processId;
      if (key == k.WcfAuthKey || key == "<THIRD_PARTY_AUTH_KEY>")
      {
        #region checking for security of connection

        List<UiPrisaRixWcfSession> clients;
        lock (ClientsSync)
        {
          // The snapshot is taken under the lock so that the process query and checks below run
          // without holding it.
          clients = Clients.ToList();
        }
        // One entry means the caller is alone: a service-key caller goes on to OnInitialize, and a
        // third-party caller is refused.
        if (clients.Count == 1)
        {
          Log.Debug("Clients.Count == 1");
          if (key == "<THIRD_PARTY_AUTH_KEY>")
          {
            Log.Info("Third party is trying to connect but Tray App is not connected, so close connection");
            try
            {
              // If this callback throws, the error is logged and rethrown before Dispose runs, so
              // the session stays in Clients.
              _callbackChannel.ServiceShuttingDown();
              Dispose();
              return false;
            }
            catch (Exception e)
            {
              Log.ErrorFormat("Error trying to close WCF connection : {0}", e.Message);
              throw;
            }
          }
        }
        else if (clients.Count > 1)
        {
          Log.Debug("Clients.Count > 1");
          int connectedApps = 0;
          // Which tray executable to look for depends on whether the OS is 64-bit.
          string trayAppExePath = MiscUtils.IsOSx64() ? k.File.PrisaRixTrayAppInstallLocation64 : k.File.PrisaRixTrayAppInstallLocation32;
          List<uint> processIds = GetProcessIdFromExePath(trayAppExePath);
          foreach (UiPrisaRixWcfSession ui in clients)
          {
            // Counts sessions that used the service key and whose pid is a running tray process;
            // the caller counts itself if it qualifies. Example: sessions with pid 1200 (service
            // key) and 3400 (third party), with WMI listing 1200 for the tray path, give 1, so the
            // third party proceeds.
            if (ui._key == k.WcfAuthKey && processIds.Contains((uint) ui._processId))
            {
              connectedApps += 1;
            }
          }
          // With no match, only a third-party caller is refused; a service-key caller still
          // reaches OnInitialize.
          if (connectedApps == 0)
          {
            if (key == "<THIRD_PARTY_AUTH_KEY>")
            {
              Log.Info("Third party is trying to connect but Logged-in user's Tray App is not connected, so close connection");
              try
              {
                _callbackChannel.ServiceShuttingDown();
                Dispose();
                return false;
              }
              catch (Exception e)
              {
                Log.ErrorFormat("Error trying to close WCF connection : {0}", e.Message);
                throw;
              }
            }
          }
        }
        else
        {
          // Reached when the list is empty, meaning this session was removed before Initialize
          // ran.
          Log.Info("This should never happen, if no client is connected then who is trying to initialize?");
          try
          {
            _callbackChannel.ServiceShuttingDown();
            Dispose();
            return false;
          }
          catch (Exception e)
          {
            Log.ErrorFormat("Error trying to close WCF connection : {0}", e.Message);
            throw;
          }
        }
        #endregion
        
        // With no hook set, the session stays in Clients but Initialize returns false.
        if (OnInitialize != null)
        {
          return OnInitialize(processId, key);
        }
      }
      else
      {
        _callbackChannel.ServiceShuttingDown();
        Dispose();
      }
      return false;
    }
    /// <summary>
    /// Lists the ids of running processes whose ExecutablePath equals the given path, ignoring
    /// case, using a WMI query over Win32_Process. Processes with no path are skipped. On any error
    /// the ids found so far are returned, possibly none, and then the tray app counts as absent.
    /// </summary>
    private static List<uint> GetProcessIdFromExePath(string executablePath)
    {
      Log.DebugFormat("Getting process ID for '{0}'", executablePath);
      List<uint> processIds = new List<uint>();
      try
      {
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process"))
        {
          foreach (ManagementObject queryObj in searcher.Get())
          {
            if (queryObj["ExecutablePath"] == null) continue;
            if (queryObj["ExecutablePath"].ToString().ToLower() == executablePath.ToLower())
            {
              processIds.Add((uint)queryObj["ProcessId"]);
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log.ErrorFormat("Error getting process Ids for '{0}': {1}", executablePath, ex.Message);
      }
      Log.DebugFormat("Returning process IDs {0} for '{1}'", processIds, executablePath);
      return processIds;
    }
    public void SetAppSettingString(string settingName,
                                    string settingValue)
    {
      if (OnSetStringAppSetting != null)
        OnSetStringAppSetting(settingName, settingValue);
    }

    public void SetAppSettingInt(string settingName,
                                 int settingValue)
    {
      if (OnSetIntAppSetting != null)
        OnSetIntAppSetting(settingName, settingValue);
    }

    public void RebootMachine()
    {
      if (OnRebootMachine != null)
        OnRebootMachine();
    }

    public void PollForUpdates()
    {
      if (OnPollForUpdates != null)
        OnPollForUpdates();
    }

    public void SetCriticalityFilter(CriticalityFilter criticalityLevel)
    {
      if (OnSetCriticalityFilter != null)
        OnSetCriticalityFilter(criticalityLevel);
    }

    public void Install(List<Update> updatesToInstall)
    {
      if (OnInstall != null)
        OnInstall(updatesToInstall);
    }

    public void InstallBios(List<Update> updatesToInstall)
    {
      if (OnBiosInstall != null)
        OnBiosInstall(updatesToInstall);
    }

    public void Download(List<Update> updatesToDownload)
    {
      if (OnDownload != null)
        OnDownload(updatesToDownload);
    }

    /// <summary>
    /// Without a hook, the caller gets the literal reply "Unknown".
    /// </summary>
    public string PingService(string pingStr)
    {
      if (OnPingService != null)
        return OnPingService(pingStr);
      return "Unknown";
    }

    public void CancelDownloads()
    {
      if (OnCancelDownloads != null)
        OnCancelDownloads();
    }

    public void RequestState()
    {
      if (OnRequestState != null)
        OnRequestState();
    }

    /// <summary>
    /// Needs both a service-key session somewhere in Clients and a hook; otherwise it returns
    /// Status.Error with the reason in Exception.
    /// </summary>
    public AutoCheckStatus IsAutoCheckEnabled()
    {
      AutoCheckStatus autoCheckStatus = new AutoCheckStatus();
      if (IsTrayAppConnected() && OnIsAutoCheckEnabled != null)
        return OnIsAutoCheckEnabled();

      autoCheckStatus.Status = Status.Error;
      autoCheckStatus.Exception = (!IsTrayAppConnected()) ? "Tray App not connected" : "OnEnableAutoCheck delegate is empty";

      return autoCheckStatus;
    }

    /// <summary>
    /// Uses the same gate as IsAutoCheckEnabled; the hook's result replaces the local status
    /// object.
    /// </summary>
    public AutoCheckStatus EnableAutoCheck()
    {
      AutoCheckStatus autoCheckStatus = new AutoCheckStatus();
      if (IsTrayAppConnected() && OnEnableAutoCheck != null)
      {
        autoCheckStatus = OnEnableAutoCheck();
        return autoCheckStatus;
      }

      autoCheckStatus.Status = Status.Error;
      autoCheckStatus.Exception = (!IsTrayAppConnected()) ? "Tray App not connected" : "OnEnableAutoCheck delegate is empty";

      return autoCheckStatus;
    }

    /// <summary>
    /// Falls back to AppState.Unknown, with the reason in Exception, when no tray session is
    /// connected or no hook is set.
    /// </summary>
    public ApplicationStatus RequestApplicationStatus()
    {
      ApplicationStatus appStatus = new ApplicationStatus();
      if (IsTrayAppConnected() && OnRequestApplicationStatus != null)
        return OnRequestApplicationStatus();

      appStatus.AppState = AppState.Unknown;
      appStatus.Exception = (!IsTrayAppConnected()) ? "Tray App not connected" : "OnRequestApplicationStatus delegate is empty";

      return appStatus;
    }

    /// <summary>
    /// True when any session in Clients used the service key; the process-id check that Initialize
    /// makes is not repeated here.
    /// </summary>
    private bool IsTrayAppConnected()
    {
      bool isTrayAppConnected = false;
      lock (ClientsSync)
      {
        foreach (var ui in Clients)
        {
          if (ui._key == k.WcfAuthKey)
          {
            isTrayAppConnected = true;
            break;
          }
        }
      }
      return isTrayAppConnected;
    }
    #endregion

    #region client Callbacks

    /// <summary>
    /// Loops over a copy of Clients because a client whose callback throws is disposed inside the
    /// loop, which removes it from the list. The lock is re-entrant for this thread, so Dispose's
    /// own lock on ClientsSync does not block.
    /// </summary>
    public static void ServiceShuttingDown()
    {
      lock (ClientsSync)
      {
        foreach (var uiPrisaRixWcfSession in Clients.ToList())
        {
          if (uiPrisaRixWcfSession != null && uiPrisaRixWcfSession._callbackChannel != null)
          {
            try
            {
              uiPrisaRixWcfSession._callbackChannel.ServiceShuttingDown();
            }
            catch (Exception ex)
            {
              Log.ErrorFormat("Error in client callback (ServiceShuttingDown); disposing of client reference: {0}", ex.Message);
              // Assume the remote client is gone for some reason, and stop using it.
              uiPrisaRixWcfSession.Dispose();
            }
          }
        }
      }
    }

    /// <summary>
    /// Same broadcast pattern as ServiceShuttingDown, sending AboutToUpgrade to each session that
    /// has a channel.
    /// </summary>
    public static void AboutToUpgrade()
    {
      lock (ClientsSync)
      {
        foreach (var uiPrisaRixWcfSession in Clients.ToList())
        {
          if (uiPrisaRixWcfSession != null && uiPrisaRixWcfSession._callbackChannel != null)
          {
            try
            {
              uiPrisaRixWcfSession._callbackChannel.AboutToUpgrade();
            }
            catch (Exception ex)
            {
              Log.ErrorFormat("Error in client callback (AboutToUpgrade); disposing of client reference: {0}", ex.Message);
              // Assume the remote client is gone for some reason, and stop using it.
              uiPrisaRixWcfSession.Dispose();
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns the reply of the first session that has a channel, whatever its key, without asking
    /// the rest; returns false if there is none or if that first call throws.
    /// </summary>
    public static Boolean PingTrayApp()
    {
        Log.Debug("starting ping tray");
        lock (ClientsSync)
      {
        foreach (var uiPrisaRixWcfSession in Clients)
        {
          if (uiPrisaRixWcfSession != null && uiPrisaRixWcfSession._callbackChannel != null)
          {
            try
            {
                Log.Debug("calling ping tray");
                var rvalue = uiPrisaRixWcfSession._callbackChannel.PingTrayApp("PING");
                Log.DebugFormat("returning: {0}", rvalue);
              return rvalue;
            }
            catch (Exception ex)
            {
              Log.ErrorFormat("Error in client callback (PingTrayApp); disposing of client reference: {0}", ex.Message);
              // Assume the remote client is gone for some reason, and stop using it.
              uiPrisaRixWcfSession.Dispose();
              // Disposing removes the session from Clients, which this loop enumerates directly,
              // so the loop has to stop here.
              break;
            }
          }
        }
      }
        Log.Debug("returning: false");
      return false;
    }
    /// <summary>
    /// Sends the request only to sessions that used the service key; third-party sessions are
    /// skipped.
    /// </summary>
    public static void EnableAutoCheckCallback()
    {
      Log.Debug("Asking Tray App to enable Auto Check for updates");
      lock (ClientsSync)
      {
        foreach (var uiPrisaRixWcfSession in Clients.ToList())
        {
          if (uiPrisaRixWcfSession != null && uiPrisaRixWcfSession._callbackChannel != null && uiPrisaRixWcfSession._key == k.WcfAuthKey)
          {
            try
            {
              Log.Debug("calling EnableAutoCheck tray");
              uiPrisaRixWcfSession._callbackChannel.EnableAutoCheckCallback();
            }
            catch (Exception ex)
            {
              Log.ErrorFormat("Error in client callback (EnableAutoCheckCallback); disposing of client reference: {0}", ex.Message);
              // Assume the remote client is gone for some reason, and stop using it.
              uiPrisaRixWcfSession.Dispose();
            }
          }
        }
      }
    }

    /// <summary>
    /// Pushes the new state to every session that has a channel and disposes any session whose
    /// callback throws.
    /// </summary>
    public static void SetAppStateData(AppStateData stateData)
    {
      Log.InfoFormat("Setting AppStateData to '{0}' ({1} clients).", stateData, Clients.Count);

      lock (ClientsSync)
      {
        foreach (var uiPrisaRixWcfSession in Clients.ToList())
        {
          if (uiPrisaRixWcfSession != null && uiPrisaRixWcfSession._callbackChannel != null)
          {
            try
            {
              uiPrisaRixWcfSession._callbackChannel.SetAppStateData(stateData);
            }
            catch (Exception ex)
            {
              Log.ErrorFormat("Error in client callback (SetAppStateData); disposing of client reference: {0}", ex.Message);
              // Assume the remote client is gone for some reason, and stop using it.
              uiPrisaRixWcfSession.Dispose();
            }
          }
        }
      }
    }

    #endregion

    /// <summary>
    /// Nulls the channel first so the broadcasts skip this session, then removes it from Clients; a
    /// second call changes nothing more. It does not close the WCF channel itself.
    /// </summary>
    public void Dispose()
    {
      _callbackChannel = null;

      lock (ClientsSync)
      {
        if (Clients.Contains(this)) Clients.Remove(this);
      }
    }
  }
}
