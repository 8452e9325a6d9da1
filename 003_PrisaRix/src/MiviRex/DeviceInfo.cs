/*
 * Builds a semicolon-separated key=value header that describes the local machine. It collects each
 * value from WMI, the registry, files, a kernel32 call and helper classes. Most getters cache
 * their result in a static string and treat an empty string as not yet computed, so a value that
 * could not be read is looked up again on the next call. GetDeviceInfoHeader calls the getters in
 * a fixed order to assemble the full header, or returns only the service tag when details are not
 * wanted. Each header value comes from a getter that catches and logs its own exceptions, so a
 * failing source generally leaves its value empty rather than stopping the header.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Management;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using log4net;
using Microsoft.Win32;
using System.Xml;
using System.Web;
using PrisaRix.Core;
using System.ServiceModel;
using System.Runtime.InteropServices;

namespace MiviRex
{
    public static class DeviceInfo
    {
        /// <summary>
        /// Win32 call that returns the user's geographical location identifier for the geo class
        /// passed in; only GetGeoId uses it.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetUserGeoID(int geoId);

        /// <summary>
        /// Most of these fields start as an empty string, which their getters read as "not yet
        /// computed". A query that fails or finds nothing leaves the field empty, so the next call
        /// queries again.
        /// </summary>
        private static string _deviceInfoHeader = String.Empty;
        /// <summary>
        /// Built once on the first call without details and reused afterwards, while
        /// _deviceInfoHeader is overwritten on every detailed call.
        /// </summary>
        private static string _deviceInfoHeaderNoDetails = String.Empty;
        /// <summary>
        /// Rewritten on every GetServiceTag call rather than cached.
        /// </summary>
        private static string _serviceTag = String.Empty;
        private static string _platformName = String.Empty;
        private static string _platformId = String.Empty;
        private static string _eulaAcceptedString = String.Empty;
        private static string _languageCultureName = String.Empty;
        /// <summary>
        /// Uses null, not an empty string, as its not-yet-read marker; once set, it is kept even
        /// when its fields are null.
        /// </summary>
        private static Browser _browser = null;
        private static string _osTypeId = String.Empty;
        private static string _osVersion = String.Empty;
        private static string _osOtherId = String.Empty;
        private static string _gigsFree = String.Empty;
        private static string _totalSystemMemory = String.Empty;
        private static string _biosVersion = String.Empty;
        private static string _cpuName = String.Empty;
        private static string _geoId = String.Empty;
        private static string _dotNetVersions = String.Empty;
        private static string _oobeCompleteDate = String.Empty;
        /// <summary>
        /// Stays empty for a non-test device, so that check reruns on every call.
        /// </summary>
        private static string _isTestDevice = String.Empty;
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Short key names written before each '=' in the header; changing one changes the text of
        /// every header produced.
        /// </summary>
        private static class InfoHeaderKeys
        {
            public static readonly string ServiceTag = "st";
            public static readonly string PlatformName = "pn";
            public static readonly string PlatformId = "pid";
            public static readonly string EulaAccepted = "eula";
            public static readonly string LanguageCultureName = "lc";
            public static readonly string BrowserName = "bn";
            public static readonly string BrowserVersion = "bv";
            public static readonly string OsTypeId = "ostype";
            public static readonly string OsVersion = "osver";
            public static readonly string OsOtherId = "osother";
            public static readonly string GigsFreeSpace = "gbf";
            public static readonly string Memory = "m";
            public static readonly string BiosRevision = "br";
            public static readonly string OobeCompleteDate = "ocd";
            public static readonly string CpuName = "cpu";
            public static readonly string GeoId = "geoid";
            public static readonly string DotNetVersion = "dnv";
            public static readonly string IsTestDevice = "td";
            public static readonly string Csup = "csup";
        }

        /// <summary>
        /// Holds the product name and version read from the default browser's executable; both stay
        /// null when that lookup fails.
        /// </summary>
        public class Browser
        {
            public string Name;
            public string Version;

            public Browser()
            {

            }
        }

        /// <summary>
        /// Mirrors the Win32 SYSTEMTIME layout: eight 16-bit fields, 16 bytes, in this order.
        /// GetOobeCompleteDate copies raw registry bytes straight onto it, so reordering or
        /// resizing a field shifts every value read.
        /// </summary>
        private struct SYSTEMTIME
        {
            [MarshalAs(UnmanagedType.U2)]
            public short Year;
            [MarshalAs(UnmanagedType.U2)]
            public short Month;
            [MarshalAs(UnmanagedType.U2)]
            public short DayOfWeek;
            [MarshalAs(UnmanagedType.U2)]
            public short Day;
            [MarshalAs(UnmanagedType.U2)]
            public short Hour;
            [MarshalAs(UnmanagedType.U2)]
            public short Minute;
            [MarshalAs(UnmanagedType.U2)]
            public short Second;
            [MarshalAs(UnmanagedType.U2)]
            public short Milliseconds;
        }

        /// <summary>
        /// With includeDetails, builds the full header anew on each call, e.g.
        /// "st=X;pn=Y;...;csup=Z". Without it, returns only "st=..." built on the first call and
        /// reused afterwards, ignoring the serviceTag argument.
        /// </summary>
        public static string GetDeviceInfoHeader(bool includeDetails, string serviceTag)
        {

            if (includeDetails == true)
            {
                StringBuilder sb = new StringBuilder();
                // An empty serviceTag runs the full service tag lookup. Any other value, null
                // included, is written as given, and AppendFormat writes null as nothing.
                if (serviceTag == "")
                    sb.AppendFormat("{0}={1};", InfoHeaderKeys.ServiceTag, DeviceInfo.GetServiceTag());
                else
                    sb.AppendFormat("{0}={1};", InfoHeaderKeys.ServiceTag, serviceTag);
                sb.AppendFormat("{0}={1};", InfoHeaderKeys.PlatformName, DeviceInfo.GetPlatformName());
                sb.AppendFormat("{0}={1};", InfoHeaderKeys.PlatformId, DeviceInfo.GetPlatformId());
                sb.AppendFormat("{0}={1};", InfoHeaderKeys.EulaAccepted, DeviceInfo.UserHasAgreedToEula());
                sb.AppendFormat("{0}={1};", InfoHeaderKeys.LanguageCultureName, DeviceInfo.GetLanguageCultureName());
                // GetDefaultBrowser caches its result, so the second call for the version does not
                // repeat the file lookup.
                sb.AppendFormat("{0}={1};", InfoHeaderKeys.BrowserName, DeviceInfo.GetDefaultBrowser().Name);
                sb.AppendFormat("{0}={1};", InfoHeaderKeys.BrowserVersion, DeviceInfo.GetDefaultBrowser().Version);
                sb.AppendFormat("{0}={1};", InfoHeaderKeys.OsTypeId, DeviceInfo.GetOsTypeId());
                sb.AppendFormat("{0}={1};", InfoHeaderKeys.OsVersion, DeviceInfo.GetOsVersion());
                sb.AppendFormat("{0}={1};", InfoHeaderKeys.OsOtherId, DeviceInfo.OsSku());
                sb.AppendFormat("{0}={1};", InfoHeaderKeys.GigsFreeSpace, DeviceInfo.GetHardDriveGigsFree());
                sb.AppendFormat("{0}={1};", InfoHeaderKeys.Memory, DeviceInfo.GetTotalSystemMemory());
                sb.AppendFormat("{0}={1};", InfoHeaderKeys.BiosRevision, DeviceInfo.GetBiosVersion());
                sb.AppendFormat("{0}={1};", InfoHeaderKeys.OobeCompleteDate, DeviceInfo.GetOobeCompleteDate());
                sb.AppendFormat("{0}={1};", InfoHeaderKeys.CpuName, DeviceInfo.GetCpuName());
                sb.AppendFormat("{0}={1};", InfoHeaderKeys.GeoId, DeviceInfo.GetGeoId());
                sb.AppendFormat("{0}={1};", InfoHeaderKeys.DotNetVersion, DeviceInfo.GetDotNetVersions());
                sb.AppendFormat("{0}={1};", InfoHeaderKeys.IsTestDevice, DeviceInfo.GetIsTestDevice());
                // The last pair has no trailing ';', unlike every pair before it.
                sb.AppendFormat("{0}={1}", InfoHeaderKeys.Csup, DeviceInfo.GetCsup());
                _deviceInfoHeader = sb.ToString();
                Log.DebugFormat("Device Info Header: {0}", _deviceInfoHeader);
                return _deviceInfoHeader;
            }
            else
            {
                // Cached after the first call, so a later change to the service tag does not reach
                // this header.
                if (_deviceInfoHeaderNoDetails == string.Empty)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("{0}={1}", InfoHeaderKeys.ServiceTag, DeviceInfo.GetServiceTag());
                    _deviceInfoHeaderNoDetails = sb.ToString();
                    Log.DebugFormat("Device Info Header: {0}", _deviceInfoHeaderNoDetails);
                }
                return _deviceInfoHeaderNoDetails;
            }

        }

        /// <summary>
        /// Reads Name from Win32_ComputerSystemProduct; if several instances come back, the last
        /// one wins. A null Name stores an empty string, so the query runs again next time.
        /// </summary>
        public static string GetPlatformName()
        {
            try
            {
                if (_platformName == String.Empty)
                {
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_ComputerSystemProduct");

                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        {
                            _platformName = queryObj["Name"] != null ? queryObj["Name"].ToString().Trim() : String.Empty;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Error getting platform name.", e);
            }
            return _platformName;
        }

        /// <summary>
        /// Walks the raw SMBIOS table from WMI for the first structure whose type byte is 208. It
        /// returns the 16-bit little-endian word at offset 8 of that structure as four upper-case
        /// hex digits.
        /// </summary>
        public static string GetPlatformId()
        {
            try
            {
                if (_platformId == String.Empty)
                {
                    // The MSSMBios_RawSMBiosTables class in WMI gives the raw SMBIOS data in byte form.

                    byte[] smData = { 0, 0 };
                    // If WMI returns no instance, smSize stays 0 and the loop never runs, leaving
                    // the ID empty so the lookup repeats next call.
                    UInt32 smSize = 0;
                    short tVersion = 0;
                    ManagementClass mclass = new ManagementClass(@"\root\wmi:MSSMBios_RawSMBiosTables");

                    ManagementObject mObject;
                    EnumerationOptions eOptions = new EnumerationOptions();
                    eOptions.EnumerateDeep = true;

                    ManagementObjectCollection moCollection = mclass.GetInstances(eOptions);

                    // The data we need is only stored in one object/entry.
                    foreach (ManagementObject o in moCollection)
                    {
                        // The last instance's table and size are kept; Size bounds the walk below.
                        smData = (byte[])o.Properties["SMBiosData"].Value;
                        smSize = (UInt32)o.Properties["Size"].Value;
                    }

                    // Each SMBIOS structure starts with a type byte and a length byte. For other
                    // types the code jumps past the formatted area by that length, then scans to
                    // the double zero that ends the string set. The loop's i += 2 then steps past
                    // those two zeros onto the next structure's type byte.
                    for (int i = 0; i < smSize; i += 2)
                    {
                        if (smData[i] == 208)
                        {
                            // Example: 0x34 at offset 8 and 0x12 at offset 9 give 0x12 * 256 +
                            // 0x34 = 0x1234, written as "1234".
                            int hbyte = smData[i + 9];
                            int lbyte = smData[i + 8];
                            tVersion = (short)(hbyte * 256 + lbyte);
                            _platformId = tVersion.ToString("X4");
                            break;
                        }
                        else
                        {
                            i += smData[i + 1];
                            while ((smData[i] != 0x00) || (smData[i + 1] != 0x00))
                            {
                                i++;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Error getting platform ID.", e);
            }
            return _platformId;
        }

        /// <summary>
        /// Gets the system's service tag using WMI.
        /// </summary>
        /// <returns></returns>
        public static string GetServiceTag()
        {
            // Tries each source in turn and moves on only while MiscUtils.ValidateServiceTag
            // rejects the current value. The order is: the ServiceTagWrapper DLL, then WMI
            // Win32_ComputerSystemProduct, Win32_BIOS, Win32_SystemEnclosure and Win32_Baseboard.
            // Each source sits in its own try, so a throwing one does not skip the rest, and every
            // call repeats the lookup and the ST.bin update below.
            try
            {
                try
                {
                    _serviceTag = ServiceTagWrapper.GetServiceTag();
                    // Null from the wrapper becomes empty, so the validation and file comparisons
                    // below see a string.
                    if (_serviceTag == null) _serviceTag = String.Empty;
                }
                catch (Exception e)
                {
                    Log.Error("Error getting service tag from DLL.", e);
                }

                try
                {
                    if (!MiscUtils.ValidateServiceTag(_serviceTag))
                    {
                        ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct");
                        // The first instance with a non-empty value ends the loop; blank values
                        // only overwrite the field and the loop continues.
                        foreach (ManagementObject queryObj in searcher.Get())
                        {
                            _serviceTag = ((string)queryObj["IdentifyingNumber"]).Trim();
                            queryObj.Dispose();
                            if (_serviceTag != String.Empty)
                            {
                                break;
                            }
                        }
                        searcher.Dispose();
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error getting service tag from Win32_ComputerSystemProduct.", e);
                }

                try
                {
                    if (!MiscUtils.ValidateServiceTag(_serviceTag))
                    {
                        ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
                        foreach (ManagementObject queryObj in searcher.Get())
                        {
                            _serviceTag = ((string)queryObj["SerialNumber"]).Trim();
                            queryObj.Dispose();
                            if (_serviceTag != String.Empty)
                            {
                                break;
                            }
                        }
                        searcher.Dispose();
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error getting service tag from Win32_BIOS.", e);
                }

                try
                {
                    if (!MiscUtils.ValidateServiceTag(_serviceTag))
                    {
                        ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_SystemEnclosure");
                        foreach (ManagementObject queryObj in searcher.Get())
                        {
                            _serviceTag = ((string)queryObj["SerialNumber"]).Trim();
                            queryObj.Dispose();
                            if (_serviceTag != String.Empty)
                            {
                                break;
                            }
                        }
                        searcher.Dispose();
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error getting service tag from Win32_SystemEnclosure.", e);
                }

                try
                {
                    if (!MiscUtils.ValidateServiceTag(_serviceTag))
                    {
                        ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_Baseboard");
                        foreach (ManagementObject queryObj in searcher.Get())
                        {
                            _serviceTag = ((string)queryObj["SerialNumber"]).Trim();
                            queryObj.Dispose();
                            if (_serviceTag != String.Empty)
                            {
                                // Old G series desktops store multiple values here, we want the 2nd one
                                var list = _serviceTag.Split(new char[] { '/', '.', ',' });
                                // Example: "X1/Y2.Z3" splits into X1, Y2 and Z3 and keeps "Y2".
                                _serviceTag = list[1];
                                break;
                            }
                        }
                        searcher.Dispose();
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error getting service tag from Win32_Baseboard.", e);
                }

                // Logged here, then the else branch below falls back to the saved copy.
                if (!MiscUtils.ValidateServiceTag(_serviceTag))
                {
                    Log.Error("Invalid service tag found: " + _serviceTag);
                }

                // A valid tag is persisted. ST.bin is written when it is empty; when it holds a
                // different tag, the new one goes to ST.bin and the previous one to OldST.bin.
                if (MiscUtils.ValidateServiceTag(_serviceTag))
                {
                    String oldServiceTag = "";
                    if ((oldServiceTag = FileUtils.ReadFromLocalFile("ST.bin")) == "")
                        FileUtils.WriteToLocalFile(_serviceTag, "ST.bin");
                    else
                    {
                        if (oldServiceTag.Trim() != _serviceTag.Trim())
                        {
                            FileUtils.WriteToLocalFile(_serviceTag, "ST.bin");
                            FileUtils.WriteToLocalFile(oldServiceTag.Trim(), "OldST.bin");
                        }
                    }
                }
                else
                {
                    // With no valid tag from any source, the last value saved in ST.bin is used.
                    // If that is invalid too, the EmptyST.bin marker file is written and the
                    // invalid value is still returned.
                    _serviceTag = FileUtils.ReadFromLocalFile("ST.bin").Trim();
                    if (!MiscUtils.ValidateServiceTag(_serviceTag))
                        FileUtils.WriteToLocalFile("AAAAAAA", "EmptyST.bin");
                }
            }
            catch (Exception e)
            {
                Log.Error("Error getting service tag.", e);
            }
            return _serviceTag;
        }

        /// <summary>
        /// 0=False, 1=True
        /// </summary>
        /// <returns></returns>
        public static string UserHasAgreedToEula()
        {
            try
            {
                if (_eulaAcceptedString == String.Empty)
                {
                    // Either check being true gives "1", and || skips the Win8 check when the Win7
                    // one is true. Once "0" or "1" is stored, it is never rechecked.
                    _eulaAcceptedString = UserHasAgreedToPrisaRixsWin7() || UserHasAgreedToPrisaRixsWin8() ? "1" : "0";
                }
            }
            catch (Exception e)
            {
                Log.Error("Error getting EULA value.", e);
            }
            return _eulaAcceptedString;
        }

        public static bool UserHasAgreedToPrisaRixsWin7()
        {
            try
            {
                // True only when the value is a string equal to "true" in any letter case. A
                // missing value gives false; a non-string value throws on the cast and is logged,
                // also giving false.
                object regValue = RegistryHelper.GetValue(@"HKEY_LOCAL_MACHINE\Software\TORRITIX\SupportSoftware", "Updates");
                if (regValue != null)
                {
                    var val = (string)regValue;
                    if (val.ToLower() == "true")
                        return true;
                }
            }
            catch (Exception e)
            {
                Log.Error("Error getting Win7 Updates EULA value.", e);
            }

            return false;
        }

        public static bool UserHasAgreedToPrisaRixsWin8()
        {
            string userChoicesFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                                                        "OOBE\\info\\userchoices.xml");
            string wow6432XmlFile = @"C:\Windows\Sysnative\OOBE\info\userchoices.xml";

            try
            {
                string filePath = userChoicesFilePath;

                // 64 bit machine? Get the right file
                try
                {
                    RegistryKey key = null;

                    // When a Wow6432Node key exists, the machine is taken as 64-bit and the
                    // Sysnative path is used, so a 32-bit process reads the real System32 copy
                    // instead of the redirected one.
                    if ((key = Registry.LocalMachine.OpenSubKey("software\\Wow6432Node")) != null)
                    {
                        filePath = wow6432XmlFile;
                        key.Close();
                    }
                }
                catch
                {
                }

                if (File.Exists(filePath))
                {
                    var doc = new XmlDocument();
                    doc.Load(filePath);
                    // Only the text of oobe/oemdata/checkbox1/value decides the answer; a missing
                    // node or empty text falls through to false.
                    XmlNode node = doc.SelectSingleNode("oobe/oemdata/checkbox1/value");
                    if (node != null && !String.IsNullOrEmpty(node.InnerText))
                        return node.InnerText.ToLower() == "true";
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Error("Error getting Win8 Updates EULA value.", e);
            }

            return false;
        }

        /// <summary>
        /// Reads the product name and version from the file resources of the executable found by
        /// GetDefaultBrowserPath. If that fails, an empty Browser is still cached, so the lookup is
        /// not retried.
        /// </summary>
        public static Browser GetDefaultBrowser()
        {
            try
            {
                if (_browser == null)
                {
                    var browserInfo = new Browser();

                    try
                    {
                        FileVersionInfo verInfo = FileVersionInfo.GetVersionInfo(GetDefaultBrowserPath());
                        browserInfo.Version = verInfo.ProductVersion;
                        browserInfo.Name = verInfo.ProductName;
                    }
                    catch (Exception e)
                    {
                        Log.Debug("Error getting default browser.", e);
                    }

                    _browser = browserInfo;
                }
            }
            catch (Exception e)
            {
                Log.Error("Error getting browser info.", e);
            }
            return _browser;
        }

        /// <summary>
        /// Reads the default value of the HTTP open command, falling back to the current user's
        /// http association key. It returns a lower-cased path with quotes removed and anything
        /// after ".exe" cut off. It returns empty when no key exists or on any error.
        /// </summary>
        public static string GetDefaultBrowserPath()
        {
            string val = string.Empty;
            RegistryKey key = null;

            try
            {
                key = Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command", false);
                if (key == null)
                {
                    key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http", false);
                }

                if (key != null)
                {
                    val = (key.GetValue(null) as string).ToLower().Replace("\"", "");
                    // Example: "C:\App\b.exe" %1 becomes c:\app\b.exe %1 after lower-casing and
                    // removing quotes; cutting after the last ".exe" leaves c:\app\b.exe.
                    if (!val.EndsWith("exe")) val = val.Substring(0, val.LastIndexOf(".exe") + 4);
                }
            }
            catch
            {
                return String.Empty;
            }
            finally
            {
                if (key != null) key.Close();
            }

            return val;
        }

        /// <summary>
        /// en-US for Amercian English
        /// </summary>
        /// <returns></returns>
        public static string GetLanguageCultureName()
        {
            try
            {
                // Taken from the calling thread's UI culture at the first call; later culture
                // changes are not picked up.
                if (_languageCultureName == String.Empty)
                    _languageCultureName = Thread.CurrentThread.CurrentUICulture.Name;
            }
            catch (Exception e)
            {
                Log.Error("Error getting LanguageCultureName.", e);
            }
            return _languageCultureName;
        }

        public static string GetOsTypeId()
        {
            // These three accessors share one WMI query. Whichever is called first with its field
            // empty runs GetOsInfo, which fills all three.
            if (_osTypeId == String.Empty) GetOsInfo();
            return _osTypeId;
        }

        public static string GetOsVersion()
        {
            if (_osVersion == String.Empty) GetOsInfo();
            return _osVersion;
        }

        public static string OsSku()
        {
            if (_osOtherId == String.Empty) GetOsInfo();
            return _osOtherId;
        }

        /// <summary>
        /// Reads OSType, Version and OperatingSystemSKU from Win32_OperatingSystem, turning the
        /// numeric ones into decimal strings; with several instances, the last one wins.
        /// </summary>
        private static void GetOsInfo()
        {
            try
            {
                ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // The unboxing casts must match the WMI types, 16-bit for OSType and 32-bit
                    // for the SKU; a null or differently typed property throws and is logged.
                    _osTypeId = ((UInt16)queryObj["OSType"]).ToString();
                    _osVersion = (string)queryObj["Version"];
                    _osOtherId = ((UInt32)queryObj["OperatingSystemSKU"]).ToString();
                    
                }
            }
            catch (Exception e)
            {
                Log.Error("Error getting OS Information.", e);
            }
        }

        public static string GetHardDriveGigsFree()
        {
            try
            {
                if (_gigsFree == String.Empty)
                {
                    // Whole gibibytes free on drive C, rounded down. For example, 53,687,091,200
                    // bytes / 1,073,741,824 gives "50", and anything under 1 GiB gives "0".
                    const long gig = 1024 * 1024 * 1024;
                    var driveInfo = new DriveInfo("c");
                    // TotalFreeSpace counts all free space on the volume, not only what the
                    // current user's quota allows.
                    long bytes = driveInfo.TotalFreeSpace;
                    _gigsFree = (bytes / gig).ToString();
                }
            }
            catch (Exception e)
            {
                Log.Error("Error getting free hard disk space.", e);
            }
            return _gigsFree;
        }

        public static string GetTotalSystemMemory()
        {
            try
            {
                if (_totalSystemMemory == String.Empty)
                {
                    ulong totalSize = 0;
                    ManagementObjectSearcher searcher =
                        new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");

                    foreach (ManagementObject queryObj in searcher.Get())
                        totalSize = (UInt64)queryObj["TotalPhysicalMemory"];

                    const ulong megs = 1024 * 1024;
                    // The result is whole mebibytes despite the variable's name: 17,179,869,184
                    // bytes / 1,048,576 gives "16384". No WMI instance leaves totalSize at 0 and
                    // gives "0".
                    ulong bytes = totalSize / megs;
                    _totalSystemMemory = bytes.ToString();
                }
            }
            catch (Exception e)
            {
                Log.Error("Error getting total system memory.", e);
            }
            return _totalSystemMemory;
        }

        public static string GetBiosVersion()
        {
            try
            {
                if (_biosVersion == String.Empty)
                {
                    ManagementObjectSearcher searcher =
                        new ManagementObjectSearcher(@"root\CIMV2", "SELECT SMBIOSBIOSVersion FROM WIN32_BIOS");

                    // With several instances, the last one returned wins.
                    foreach (ManagementObject queryObj in searcher.Get())
                        _biosVersion = (string)queryObj["SMBIOSBIOSVersion"];
                }
            }
            catch (Exception e)
            {
                Log.Error("Error getting BIOS version.", e);
            }
            return _biosVersion;
        }

        public static string GetCpuName()
        {
            try
            {
                if (_cpuName == String.Empty)
                {
                    ManagementObjectSearcher searcher =
                        new ManagementObjectSearcher(@"root\CIMV2", "SELECT Name FROM Win32_Processor");

                    // On a machine with several processors, the name of the last one returned is
                    // kept.
                    foreach (ManagementObject queryObj in searcher.Get())
                        _cpuName = (string)queryObj["Name"];
                }
            }
            catch (Exception e)
            {
                Log.Error("Error getting CPU Name.", e);
            }
            return _cpuName;
        }

        public static string GetGeoId()
        {
            try
            {
                if (_geoId == String.Empty)
                {

                    
                    // Passes geo class 16 to GetUserGeoID and stores the returned number as a
                    // decimal string.
                    _geoId = GetUserGeoID(16).ToString();
                    
                }
            }
            catch (Exception e)
            {
                Log.Error("Error getting GeoId.", e);
            }
            return _geoId;
            
        }

        static public string GetDotNetVersions()
        {
            try
            {
                if (_dotNetVersions == String.Empty)
                {
                    // Versions are joined by single spaces, e.g. 2.0.50727, 3.5 and 4.0 become
                    // "2.0.50727 3.5 4.0". An empty list leaves the field empty, so the registry
                    // is read again next call.
                    foreach (Version version in DeviceInfo.InstalledDotNetVersions())
                        _dotNetVersions += version + " ";

                    _dotNetVersions = _dotNetVersions.Trim();
                }
            }
            catch (Exception e)
            {
                Log.Error("Error getting .NET Versions.", e);
            }
            return _dotNetVersions;
        }

        static public string GetIsTestDevice()
        {
            try
            {
                if (_isTestDevice == String.Empty)
                {
                    // Win32Helper.IsTestDevice is asked again on each call until it reports true.
                    // "0" is set only when that call throws, and is then kept.
                    if (Win32Helper.IsTestDevice())
                        _isTestDevice = "1";
                }
            }
            catch (Exception e)
            {
                _isTestDevice = "0";
                Log.Error("Error getting test device flag.", e);
            }
            return _isTestDevice;
        }

        static public string GetCsup()
        {
            // Read from disk on every call and not cached; a missing file or read error gives an
            // empty string.
            String csup = string.Empty;
            try
            {
                if (File.Exists(PrisaRix.Core.k.File.csup))
                    csup = File.ReadAllText(PrisaRix.Core.k.File.csup);
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Error reading csup.txt: {0}", e.Message);
            }

            return csup;
        }

        /// <summary>
        /// Collects each installed .NET Framework version from the NDP registry key, checking every
        /// version subkey and its Client and Full subkeys.
        /// </summary>
        static public Collection<Version> InstalledDotNetVersions()
        {
            var installedVersions = new Collection<Version>();

            RegistryKey ndpKey = Registry.LocalMachine.
                OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP");

            if (ndpKey != null)
            {
                string[] subVersionNames = ndpKey.GetSubKeyNames();

                foreach (string subVersionName in subVersionNames)
                {
                    // A Client or Full subkey that does not exist arrives here as null and is
                    // skipped by GetDotNetVersion.
                    GetDotNetVersion(ndpKey.OpenSubKey(subVersionName), subVersionName, installedVersions);

                    GetDotNetVersion(ndpKey.
                        OpenSubKey(subVersionName).OpenSubKey("Client"), subVersionName, installedVersions);

                    GetDotNetVersion(ndpKey.
                        OpenSubKey(subVersionName).OpenSubKey("Full"), subVersionName, installedVersions);
                }
            }

            return installedVersions;
        }

        /// <summary>
        /// Adds a version only when the key's Install value is "1". The Version value is preferred;
        /// otherwise the subkey name is used without a leading "v", so "v3.5" becomes 3.5. A name
        /// that Version cannot parse throws to the caller.
        /// </summary>
        private static void GetDotNetVersion(RegistryKey parentKey, string subVersionName,
            Collection<Version> versions)
        {
            if (parentKey != null)
            {
                string install = Convert.ToString(parentKey.GetValue("Install"));
                if (install == "1")
                {
                    string versionName = Convert.ToString(parentKey.GetValue("Version"));

                    if (string.IsNullOrEmpty(versionName))
                    {
                        if (subVersionName.StartsWith("v"))
                            versionName = subVersionName.Substring(1);
                        else
                            versionName = subVersionName;
                    }

                    Version version = new Version(versionName);

                    // Version compares by value, so the same version found under both Client and
                    // Full is added once.
                    if (!versions.Contains(version))
                        versions.Add(version);
                }
            }
        }

        
        /// <summary>
        /// Reads the binary EndTimeStamp registry value and lays its first 16 bytes over
        /// SYSTEMTIME. It keeps year-month-day without zero padding, so month 7 and day 9 appear as
        /// "-7-9".
        /// </summary>
        public static string GetOobeCompleteDate()
        {
            if (_oobeCompleteDate == String.Empty)
            {
                try
                {

                    byte[] binarydate = ((byte[])RegistryHelper.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\OOBE\Stats", "EndTimeStamp"));
                    if (binarydate != null)
                    {
                        SYSTEMTIME oobeCompleteDate = new SYSTEMTIME();
                        int size = Marshal.SizeOf(oobeCompleteDate);
                        // The unmanaged buffer is freed in finally, so it is released even if
                        // copying or marshalling throws. An array shorter than 16 bytes makes
                        // Marshal.Copy throw, which is logged and leaves the date empty.
                        IntPtr ptr = Marshal.AllocHGlobal(size);
                        try
                        {
                            Marshal.Copy(binarydate, 0, ptr, size);
                            oobeCompleteDate = (SYSTEMTIME)Marshal.PtrToStructure(ptr, oobeCompleteDate.GetType());
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(ptr);
                        }
                        _oobeCompleteDate = oobeCompleteDate.Year + "-" + oobeCompleteDate.Month + "-" + oobeCompleteDate.Day;
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error getting OOBE Complete date.", e);
                }

            }
            return _oobeCompleteDate;
        }

    }
}
