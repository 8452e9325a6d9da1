using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using System.Security.AccessControl;
using log4net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Net.NetworkInformation;
using MiviRex;
using TaskScheduler;
using System.Web;


namespace PrisaRix.Core
{
   public class AppConfigUtil
   {
      private static readonly ILog Log = PrisaRix.Core.Logging.GetWinServiceLogger();

      /// <summary>
      /// Downloads the remote settings file and parses it line by line. It returns null on any
      /// missing or invalid field. Line 0 is the version, 1 the installer URL, 2 the hash, 3 the
      /// polling minutes, and 4 an optional event-logging flag.
      /// </summary>
      public static AppConfig GetAppConfig()
      {
         AppConfig thisAppConfig = new AppConfig();
         string fileContents = string.Empty;

         try
         {
            #region Get App Config Text File
            // The test server is tried only when this registry setting is 1. An empty result falls
            // through to the production URL below.
            if (RegistryHelper.GetSetting(k.ConfigKey.Debug_UseTestServerAppConfig, 0) == 1) // This config option allows the service to use a test server URL, if set.
            {
               Log.InfoFormat("Getting app config from TEST SERVER URL.");
               fileContents = NetworkUtils.GetStringFromUrl("https://staging.appconfig.example/noauth/dnd/AppConfig/prisarix_appconfig_v1.txt"); // Normally, we will not need to hit the test server.
               if (fileContents == string.Empty)
                  Log.InfoFormat("Failed to get app config from TEST SERVER URL;");
            }
            // An empty string means the download gave nothing. Any non-empty test-server content
            // skips the production fetch.
            if (fileContents == string.Empty)
            {
               Log.InfoFormat("Getting app config.");
               fileContents = NetworkUtils.GetStringFromUrl("https://service.appconfig.example/noauth/prisarix_appconfig_v1.txt");
            }
            #endregion Get App Config Text File
            if (fileContents.Length < 4)
            {
               Log.Fatal("App config does not contain at least 4 lines.");
               return null;
            }
            int PollingIntervalMin;
            // The text is split on "\n" only, so with CRLF line endings each field keeps a
            // trailing "\r". Version parsing tolerates that, but the hash check needs exactly 32
            // characters.
            string[] configLines = fileContents.Split(new string[] { "\n" }, StringSplitOptions.None);

            try { thisAppConfig.AvailableVersion = new Version(configLines[0]); }
            catch (Exception) { Log.FatalFormat("Invalid Version: '{0}'", configLines[0]); return null; }

            Uri testUri = new Uri(configLines[1]);
            Uri validateUri;
            // The config must give an absolute http URL. Any other scheme, including https, is
            // rejected here. The URL is then forced to https below.
            if (Uri.TryCreate(testUri.ToString(), UriKind.Absolute, out validateUri) && testUri.Scheme == Uri.UriSchemeHttp)
               thisAppConfig.AppUrl = validateUri.ToString();
            else
            {
               Log.FatalFormat("Invalid URL: '{0}'", configLines[1]);
               return null;
            }
            thisAppConfig.AppUrl = configLines[1];

            //Let's force AppUrl to https:
            thisAppConfig.AppUrl = thisAppConfig.AppUrl.Replace("http:", "https:");

            // A 32-character value is expected, such as a hex-encoded 128-bit digest. Only the
            // length is checked here.
            if (configLines[2].Length != 32)
            {
               Log.FatalFormat("Invalid AppHash: '{0}'", configLines[2]);
               return null;
            }
            thisAppConfig.AppHash = configLines[2];

            if (Int32.TryParse(configLines[3], out PollingIntervalMin))
               thisAppConfig.PollingIntervalMin = PollingIntervalMin;
            else
            {
               Log.FatalFormat("Invalid Polling Time: '{0}'", configLines[3]);
               return null;
            }

            // The fifth line is optional. Event logging is enabled only when that line is exactly
            // "1" after trimming.
            if (configLines.Length > 4 && (configLines[4].Trim() == "1"))
               thisAppConfig.LogEventsToRenvovik = true;
            else
               thisAppConfig.LogEventsToRenvovik = false;
         }
         catch (Exception exception)
         {
            Log.ErrorFormat("Error getting/processing App Config: {0}", exception.Message);
            return null;
         }
         // The timestamp is saved only after a config has parsed fully.
         try { RegistryHelper.SaveSetting(k.ConfigKey.LastAppConfigRetrievalDate, DateTime.Now); } catch (Exception) {} //not critical if we dont' remember this
         Log.Info("AppConfig processed.");
         return thisAppConfig;
      }

