/*
 * Holds constants and settings shared across the application: service and pipe names, keys,
 * thresholds, configuration defaults paired with registry value names, file and download
 * locations, and exit codes. Most members are compile-time constants or static readonly fields
 * fixed when the type initializes. AppNameFull, AppDisplayName, the tray install locations and
 * AppPath are properties that recompute from the same flag on every access. ProgramFilesx86 is the
 * only method; it picks a folder from environment variables at call time. The nested classes only
 * group the values; none of them holds mutable state.
 */
using System;
using System.IO;

namespace PrisaRix.Core
{
    public static class k //constants container
    {
        public const string AppGuid = "bd5d44ff-a0bc-4622-b81e-bacef87eb02e";
        public const string WinSvcName = "PrisaRix";
        public const string ThirdParyUIKey = "<THIRD_PARTY_UI_KEY>";

        /// <summary>
        /// Unlike the fields around it, this is a plain static field rather than const or readonly,
        /// so any code can reassign it at run time.
        /// </summary>
        public static string WinSvcPipeBaseUri = "net.pipe://localhost/";

        public static readonly string WinSvcPipeName =
            "WinSvcReceiverPipe_4e9dbae5-7d0b-4c6f-af63-2dfcae65839d";

        public static readonly string WinSvcEndpointName =
            "Receiver_308fb0b1-585f-404c-abb4-6bedfed90039";

        public static readonly string WcfAuthKey = "<WCF_AUTH_KEY>";

        public static readonly string RenvovikApiKey = "<RENVOVIK_API_KEY>";

        public static readonly string DSK = "<DSK>";

        public const string AppName = "Update";

        /// <summary>
        /// Evaluated on every access rather than cached, so it follows whatever
        /// CyberelUtils.IsCyberel reports at that moment.
        /// </summary>
        public static string AppNameFull => CyberelUtils.IsCyberel ? "Cyberel Update" : "PrisaRix";

        /// <summary>
        /// Evaluated on every access, like AppNameFull, and it currently yields the same two
        /// strings.
        /// </summary>
        public static string AppDisplayName => CyberelUtils.IsCyberel ? "Cyberel Update" : "PrisaRix";

        public const string ManufacturerName = "Torritix";

        public const int MinBatteryPctForBiosInstall = 20;
        public const int MinBatteryPctForDriverScan = 20;
        public const int MinBatteryPctForDriverInstall = 10;

        /// <summary>
        /// These limits share their meaning with the InstallLaterCount and DownloadLaterCount
        /// registry value names under ConfigKey, whose stored names are shorter than their field
        /// names.
        /// </summary>
        public const int UserClickedInstallLaterButtonCountLimit = 20;
        public const int UserClickedDownaloadLaterButtonCountLimit = 20;

        public const int MaxNumberMessagesInQueue = 200;

        public const string MessageQueueEncryptionKey = "<MESSAGE_QUEUE_KEY>";

        public const int ServiceTagLength = 7;

