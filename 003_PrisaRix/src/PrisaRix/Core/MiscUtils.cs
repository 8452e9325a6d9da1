using System;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using log4net;
using Microsoft.Win32;
using MiviRex;
using PrisaRix.Catalog;

namespace PrisaRix.Core
{
    /// <summary>
    /// Telemetry entry points, the machine's OS code and line of business, and small checks on
    /// catalog and WMI values.
    /// </summary>
    public static class MiscUtils
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Returned when the OS is not in OperatingSystemsMap; no catalog OS code contains it, so
        /// nothing is offered for an unknown OS.
        /// </summary>
        private const string UnknownOsCode = "Unknown";

        /// <summary>
        /// Events are sent one at a time, whichever thread sends them (the upload's is a background
        /// one): on Mono, two HTTPS requests that are a process's first can both fail the TLS handshake.
        /// </summary>
        private static readonly object SendLock = new object();

        /// <summary>
        /// Sends the event on the caller's thread, so that one sent at stop arrives before the
        /// process ends, and one event at a time. It is dropped when the app config turned
        /// LogEventsToRenvovik off, unless downloadBypass is set (self-upgrade events). logInfo
        /// also writes the event to the service log.
        /// </summary>
        public static void LogEventToRenvovik(Event evt, bool logInfo = false, bool downloadBypass = false)
        {
            if (logInfo)
                Log.InfoFormat("Renvovik event {0}: {1}; {2}", evt.EventType, evt.AdditionalData1, evt.AdditionalData2);
            if (!downloadBypass && !LoggingToRenvovikEnabled(evt))
                return;
            CompleteEvent(evt);
            lock (SendLock)
                RenvovikLogger.LogEvent(evt);
        }

        public static void LogEventAndUploadFileToRenvovik(Event evt)
        {
            if (!LoggingToRenvovikEnabled(evt))
                return;
            CompleteEvent(evt);
            Task.Run(() => { lock (SendLock) RenvovikLogger.LogEventAndUploadFile(evt); });
        }

        public static void SendQueuedRenvovikMessages(string appState)
        {
            RenvovikLogger.SendAnyQueuedRenvovikMessages(appState);
        }

        /// <summary>
        /// The value is written from each app config; until the first one arrives it is absent,
        /// and events (such as the first-boot one-time ping) are sent.
        /// </summary>
        private static bool LoggingToRenvovikEnabled(Event evt)
        {
            if (RegistryHelper.GetSetting(k.ConfigKey.LogEventsToRenvovik, 1) == 1)
                return true;
            Log.DebugFormat("Not logging {0} event: {1} is off.", evt.EventType, k.ConfigKey.LogEventsToRenvovik);
            return false;
        }