      /// <summary>
      /// Compares against the running assembly's version. Any failure, such as a null
      /// AvailableVersion, reports that no upgrade is needed.
      /// </summary>
      public static bool UpgradeIsRequired(AppConfig config)
      {
         try
         {
            Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
            Log.InfoFormat("Current version: {0}; Available Version: {1}", currentVersion, config.AvailableVersion);
            return (config.AvailableVersion > currentVersion);
         }
         catch (Exception) { return false; }
      }

      /// <summary>
      /// Downloads, verifies and schedules the installer. It returns false if folder setup, the
      /// signature check, the hash check or scheduling fails. The download itself is not wrapped
      /// in a try, so its errors propagate to the caller.
      /// </summary>
      public static bool UpgradeClient(AppConfig config)
      {
         // Create a trackingCode for logging the update. This is for server side tracking and used for sending RENVOVIK event with same tracking code.
         string EventTrackingCode = Guid.NewGuid().ToString();

         Logging.WriteEventLogEntry(String.Format(PrisaRix.Core.Localization.Strings.EventLogEntryUpdateFound, config.AvailableVersion), System.Diagnostics.EventLogEntryType.Information);
         Log.InfoFormat("Upgrading software to version {0}; Downloading Installer: {1}", config.AvailableVersion, config.AppUrl);
         /************ Download installer ************/
         try
         {
            /* Setting permission of upgrade folder  before downloading client upgrade file */
            Log.Debug("Setting system permissions on upgrade folder");
            // The folder name comes from the installer file name without its extension. For
            // example, ".../PrisaRix_2.1.msi" becomes Downloads\PrisaRix_2.1.
            string folderPath = k.File.DownloadsPath + "\\" + Path.GetFileNameWithoutExtension(config.AppUrl);
            if (!Directory.Exists(folderPath))
               Directory.CreateDirectory(folderPath);
            // NTFS permissions exist only on Windows. Elsewhere the folder, made by the service
            // under its root-owned AppData folder, is already writable by its owner only.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
               FileUtils.SetNtfsPermissionsForSystem(folderPath, FileSystemRights.FullControl, AccessControlType.Allow);
               FileUtils.SetNtfsPermissionsForUsers(folderPath, FileSystemRights.ReadAndExecute, AccessControlType.Allow);
               DirectorySecurity dSecurity = Directory.GetAccessControl(folderPath);
               // Inheritance is turned off and inherited rules are dropped. This leaves only the
               // explicit SYSTEM full-control and Users read/execute rules.
               dSecurity.SetAccessRuleProtection(true, false); // Disables inherited permissions, and removes inherited permissions
               Directory.SetAccessControl(folderPath, dSecurity);
            }
         }
         catch (Exception ex)
         {
            Log.Warn("Unable to set system permission on upgrade folder.", ex);
            return false;
         }
         // This must build the same folder as folderPath above, with the installer file name
         // appended.
         string filePathToSave = k.File.DownloadsPath + "\\" + Path.GetFileNameWithoutExtension(config.AppUrl) + "\\" + Path.GetFileName(config.AppUrl);
         // An existing file is reused without downloading again. It still goes through the
         // signature and hash checks below.
         if (File.Exists(filePathToSave))
            Log.Info("Upgrade installer already exists; not downloading.");
         else
         {
            // Cleanup runs only before a fresh download. Any error here is logged, and the
            // download continues.
            try
            {
               // First, we should delete all files from the ProgramData folder directly, and match against _install_log.txt
               if (Directory.Exists(k.File.AppDataPath)) // attempt to delete *_install_log.txt and DownloadsPrisaRix*
               {
                  string[] iLogArray = Directory.GetFiles(k.File.AppDataPath, "*_install_log.txt", SearchOption.TopDirectoryOnly);
                  foreach (var file in iLogArray) { File.Delete(file); }

                  string[] dlArray = Directory.GetDirectories(k.File.AppDataPath, "DownloadsPrisaRix*", SearchOption.TopDirectoryOnly);
                  foreach (var dir in dlArray) { Directory.Delete(dir, true); } // Remove old installers like DownloadsPrisaRix30 from ProgramData
                  
                  if (Directory.Exists(k.File.DownloadsPath)) { // Remove any stale directories from in C:\ProgramData\Torritix\PrisaRix\Downloads 
                     // Reset these arrays
                     dlArray = Directory.GetDirectories(k.File.DownloadsPath, "PrisaRix*", SearchOption.TopDirectoryOnly);
                     // This pass skips the folder made and locked down above, so the installer
                     // is saved under the permissions set there.
                     foreach (var dir in dlArray) { if (!String.Equals(Path.GetFileName(dir), Path.GetFileNameWithoutExtension(config.AppUrl), StringComparison.OrdinalIgnoreCase)) Directory.Delete(dir, true); }
                  }
               }
            }
            catch (Exception ex) { Log.Warn("Error deleting file or directory.", ex); } // Not critical

            if (!Directory.Exists(Path.GetDirectoryName(filePathToSave)))
               Directory.CreateDirectory(Path.GetDirectoryName(filePathToSave));
            // The same tracking code ties the download, completion and installation events
            // together on the server.
            MiscUtils.LogEventToRenvovik(new MiviRex.Event()
            {
               EventType = EventType.DownloadStarted,
               Url = config.AppUrl,
               Filename = filePathToSave,
               FileVersion = config.AvailableVersion.ToString(),
               EventTrackingCode = EventTrackingCode
            }, downloadBypass: true);
            using (PrisaRixWebClient wc = new PrisaRixWebClient(null))
            {
               wc.DownloadFile(config.AppUrl, filePathToSave);
            }
            Log.Info("Download complete.");
            MiscUtils.LogEventToRenvovik(new MiviRex.Event()
            {
               EventType = EventType.DownloadCompleted,
               Url = config.AppUrl,
               Filename = filePathToSave,
               FileSize = FileUtils.SafeNullableFileSize(filePathToSave),
               FileVersion = config.AvailableVersion.ToString(),
               EventTrackingCode = EventTrackingCode
            }, downloadBypass: true);
         }
         /************ Check signature and hash ************/
         if (!FileUtils.IsSignedByTorritix(filePathToSave))
         {
            Log.Fatal("Client upgrade is not torritix-signed. Deleting file.");
            try
            {
               Log.InfoFormat("Deleting {0} ", filePathToSave);
               File.Delete(filePathToSave);
            }
            catch (Exception ex)
            {
               Log.InfoFormat("Error deleting {0}: {1}", filePathToSave, ex.Message);
            }
            return false;
         }