        /// <summary>
        /// IntPtr.Size is 8 only in a 64-bit process, and PROCESSOR_ARCHITEW6432 is set only for a
        /// 32-bit process running under WOW64 on 64-bit Windows. Either case means
        /// ProgramFiles(x86) exists. For example, a 32-bit process on 64-bit Windows has a size of
        /// 4 but the variable set, so it gets the x86 folder. A 32-bit process on 32-bit Windows
        /// gets ProgramFiles. The result is null if the chosen variable is absent.
        /// </summary>
        public static string ProgramFilesx86()
        {
            if (8 == IntPtr.Size ||
                (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }
            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        public static class ConfigDefault
        {
            public static readonly int RunCount = 0;
            public const string LogLevel = "Info";
            /// <summary>
            /// 60 * 24 * 10 = 14,400 minutes, used when the PollingIntervalMinutes value named in
            /// ConfigKey is not set.
            /// </summary>
            public static readonly Int32 PollingIntervalMinutes = 60 * 24 * 10; // 10 days
            public static readonly int WcfTcpPort = 8733;
        }

        public static class ConfigKey
        {
            public static readonly string SupportSoftwareRegKey = @"HKEY_LOCAL_MACHINE\Software\TORRITIX\SupportSoftware";

            /// <summary>
            /// These two paths are relative to a hive, unlike SupportSoftwareRegKey above, which
            /// includes HKEY_LOCAL_MACHINE. Wow6432Node is the registry view where 32-bit programs'
            /// uninstall entries live on 64-bit Windows.
            /// </summary>
            public static readonly string uninstall64RegKey =
                @"software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

            public static readonly string uninstall32RegKey =
                @"software\Microsoft\Windows\CurrentVersion\Uninstall";

            public static readonly string UserAgreedToEula = "UserAgreedToEula";
            public static readonly string AutoCheckEnabled = "AutoCheckEnabled";
            public static readonly string ManualCheckForUpdates = "ManualCheckForUpdates";
            public static readonly string OobeDate = "OobeDate";
            public static readonly string LoggedOneTimePing = "LoggedOneTimePing";
            public static readonly string LastPingDate = "LastPingDate";
            public static readonly string RunCount = "RunCount";
            public static readonly string AppInstallType = "InstallType";
            public static readonly string OriginallyFactoryInstalled = "OriginallyFactoryInstalled";
            public static readonly string IsCommercial = "IsCommercial";
            public static readonly string IntroBalloonShown = "IntroBalloonShown";
            public static readonly string SuppressUI = "SuppressUI";
            /// <summary>
            /// The field name and the stored value name differ. Renaming the string would stop
            /// already-written values from being found.
            /// </summary>
            public static readonly string Criticality = "Importance";
            public static readonly string PollingIntervalMinutes = "PollingIntervalMinutes";
            public static readonly string LogEventsToRenvovik = "LogEventsToRenvovik";
            public static readonly string AutoUpdateApps = "AutoUpdateApps";
            public static readonly string LastAppConfigRetrievalDate = "LastAppConfigRetrievalDate";
            public static readonly string LastBiosRevInstalled = "LastBiosRevInstalled";
            public static readonly string BiosInstallAttempts = "BiosInstallAttempts";
            public static readonly string BiosInstallAttempted = "BiosInstallAttempted";
            public static readonly string InstalledByMyTorritix = "InstalledByMyTorritix";
            public static readonly string ApparentOrphanCase = "ApparentOrphanCase";
            public static readonly string PlatformCatalogName = "PlatformCatalogName";
            public static readonly string SystemRestarted = "SystemRestarted";
            public static readonly string InstallLaterButtonClickCount = "InstallLaterCount";
            public static readonly string DownloadLaterButtonClickCount = "DownloadLaterCount";
            public static readonly string UpdatesFromLastPoll = "LastPollUpdates";

            public static readonly string Debug_UseTestServerCatalogs = "Debug_UseTestServerCatalogs";
            public static readonly string Debug_UseTestServerRenvovik = "Debug_UseTestServerRenvovik";
            public static readonly string Debug_UseTestServerAppConfig = "Debug_UseTestServerAppConfig";
            public static readonly string Debug_EnableDebugLogging = "Debug_EnableDebugLogging";
            public static readonly string Debug_ForceSelfUpdateInstallerFailure = "Debug_ForceSelfUpdateInstallerFailure";

            public static readonly string PlugInRegKey = "plugins";
            public static readonly string PlugInName = "Name";
            public static readonly string PlugInLocation = "Location";
            public static readonly string Debug_TurnOffPlugInTimeouts = "Debug_TurnOffPlugInTimeouts";

            /// <summary>
            /// Port of the net.tcp endpoint served where the runtime is Mono, which has no duplex
            /// named pipes.
            /// </summary>
            public static readonly string WcfTcpPort = "WcfTcpPort";
        }

        /// <summary>
        /// The parts of HKLM\SOFTWARE\Manufacturer\ApplicationName, where the settings live.
        /// </summary>
        public static class Registry
        {
            /// <summary>
            /// These are const aliases, so they compile to the same literals as ManufacturerName
            /// and AppName and change whenever those do.
            /// </summary>
            public const string Manufacturer = ManufacturerName;
            public const string ApplicationName = AppName;
        }

        public class InstallType
        {
            public const int Factory = 0;
            public const int Manual = 1;
        }

        public static class File
        {
            /// <summary>
            /// The trailing backslash is kept so AppDataPath, and paths combined from it, end with
            /// a separator.
            /// </summary>
            public static readonly string AppDataSubDirectory = @"Torritix\Update\";

            /// <summary>
            /// Resolves to the CommonApplicationData folder (normally ProgramData) plus
            /// Torritix\Update\. The trailing backslash lets later names be appended directly.
            /// </summary>
            public static readonly string AppDataPath =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    AppDataSubDirectory);

            /// <summary>
            /// Because AppDataPath already ends with a backslash, Path.Combine adds no extra
            /// separator, and the result also ends with one so file names can be appended directly.
            /// </summary>
            public static readonly string LogPath = Path.Combine(AppDataPath, @"Logs\");
            /// <summary>
            /// 5 * 1024 * 1024 = 5,242,880 bytes.
            /// </summary>
            public static readonly int MaxLogFileSizeInBytes = 5 * 1024 * 1024; // 5MB

            /// <summary>
            /// 1 * 1024 * 1024 = 1,048,576 bytes.
            /// </summary>
            public static readonly int MaxUploadedFileSizeInBytes = 1 * 1024 * 1024; // 1MB

            /// <summary>
            /// SpecialFolder.System returns System32. Windows redirects a 32-bit process's System32
            /// accesses to SysWOW64, which is why a separate Sysnative path exists for reaching the
            /// real System32 from a 32-bit process. The 64 variant below hardcodes drive C.
            /// </summary>
            public static readonly string RegPageUserChoicesFile32 = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System), @"OOBE\info\userchoices.xml");

            public static readonly string RegPageUserChoicesFile64 = @"C:\Windows\Sysnative\OOBE\info\userchoices.xml";

            public static readonly string TorritixEULAFile32 = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System), @"OOBE\info\Linkfile1.rtf");

