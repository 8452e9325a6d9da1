using System;
using System.Diagnostics;
using System.IO;

namespace PrisaRix.Core
{
    /// <summary>
    /// Static helpers that hand out one log4net logger per component (tray app, service,
    /// shell-execute) and write to the Windows event log. Each logger is built once, on first
    /// request, with its own rolling file appender.
    /// </summary>
    public static class Logging
    {
        public static readonly string MainLogFileName;
        public static readonly string ServiceLogFileName;
        public static readonly string ShellExecuteLogFileName;

        private static string _logLevel = "Info";

        private static log4net.ILog _shellExecuteLogger;
        private static log4net.ILog _mainLogger;
        private static log4net.ILog _serviceLogger;
        private static bool _isLog4NetConfigured;
        public static string EventLogSource = "Update";
        public static string EventLogName = "Torritix";
        private static bool _eventLogInitialized;

        /// <summary>
        /// Logging class constructor.
        /// </summary>
        static Logging()
        {
            // The tray log name carries the user name, so each user gets a separate file. The
            // service and shell-execute logs are shared by every caller on the machine.
            MainLogFileName = Path.Combine(k.File.LogPath, string.Format("TrayApp ({0}).log", Environment.UserName));
            ServiceLogFileName = Path.Combine(k.File.LogPath, "Service.Log");
            ShellExecuteLogFileName = Path.Combine(k.File.LogPath, "ShellExecute.log");

            // Default log level. 'Debug' if 'Enable Debug Logging' registry setting is turned on.
            try
            {
                // A missing key leaves the level at "Info". A value that is not a DWORD makes the
                // int cast throw, and the catch below then keeps the default.
                using (var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format(@"SOFTWARE\{0}\{1}",
                                                                                    k.Registry.Manufacturer,
                                                                                    k.Registry.ApplicationName)))
                {
                    if (regKey != null && (int)regKey.GetValue(k.ConfigKey.Debug_EnableDebugLogging, 0) == 1)
                        _logLevel = "Debug";
                }
            }
            catch
            {
                // can't do anything here... continue with default log level.
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static log4net.ILog GetShellExecuteLogger()
        {
            // The "Info" passed here is never read, because the overload below ignores its level
            // argument. The logger level always comes from _logLevel.
            return GetShellExecuteLogger("Info");
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static log4net.ILog GetShellExecuteLogger(string level)
        {
            // Synchronized makes this check-and-create atomic, so two threads cannot both attach
            // an appender to the same logger. Without it, every line could be written twice.
            if (_shellExecuteLogger == null)
                CreateLogger(ref _shellExecuteLogger, "ShellExecute", ShellExecuteLogFileName);
            return _shellExecuteLogger;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static log4net.ILog GetClientLogger()
        {
            return GetClientLogger(_logLevel);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static log4net.ILog GetClientLogger(string level)
        {
            // The level parameter is not applied. The level is fixed when the logger is first
            // created, so changing _logLevel later has no effect on an existing logger.
            if (_mainLogger == null)
                CreateLogger(ref _mainLogger, "Update", MainLogFileName);
            return _mainLogger;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static log4net.ILog GetWinServiceLogger()
        {
            if (_serviceLogger == null)
                CreateLogger(ref _serviceLogger, "Service", ServiceLogFileName);
            return _serviceLogger;
        }

        /// <summary>
        /// Initializes the EventLog.  The event log 'Update' will be created if it does not
        /// already exist.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void InitEventLog()
        {
            // Once the source is registered, later calls return here and skip the slow registry
            // checks.
            if (_eventLogInitialized)
                return;

            // The lookup runs before any deletion so that we know which log the source is
            // currently bound to. After DeleteEventSource this lookup would no longer be
            // meaningful.
            string logName = EventLog.LogNameFromSourceName(EventLogSource, Environment.MachineName);
            if (EventLog.SourceExists(EventLogSource))
            {
                // There's a screwy deal here due to the way Microsoft registers Event Log sources and associated logs.
                // See http://stackoverflow.com/questions/3446241/is-it-possible-to-rename-an-event-log-log-name
                // for a description. When we do Installer/Uninstaller testing, these name registrations can sometimes
                // get out of sync and we can end up logging into the System Event Log with a application event ID
                // which is bad.  To prevent this in test environments, we check to see if the source is registered
                // to the correct log and if not, delete the source and re-create it.  In Production, the appropriate
                // log should always be registered.  We could have the installer do this fixup, but this
                // simpler to do here and make the code more robust in event that test environments become messed up.
                if (logName != EventLogName)
                {
                    // After this delete, SourceExists below returns false, so the source is
                    // re-created under EventLogName.
                    EventLog.DeleteEventSource(EventLogSource);
                }
            }

            // Creating a source needs administrative rights. In a non-elevated process this
            // throws, and _eventLogInitialized stays false.
            if (!EventLog.SourceExists(EventLogSource))
            {
                // Note: Event log sources cannot be deleted without delting the associated logs.
                // First, using Diagnostics the Event Viewer and delete the 'Update' log,
                // then go to c:\windows\system32\config and delete the "UpdateEvent.evtx" file.
                // To see a list of sources in the regsitry:
                // key = HKLM\SYSTEM\CurrentControlSet\Services\EventLog
                // subkey = *
                EventLog.CreateEventSource(EventLogSource, EventLogName);
            }
            // This is set only when every step above succeeded, so a failed attempt is retried on
            // the next write.
            _eventLogInitialized = true;
        }

        public static void WriteEventLogEntry(string message, EventLogEntryType type)
        {
            // Any failure is swallowed, including a failure to create the source, so logging can
            // never crash the caller.
            try
            {
                if (!_eventLogInitialized)
                    InitEventLog();
                EventLog.WriteEntry(EventLogSource, message, type);
            }
            catch (Exception)
            {
                // May or may not work... can't do anything for logging failures anyway.
            }
        }
        /// <summary>
        /// Wires up a named logger at the current level and attaches a rolling file appender. This
        /// must be called only once per logger, or duplicate appenders are added.
        /// </summary>
        private static void CreateLogger(ref log4net.ILog logger, string baseLoggerName, string filename)
        {
            if (!_isLog4NetConfigured)
            {
                // BasicConfigurator also attaches a console appender to the root, so messages
                // reach the console as well as the file through additivity.
                log4net.Config.BasicConfigurator.Configure();
                _isLog4NetConfigured = true;
            }
            // Example: baseLoggerName "Service" gives logger "ServiceLogger" and appender
            // "ServiceLoggerAppender".
            string loggerName = string.Format("{0}Logger", baseLoggerName);
            string appenderName = string.Format("{0}LoggerAppender", baseLoggerName);


            // Create the logger.
            logger = log4net.LogManager.GetLogger(loggerName);
            // The level must be set before the appender is added so that early messages are
            // filtered correctly.
            SetLevel(loggerName, _logLevel);

            // Add the appender.
            AddAppender(loggerName, CreateAppender(appenderName, filename));
        }
        private static void SetLevel(string loggerName, string levelName)
        {
            var log = log4net.LogManager.GetLogger(loggerName);

            // The cast assumes the default hierarchy repository. LevelMap throws or returns null
            // for a level name it does not know.
            var hierarchyLogger = (log4net.Repository.Hierarchy.Logger)log.Logger;

            hierarchyLogger.Level = hierarchyLogger.Hierarchy.LevelMap[levelName];
        }

        /// <summary>
        /// The appender rolls by size and keeps no backups. When the file reaches
        /// MaxLogFileSizeInBytes it is truncated rather than archived.
        /// </summary>
        private static log4net.Appender.IAppender CreateAppender(string name, string fileName)
        {
            var roller = new log4net.Appender.RollingFileAppender
            {
                // Set the properties for this appender.
                Name = name,
                File = fileName,
                AppendToFile = true,
                LockingModel = new log4net.Appender.FileAppender.MinimalLock(),
                MaxFileSize = k.File.MaxLogFileSizeInBytes,
                MaxSizeRollBackups = 0,
                RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Size,
            };

            // Set the text layout.
            var patternLayout = new log4net.Layout.PatternLayout
            {
                ConversionPattern = "%utcdate [%t] %-5p %m    [%method]%n",
            };
            // ActivateOptions must run on the layout and then on the appender, in that order.
            // Without it the pattern and file settings are not applied.
            patternLayout.ActivateOptions();
            roller.Layout = patternLayout;

            roller.ActivateOptions();
            return roller;
        }

        private static void AddAppender(string loggerName, log4net.Appender.IAppender appender)
        {
            log4net.ILog log = log4net.LogManager.GetLogger(loggerName);
            var hierarchyLogger = (log4net.Repository.Hierarchy.Logger)log.Logger;

            hierarchyLogger.AddAppender(appender);
        }
    }

}