         // The hash of the downloaded file is compared with the value from the config's third
         // line.
         string hashOfDownloadedFile = EncryptionUtils.ComputeHashString(filePathToSave);

         if (!EncryptionUtils.CompareHashValues(config.AppHash, hashOfDownloadedFile))
         {
            Log.Fatal("Invalid hash for client upgrade.  Deleting file.");
            try
            {
               Log.InfoFormat("Deleting {0} ", filePathToSave);
               File.Delete(filePathToSave);
            }
            catch (Exception ex)
            {
               Log.InfoFormat("Error deleting {0}: {1}", filePathToSave, ex.Message);
            }
            return false;
         }
         /************ Upgrade client ************/
         // Get AutoCheckEnabled Reg Key
         string autoCheckEnabled = "1";
         try
         {
            autoCheckEnabled = ((RegistryHelper.GetSetting(k.ConfigKey.AutoCheckEnabled, 1) == 1) ? "1" : "0");
         }
         catch (Exception ex) { Log.Debug("Exception while reading AutoCheckEnabled reg setting : " + ex.ToString()); }


         // This runs msiexec quietly with no UI, as a per-machine install, with no reboot, and
         // writes a verbose log under AppData\Logs.
         string installerCmdArgs = "/log \"" + Path.Combine(k.File.AppDataPath, String.Format("Logs\\{0}_install_log.txt", Path.GetFileName(config.AppUrl))) + 
            "\" ALLUSERS=1 /qn /norestart /i \"" + filePathToSave + "\" AUTOCHECK_ENABLED="+autoCheckEnabled;