            public static readonly string TorritixEULAFile64 = @"C:\Windows\Sysnative\OOBE\info\Linkfile1.rtf";

            public const string TorritixSupportUrl = "https://support.example/support/home/product-support/servicetag/";

            public static readonly string DUPsUri = "https://updater.example/Downloads/";
            public static readonly string DUPsDlUri = "https://downloads.example/";

            public static readonly string CatalogTestUri = "https://staging.example/noauth/dnd/catalog/Products.gz";
            /// <summary>
            /// The Devices and Drivers entries hold a {0} slot that must be filled with a format
            /// argument before use. The catalog and apps entries have no slot.
            /// </summary>
            public static readonly string DevicesTestUri = "https://staging.example/noauth/dnd/Devices/{0}.gz";
            public static readonly string DriversTestUri = "https://staging.example/noauth/dnd/Drivers/{0}.gz";
            public static readonly string AppsTestUri = "https://staging.example/noauth/dnd/catalog/Apps.xml";

            public static readonly string CatalogUri = "https://updater.example/Catalog/Products.gz";
            public static readonly string DevicesUri = "https://updater.example/Catalog/Devices/{0}.gz";
            public static readonly string DriversUri = "https://updater.example/Catalog/Drivers/{0}.gz";
            public static readonly string AppsUri = "https://updater.example/Catalog/Apps.xml";

            public static readonly string csup = @"C:\Windows\csup.txt";

            public static readonly string DownloadsPath = Path.Combine(AppDataPath, "Downloads");
            public static readonly string TrayAppExe = @"TorritixUpTray.exe";
            /// <summary>
            /// Both tray locations hardcode drive C and are recomputed on each access. The 64
            /// variant points into the (x86) Program Files folder.
            /// </summary>
            public static string PrisaRixTrayAppInstallLocation32 =>
                CyberelUtils.IsCyberel ? @"C:\Program Files\Cyberel Update\TorritixUpTray.exe" :
                    @"C:\Program Files\PrisaRix\TorritixUpTray.exe";

            public static string PrisaRixTrayAppInstallLocation64 =>
                CyberelUtils.IsCyberel ? @"C:\Program Files (x86)\Cyberel Update\TorritixUpTray.exe" :
                    @"C:\Program Files (x86)\PrisaRix\TorritixUpTray.exe";
            
            /// <summary>
            /// The trailing backslash lets a file name be appended directly, as with
            /// AppDataSubDirectory.
            /// </summary>
            public static string AppPath => CyberelUtils.IsCyberel ? @"Cyberel Update\" : @"PrisaRix\";
            public static readonly string WinSvcAdminExe = @"TorritixUpServiceAdmin.exe";
            public static readonly string ManualInstallBatchFileName = "install.cmd";
        }

        public static class ExitCodes
        {
            /// <summary>
            /// All exit codes are negative. The default of -100 sits apart from the -2 to -9 run,
            /// so any new code should stay distinct from every existing value.
            /// </summary>
            public static readonly int defaultExitCode = -100;
            public static readonly int LowBatteryPercentage = -2;
            public static readonly int NoACPowerConnected = -3;
            public static readonly int HashMismatch = -4;
            public static readonly int CertificateCheckFailure = -5;
            public static readonly int LocalFileDoesNotExist = -6;
            public static readonly int BiosPasswordIsSet = -7;
            public static readonly int NoDisplayIsAttached = -8;
            public static readonly int InstallAttemptCountExceeded = -9;
        }
    }
}