        private static void CompleteEvent(Event evt)
        {
            if (string.IsNullOrEmpty(evt.ApiKey))
                evt.ApiKey = k.RenvovikApiKey;
            if (string.IsNullOrEmpty(evt.SecretKey))
                evt.SecretKey = k.DSK;
            if (evt.EventDateTime == default(DateTime))
                evt.EventDateTime = DateTime.UtcNow;
            if (string.IsNullOrEmpty(evt.AppVersion))
                evt.AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// The catalogs' OS code of this machine, e.g. WB64 for a 64-bit version-10 Windows.
        /// </summary>
        public static string GetTorritixOsVersion()
        {
            try
            {
                string[] version = DeviceInfo.GetOsVersion().Split('.');
                string architecture = string.Empty;
                using (var searcher = new ManagementObjectSearcher("SELECT OSArchitecture FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject queryObj in searcher.Get())
                        architecture = ((string)queryObj["OSArchitecture"]).Contains("64") ? "x64" : "x86";
                }
                var os = OperatingSystemsMap.OperatingSystems.FirstOrDefault(o =>
                    o.Architecture == architecture &&
                    version.Length > 1 && o.MajorVersion == version[0] && o.MinorVersion == version[1]);
                if (os != null)
                    return os.OSCode;
                Log.WarnFormat("OS version {0} ({1}) is not in the OS map.", DeviceInfo.GetOsVersion(), architecture);
            }
            catch (Exception e)
            {
                Log.Error("Error getting the OS version.", e);
            }
            return UnknownOsCode;
        }

        /// <summary>
        /// The OS code without its bitness, e.g. W7 or W8.
        /// </summary>
        public static string GetTorritixOsVersionWithoutArch()
        {
            string osCode = GetTorritixOsVersion();
            if (osCode.EndsWith("32") || osCode.EndsWith("64"))
                return osCode.Substring(0, osCode.Length - 2);
            return osCode;
        }

        /// <summary>
        /// The model name (Win32_ComputerSystemProduct.Name), which contains the product line the
        /// apps catalog's LOB values name.
        /// </summary>
        public static string GetTorritixLob()
        {
            return DeviceInfo.GetPlatformName();
        }

        public static bool ValidateServiceTag(string serviceTag)
        {
            return serviceTag != null && serviceTag.Length == k.ServiceTagLength
                && serviceTag.All(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'));
        }

        public static string stripLeadingZeros(string s)
        {
            return s == null ? string.Empty : s.TrimStart('0');
        }

        /// <summary>
        /// Keeps only the digits and dots of a driver version, e.g. "v1.2.3a" gives "1.2.3".
        /// </summary>
        public static string removeCharactersInRev(string rev)
        {
            return rev == null ? string.Empty : new string(rev.Where(c => (c >= '0' && c <= '9') || c == '.').ToArray());
        }

        /// <summary>
        /// True for at least two dot-separated numbers that each fit an int, the form the
        /// scanner's Version parses without falling back to 0.0.0.
        /// </summary>
        public static bool ValidateDriverVersion(string version)
        {
            int part;
            return version != null && Regex.IsMatch(version, @"^\d+(\.\d+)+$")
                && version.Split('.').All(p => int.TryParse(p, out part));
        }

        /// <summary>
        /// Drops the characters XML cannot carry, so the value survives the settings file and the
        /// WCF messages.
        /// </summary>
        public static string ValidateXMLValue(string value)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                if (XmlConvert.IsXmlChar(value[i]))
                    sb.Append(value[i]);
                else if (i + 1 < value.Length && XmlConvert.IsXmlSurrogatePair(value[i + 1], value[i]))
                    sb.Append(value[i]).Append(value[++i]);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// The package id in the first 8 bytes and the download id in the last 8, so equal pairs
        /// give equal Guids on every run.
        /// </summary>
        public static Guid MakeGuid(long packageId, long downloadId)
        {
            return new Guid(BitConverter.GetBytes(packageId).Concat(BitConverter.GetBytes(downloadId)).ToArray());
        }

        public static bool IsOSx64()
        {
            return Environment.Is64BitOperatingSystem;
        }

        public static bool SystemIsTorritix
        {
            get
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer FROM Win32_ComputerSystem"))
                    {
                        foreach (ManagementObject queryObj in searcher.Get())
                        {
                            var manufacturer = (string)queryObj["Manufacturer"];
                            if (manufacturer != null && manufacturer.IndexOf(k.ManufacturerName, StringComparison.OrdinalIgnoreCase) >= 0)
                                return true;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error getting the system manufacturer.", e);
                }
                return false;
            }
        }

        /// <summary>
        /// True when Windows servicing, Windows Update or a pending file rename waits for a
        /// restart.
        /// </summary>
        public static bool RebootIsPending()
        {
            using (var cbs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
            using (var wu = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
            using (var sm = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
            {
                var renames = sm == null ? null : sm.GetValue("PendingFileRenameOperations") as string[];
                return cbs != null || wu != null || (renames != null && renames.Length > 0);
            }
        }
    }
}