         if (RegistryHelper.GetSetting(k.ConfigKey.Debug_ForceSelfUpdateInstallerFailure, 0) == 1) // This config option forces self-update to fail, so users can clean up their servers. 
         {
            Log.Warn("Forcing self-update installer failure!");
            // This is the same command with WIXFAILWHENDEFERRED=1 added, so the install fails
            // during its deferred phase.
            installerCmdArgs = "/log \"" + Path.Combine(k.File.AppDataPath, String.Format("Logs\\{0}_install_log.txt", Path.GetFileName(config.AppUrl))) 
               + "\" WIXFAILWHENDEFERRED=1 ALLUSERS=1 /qn /norestart /i \"" + filePathToSave + "\" AUTOCHECK_ENABLED=" + autoCheckEnabled;
         }

         MiscUtils.LogEventToRenvovik(new MiviRex.Event()
         {
            EventType = EventType.InstallationStarted,
            Url = config.AppUrl,
            Filename = filePathToSave,
            FileSize = FileUtils.SafeNullableFileSize(filePathToSave),
            FileVersion = config.AvailableVersion.ToString(),
            EventTrackingCode = EventTrackingCode,
            AdditionalData2 = "msiexec.exe" + " " + installerCmdArgs
         }, downloadBypass: true);
         // Start Installation
         Log.InfoFormat("Starting upgrade: {0} {1}", "msiexec.exe", installerCmdArgs);
         Log.DebugFormat("Calling createUpgradeServiceTask: {0}", "msiexec.exe");
         if (!CreateUpgradeServiceTask("msiexec.exe", installerCmdArgs)) { Log.DebugFormat("createUpgradeServiceTask failed for: {0}", "msiexec.exe"); return false; }
         Log.DebugFormat("createUpgradeServiceTask call successful for: {0}", "msiexec.exe");

         return true;
      }

      /// <summary>
      /// Registers a one-shot task named "PrisaRix" that runs the given command as SYSTEM, then
      /// starts it right away.
      /// </summary>
      private static bool CreateUpgradeServiceTask(string procExe, string procArgValues)
      {
         try // Create scheduled task for upgrade
         {
            TaskSchedulerClass ts = new TaskSchedulerClass();
            Log.DebugFormat("Connecting to task scheduler: {0}", procExe);
            // Passing all nulls connects to the local Task Scheduler as the current account.
            ts.Connect(null, null, null, null);
            
            ITaskFolder folder = ts.GetFolder("\\");
            IRegisteredTaskCollection tasks = folder.GetTasks(Convert.ToInt32(_TASK_ENUM_FLAGS.TASK_ENUM_HIDDEN));
            foreach (IRegisteredTask regTaskLoop in tasks)
            {
               // Only the first task with this name is deleted. TASK_CREATE_OR_UPDATE below would
               // also replace it.
               if (regTaskLoop.Name == "PrisaRix") // Clear out the old task, if there is one.
               {
                  Log.DebugFormat("Deleting scheduled task: {0}", regTaskLoop.Name);
                  folder.DeleteTask(regTaskLoop.Name, 0);
                  break;
               }
            }

            TaskScheduler.ITaskDefinition taskDef = ts.NewTask(0);
            taskDef.RegistrationInfo.Author = "Torritix Inc.";
            // Because the URI is "PrisaRix" and the path passed at registration is null, the task is
            // registered under that name.
            taskDef.RegistrationInfo.URI = "PrisaRix";
            taskDef.RegistrationInfo.Description = "PrisaRix Upgrade";
            taskDef.RegistrationInfo.Date = String.Format("{0:s}", DateTime.Now);
            
            taskDef.Principal.DisplayName = "PrisaRix";
            taskDef.Principal.Id = "System"; // Log in as the "System" user
            // S-1-5-18 is the well-known SID of the LocalSystem account.
            taskDef.Principal.GroupId = "S-1-5-18";
            taskDef.Principal.RunLevel = _TASK_RUNLEVEL.TASK_RUNLEVEL_HIGHEST;
            taskDef.Principal.LogonType = _TASK_LOGON_TYPE.TASK_LOGON_SERVICE_ACCOUNT;

            taskDef.Settings.DisallowStartIfOnBatteries = false;
            taskDef.Settings.StopIfGoingOnBatteries = false;
            // The task is removed one minute after it expires. The trigger's EndBoundary sets when
            // it expires.
            taskDef.Settings.DeleteExpiredTaskAfter = "PT1M"; // Delete after 1 minute.
            Log.DebugFormat("Created scheduled task: {0}", taskDef.Principal.DisplayName);


            ITaskAction bgAction = taskDef.Actions.Create(_TASK_ACTION_TYPE.TASK_ACTION_EXEC);
            IExecAction objExecAct = (IExecAction)bgAction;
            objExecAct.Id = "DUSelfUpgradeTask";
            objExecAct.Path = procExe;
            objExecAct.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
            objExecAct.Arguments = procArgValues;
            Log.DebugFormat("Set up scheduled task exe call: {0}", objExecAct.Path);

            //Create a time trigger for the task
            ITrigger objTrigger = taskDef.Triggers.Create(_TASK_TRIGGER_TYPE2.TASK_TRIGGER_TIME);
            ITimeTrigger objTimeTrigger = (ITimeTrigger)objTrigger;
            // The start boundary has no time-zone suffix, so Task Scheduler reads it as local
            // time.
            objTimeTrigger.StartBoundary = String.Format("{0:s}", DateTime.Now.AddMinutes(2)); // Summon the task after 2 minutes. (Less is more risky.)
            // This gives a five-minute window after the two-minute delay in which the trigger can
            // fire.
            objTimeTrigger.EndBoundary = String.Format("{0:s}", DateTime.Now.AddMinutes(7));
            objTimeTrigger.ExecutionTimeLimit = "PT5M"; // Stop the task if it goes for more than 5 minutes
            objTimeTrigger.Enabled = true;
            objTimeTrigger.Id = "DUSelfUpgrade trigger";
            Log.DebugFormat("Set up scheduled task time: {0}", objTimeTrigger.Id);

            IRegisteredTask regTask = folder.RegisterTaskDefinition(null, taskDef, Convert.ToInt32(_TASK_CREATION.TASK_CREATE_OR_UPDATE), null, null,_TASK_LOGON_TYPE.TASK_LOGON_SERVICE_ACCOUNT, "");
            Log.DebugFormat("Running scheduled task: {0}", regTask.Name);
            // The task also runs on demand here, in addition to the time trigger.
            regTask.Run(null);
         }
         catch (Exception ex)
         {
            Log.Error("Exception scheduling Windows service restart task.", ex);
            return false;
         }
         return true;
      }
   }

   /// <summary>
   /// A data contract, so the parsed config can be serialized with DataContract serializers.
   /// </summary>
   [DataContract]
   public class AppConfig
   {
      /// <summary>
      /// A simple class to hold the URL, Version, and Hash of an Installation MSI
      /// </summary>
      private Version _availableVersion;
      [DataMember]
      public Version AvailableVersion
      {
         get { return _availableVersion; }
         set { _availableVersion = value; }
      }

      private string _appUrl;
      [DataMember]
      public string AppUrl
      {
         get { return _appUrl; }
         set { _appUrl = value; }
      }

      private string _appHash;
      [DataMember]
      public string AppHash
      {
         get { return _appHash; }
         set { _appHash = value; }
      }

      private int _pollingIntervalMin;
      [DataMember]
      public int PollingIntervalMin
      {
         get { return _pollingIntervalMin; }
         set { _pollingIntervalMin = value; }
      }

      private bool _logEventsToRenvovik;
      [DataMember]
      public bool LogEventsToRenvovik
      {
         get { return _logEventsToRenvovik; }
         set { _logEventsToRenvovik = value; }
      }
   }
}
