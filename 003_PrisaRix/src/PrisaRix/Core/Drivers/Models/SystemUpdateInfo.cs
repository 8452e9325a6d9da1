/*
 * Models a system scan and the update packages that may apply to it: SystemUpdateInfo holds BIOS,
 * machine and OS details together with a list of UpdateInfo records. Each UpdateInfo carries a
 * package's data and applicability lists, derives and caches its local file location from
 * RemoteFilePath, ComponentType and DisplayName, and checks the file there against an expected
 * hash or a signature. The path is cached on first read, so those three fields must be set before
 * LocalPath, LocalDestinationDirectory, IsSignedByTorritix or MatchesExpectedHash is used. The
 * copy constructors of UpdateInfo, OSIdentification and PciInfo rebuild nested lists, so a copy's
 * collections are separate from the source's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Serialization;
using PrisaRix.Core.WCF;
using log4net;

namespace PrisaRix.Core.Drivers.Models
{
    /// <summary>
    /// Class that holds last system scan information
    /// </summary>
    public class SystemUpdateInfo
    {
        /// <summary>
        /// None of these is initialized, so each is null until assigned.
        /// </summary>
        private BiosInformation _biosInformation;
        private SystemInformation _systemInformation;
        private List<UpdateInfo> _pnpDevices;
        private string _icExecutableVersion;
        private string _icApplicationName;

        public BiosInformation biosInformation { get => _biosInformation; set => _biosInformation = value; }
        public SystemInformation systemInformation { get => _systemInformation; set => _systemInformation = value; }
        public List<UpdateInfo> pnpDevices { get => _pnpDevices; set => _pnpDevices = value; }
        public string icExecutableVersion { get => _icExecutableVersion; set => _icExecutableVersion = value; }
        public string icApplicationName { get => _icApplicationName; set => _icApplicationName = value; }

        public class BiosInformation
        {
            private string _version;

            public string version { get => _version; set => _version = value; }
        }
        
        /// <summary>
        /// Machine details; osIdentification is not created here and stays null until assigned.
        /// </summary>
        public class SystemInformation
        {
            private string _svcTag;
            private string _productName;
            private OSIdentification _osIdentification;

            public string svcTag { get => _svcTag; set => _svcTag = value; }
            public string productName { get => _productName; set => _productName = value; }
            public OSIdentification osIdentification { get => _osIdentification; set => _osIdentification = value; }

            /// <summary>
            /// Describes one operating system by name, architecture, vendor, major/minor and
            /// service-pack versions, locale and OSCode; UpdateInfo keeps a list of these for each
            /// package, and ApplicableOperatingSystemsAsString joins their OSCode values.
            /// </summary>
            public class OSIdentification
            {
                private string _name;
                private string _architecture;
                private string _vendor;
                private string _majorVersion;
                private string _minorVersion;
                private string _spMajorVersion;
                private string _spMinorversion;
                private string _locale;
                private string _OSCode;

                /// <summary>
                /// Declaring the copy constructor removes the implicit parameterless one, so this
                /// restores it for callers and for XmlSerializer, which requires it.
                /// </summary>
                public OSIdentification()
                {

                }

                /// <summary>
                /// Copies all nine fields from osi; they are all strings, so the copy shares no
                /// mutable state with the source. osi must not be null.
                /// </summary>
                public OSIdentification(OSIdentification osi)
                {
                    architecture = osi.architecture;
                    locale = osi.locale;
                    majorVersion = osi.majorVersion;
                    minorVersion = osi.minorVersion;
                    name = osi.name;
                    OSCode = osi.OSCode;
                    spMajorVersion = osi.spMajorVersion;
                    spMinorversion = osi.spMinorversion;
                    vendor = osi.vendor;
                }
                public string name { get => _name; set => _name = value; }
                public string architecture { get => _architecture; set => _architecture = value; }
                public string vendor { get => _vendor; set => _vendor = value; }
                public string majorVersion { get => _majorVersion; set => _majorVersion = value; }
                public string minorVersion { get => _minorVersion; set => _minorVersion = value; }
                public string spMajorVersion { get => _spMajorVersion; set => _spMajorVersion = value; }
                public string spMinorversion { get => _spMinorversion; set => _spMinorversion = value; }
                public string locale { get => _locale; set => _locale = value; }
                public string OSCode { get => _OSCode; set => _OSCode = value; }
            }
        }

        /// <summary>
        /// Plain holder for the MSI identifying number, upgrade code, vendor, name, version and
        /// caption, with no behavior of its own.
        /// </summary>
        public class Msi
        {
            private string _identifyingNumber;
            private string _upgradeCode;
            private string _vendor;
            private string _name;
            private string _version;
            private string _caption;

            /// <summary>
            /// Msi identifiyng number
            /// </summary>
            public string identifyingNumber { get => _identifyingNumber; set => _identifyingNumber = value; }
            /// <summary>
            /// Msi upgrade code
            /// </summary>
            public string upgradeCode { get => _upgradeCode; set => _upgradeCode = value; }
            /// <summary>
            /// Msi vendor
            /// </summary>
            public string vendor { get => _vendor; set => _vendor = value; }
            /// <summary>
            ///Msi name
            /// </summary>
            public string name { get => _name; set => _name = value; }
            /// <summary>
            /// Msi version
            /// </summary>
            public string version { get => _version; set => _version = value; }
            /// <summary>
            /// Msi caption
            /// </summary>
            public string caption { get => _caption; set => _caption = value; }
        }


        /// <summary>
        /// One update package: identity and version fields, applicability lists, download and
        /// install settings, and its status. Members marked XmlIgnore are left out when the type
        /// goes through XmlSerializer; LocalPath and LocalDestinationDirectory are computed and
        /// cached rather than stored.
        /// </summary>
        public class UpdateInfo
        {
            /// <summary>
            /// One logger shared by every instance, used by MatchesExpectedHash and GetBigId.
            /// </summary>
            private static readonly ILog Log = Logging.GetWinServiceLogger();
            private string _displayName;
            private string _version;
            private string _scannedVersion;
            private string _packageId;
            private string _size;
            private string _hash;
            private string _commandLineArgs;
            private bool _blockSleepState;
            private bool _uploadDUPLog;
            private string _additionalLogFiles;
            private bool _rebootRequired;
            private string _remoteFilePath;
            private List<string> _applicableLobs;
            private List<string> _applicableSystemIds;
            private List<SystemInformation.OSIdentification> _applicableOperatingSystems;
            private object _plugInAdapter;
            private string _componentType;
            private string _Importance;
            private string _datetime;
            private string _releaseDate;
            private bool _VersionCheck;
            private string _torritixVersion;
            private bool _installIfAbsent;
            private long _catalogPosition;
            private bool _silentInstall;
            private bool _hideFromUi;
            private bool _ignoreAutoCheck;
            private string _UniqueId;
            private string _matchedPnPIdFromCatalog;
            private string _downloadUrl;
            /// <summary>
            /// The copy constructor assigns this same NetworkCredential instance to the copy, so
            /// both refer to one object.
            /// </summary>
            private NetworkCredential _networkCredentials;
            private UpdateStatus _status;
            private bool _installed;
            /// <summary>
            /// Cache for LocalDestinationDirectory, filled on first read and never cleared, so a
            /// later LocalPath change is not reflected once it is set.
            /// </summary>
            private string _LocalDestinationDirectory;
            /// <summary>
            /// Cache for LocalPath; while null, the next read derives it from RemoteFilePath,
            /// ComponentType and DisplayName.
            /// </summary>
            private string _localPath;
            private List<PciInfo> _pciInfo;

            /// <summary>
            /// Leaves all four lists null; ApplicableOperatingSystems, pciInfo, ApplicableLobs and
            /// ApplicableSystemIds must be assigned before this object is passed to the copy
            /// constructor or ApplicableOperatingSystemsAsString is read.
            /// </summary>
            public UpdateInfo() { }

            /// <summary>
            /// Copies the source into new lists: OS and PCI entries are cloned element by element
            /// and LOB and system-ID strings go into fresh lists, while NetworkCredentials and
            /// PlugInAdapter are shared references. Every source list must be non-null, or its
            /// foreach throws NullReferenceException. InstallIfAbsent, HideFromUi, DownloadUrl and
            /// the path caches are not copied, so the copy keeps defaults for those and derives
            /// LocalPath anew on first read.
            /// </summary>
            public UpdateInfo(UpdateInfo updateInfo)
            {
                ComponentType = updateInfo.ComponentType;
                Importance = updateInfo.Importance;
                dateTime = updateInfo.dateTime;
                TorritixVersion = updateInfo.TorritixVersion;
                DisplayName = updateInfo.DisplayName;
                Version = updateInfo.Version;
                ScannedVersion = updateInfo.ScannedVersion;
                Hash = updateInfo.Hash;
                RebootRequired = updateInfo.RebootRequired;
                CommandLineArgs = updateInfo.CommandLineArgs;
                UploadDUPLog = updateInfo.UploadDUPLog;
                AdditionalLogFiles = updateInfo.AdditionalLogFiles;
                Installed = updateInfo.Installed;
                RemoteFilePath = updateInfo.RemoteFilePath;
                CatalogPosition = updateInfo.CatalogPosition;
                // Cloning each entry means edits to the copy's OS objects leave the source's
                // entries unchanged.
                ApplicableOperatingSystems = new List<SystemInformation.OSIdentification>();                
                SystemInformation.OSIdentification osiCopy;
                foreach(SystemInformation.OSIdentification osi in updateInfo.ApplicableOperatingSystems)
                {
                    osiCopy = new SystemInformation.OSIdentification(osi);
                    ApplicableOperatingSystems.Add(osiCopy);
                }
                PackageId = updateInfo.PackageId;
                pciInfo = new List<PciInfo>();
                PciInfo pciCopy;
                foreach(PciInfo pci in updateInfo.pciInfo)
                {
                    pciCopy = new PciInfo(pci);
                    pciInfo.Add(pciCopy);
                }
                // Strings are immutable, so new lists holding the same strings are enough to
                // separate the copies.
                ApplicableLobs = new List<string>();
                foreach(string lob in updateInfo.ApplicableLobs)
                    ApplicableLobs.Add(lob);
                ApplicableSystemIds = new List<string>();
                foreach (string id in updateInfo.ApplicableSystemIds)
                    ApplicableSystemIds.Add(id);
                UniqueId = updateInfo.UniqueId;
                matchedPnPIdFromCatalog = updateInfo.matchedPnPIdFromCatalog;
                ReleaseDate = updateInfo.ReleaseDate;
                VersionCheck = updateInfo.VersionCheck;
                Size = updateInfo.Size;
                Status = updateInfo.Status;
                SilentInstall = updateInfo.SilentInstall;
                PlugInAdapter = updateInfo.PlugInAdapter;
                IgnoreAutoCheck = updateInfo.IgnoreAutoCheck;
                BlockSleepState = updateInfo.BlockSleepState;
                NetworkCredentials = updateInfo.NetworkCredentials;
            }

            public string DisplayName { get => _displayName; set => _displayName = value; }
            public string Version { get => _version; set => _version = value; }
            public string ScannedVersion { get => _scannedVersion; set => _scannedVersion = value; }
            public string PackageId { get => _packageId; set => _packageId = value; }
            public string Size { get => _size; set => _size = value; }
            public string Hash { get => _hash; set => _hash = value; }
            public string CommandLineArgs { get => _commandLineArgs; set => _commandLineArgs = value; }
            public bool BlockSleepState { get => _blockSleepState; set => _blockSleepState = value; }
            public bool UploadDUPLog { get => _uploadDUPLog ; set => _uploadDUPLog = value; }
            public string AdditionalLogFiles { get => _additionalLogFiles; set => _additionalLogFiles = value; }
            public bool RebootRequired { get => _rebootRequired; set => _rebootRequired = value; }
            public string RemoteFilePath { get => _remoteFilePath; set => _remoteFilePath = value; }
            public List<string> ApplicableLobs { get => _applicableLobs; set => _applicableLobs = value; }
            public List<string> ApplicableSystemIds { get => _applicableSystemIds; set => _applicableSystemIds = value; }
            public List<SystemInformation.OSIdentification> ApplicableOperatingSystems { get => _applicableOperatingSystems; set => _applicableOperatingSystems = value; }
            /// <summary>
            /// Excluded from XML serialization; the copy constructor hands the same object
            /// reference to the copy.
            /// </summary>
            [XmlIgnore]
            public object PlugInAdapter { get => _plugInAdapter; set => _plugInAdapter = value; }
            /// <summary>
            /// Joins every OSCode with commas; for example, codes W1 and W2 build "W1,W2," and
            /// TrimEnd yields "W1,W2", while an empty list gives an empty string. TrimEnd strips
            /// all trailing commas, so null or empty codes at the end vanish: W1 followed by null
            /// gives "W1". Throws if the list is null.
            /// </summary>
            [XmlIgnore]
            public string ApplicableOperatingSystemsAsString
            {
                get 
                {
                    string osList = string.Empty;
                    foreach(var os in ApplicableOperatingSystems)
                    {
                        osList = osList + os.OSCode + ",";
                    }
                    return osList.TrimEnd(',');
                }
            }

            public string ComponentType { get => _componentType; set => _componentType = value; }
            public string Importance { get => _Importance; set => _Importance = value; }
            public string dateTime { get => _datetime; set => _datetime = value; }
            public string ReleaseDate { get => _releaseDate; set => _releaseDate = value; }
            public bool VersionCheck { get => _VersionCheck; set => _VersionCheck = value; }
            public string TorritixVersion { get => _torritixVersion; set => _torritixVersion = value; }
            public bool InstallIfAbsent { get => _installIfAbsent; set => _installIfAbsent = value; }
            public long CatalogPosition { get => _catalogPosition; set => _catalogPosition = value; }
            public bool SilentInstall { get => _silentInstall; set => _silentInstall = value; }
            public bool HideFromUi { get => _hideFromUi; set => _hideFromUi = value; }
            public bool IgnoreAutoCheck { get => _ignoreAutoCheck; set => _ignoreAutoCheck = value; }
            public string UniqueId { get => _UniqueId; set => _UniqueId = value; }
            public string matchedPnPIdFromCatalog { get => _matchedPnPIdFromCatalog; set => _matchedPnPIdFromCatalog = value; }
            public string DownloadUrl { get => _downloadUrl; set => _downloadUrl = value; }
            public NetworkCredential NetworkCredentials { get => _networkCredentials; set => _networkCredentials = value; }
            public UpdateStatus Status { get => _status; set => _status = value; }
            public bool Installed { get => _installed; set => _installed = value; }
            /// <summary>
            /// Directory part of LocalPath plus a trailing separator; for example, a LocalPath of
            /// D:\dl\BIOS\Pkg\a.exe gives D:\dl\BIOS\Pkg\. Reading it derives LocalPath if needed,
            /// with the same preconditions.
            /// </summary>
            [XmlIgnore]
            public string LocalDestinationDirectory
            {
                get
                {
                    if (_LocalDestinationDirectory == null)
                        _LocalDestinationDirectory = Path.GetDirectoryName(LocalPath) + Path.DirectorySeparatorChar;
                    return _LocalDestinationDirectory;
                }
            }
            /// <summary>
            /// Derived on first read as the downloads path, then ComponentType, then DisplayName
            /// cleaned by FileUtils.CleanDirNameForInvalidChars, then the file name from
            /// RemoteFilePath, and cached from then on. RemoteFilePath must be non-null, and fields
            /// changed after the first read do not affect the cached value.
            /// </summary>
            [XmlIgnore]
            public string LocalPath
            {
                get
                {
                    // e.g. C:\ProgramData\Torritix\UpdatePackage\Downloads\BIOS\Torritix BIOS_D7H9D_WN_A17.exe

                    if (_localPath == null)
                    {
                        // Takes everything after the last '/'. In "folder/sub/pkg.exe" the last
                        // '/' is at index 10, so Substring(11) gives "pkg.exe"; with no '/' the
                        // index is -1 and the whole string is kept.
                        var fileName = RemoteFilePath.Substring(RemoteFilePath.LastIndexOf('/') + 1);
                        var safeDisplayName = FileUtils.CleanDirNameForInvalidChars(DisplayName);
                        // ComponentType and the cleaned display name become two directory levels,
                        // joined with hard-coded backslashes.
                        var dir = Path.Combine(k.File.DownloadsPath, ComponentType + "\\" + safeDisplayName + "\\");
                        _localPath = Path.Combine(dir, fileName);
                    }

                    return _localPath;
                }

                // Takes a directory, not a file path, and appends the RemoteFilePath file name;
                // for example, setting D:\pkgs with RemoteFilePath "a/b.exe" stores D:\pkgs\b.exe.
                // The LocalDestinationDirectory cache is not updated.
                set
                {
                    var fileName = RemoteFilePath.Substring(RemoteFilePath.LastIndexOf('/') + 1);
                    _localPath = Path.Combine(value, fileName);
                }
            }
            public List<PciInfo> pciInfo { get => _pciInfo; set => _pciInfo = value; }

            /// <summary>
            /// Passes LocalPath to FileUtils for the signature check, so the first call may derive
            /// and cache that path.
            /// </summary>
            public bool IsSignedByTorritix()
            {
                return FileUtils.IsSignedByTorritix(LocalPath);
            }

            /// <summary>
            /// Returns false without hashing when no file exists at LocalPath. Otherwise it hashes
            /// the file with EncryptionUtils.Sha256 and lets EncryptionUtils.CompareHashValues
            /// decide whether it matches Hash, logging both values at debug level and the result at
            /// info level.
            /// </summary>
            public bool MatchesExpectedHash()
            {
                Log.InfoFormat("Verifying hash of {0}...", LocalPath);

                var expectedHash = Hash;
                if (!File.Exists(LocalPath))
                {
                    Log.WarnFormat("File doesn't exist: {0}", LocalPath);
                    return false;
                }

                var hash = EncryptionUtils.Sha256(LocalPath);

                Log.DebugFormat("Expected Hash: {0}", expectedHash);
                Log.DebugFormat("  Actual Hash: {0}", hash);

                var hashMatches = EncryptionUtils.CompareHashValues(expectedHash, hash);
                if (hashMatches)
                    Log.InfoFormat("Hash validation successful!");
                else
                    Log.InfoFormat("Hash validation failed!");

                return hashMatches;
            }

            /// <summary>
            /// Identifies one PCI device by device, vendor, sub-device and sub-vendor IDs plus a
            /// driver version; all five fields are strings, so the copy constructor gives a fully
            /// separate copy.
            /// </summary>
            public class PciInfo
            {
                private string _deviceId;
                private string _vendorId;
                private string _subDeviceId;
                private string _subVendorId;
                private string _driverVersion;

                /// <summary>
                /// Restores the parameterless constructor that declaring the copy constructor
                /// removes.
                /// </summary>
                public PciInfo() { }

                public PciInfo(PciInfo pci)
                {
                    deviceId = pci.deviceId;
                    vendorId = pci.vendorId;
                    subDeviceId = pci.subDeviceId;
                    subVendorId = pci.subVendorId;
                    driverVersion = pci.driverVersion;
                }

                public string deviceId { get => _deviceId; set => _deviceId = value; }
                public string vendorId { get => _vendorId; set => _vendorId = value; }
                public string subDeviceId { get => _subDeviceId; set => _subDeviceId = value; }
                public string subVendorId { get => _subVendorId; set => _subVendorId = value; }
                public string driverVersion { get => _driverVersion; set => _driverVersion = value; }
            }

            /// <summary>
            /// This function is used to retrieve the big ids associated with a PnP  driver package
            /// </summary>
            /// <param name="pnpDevice"></param>
            /// <returns></returns>
            public static Guid GetBigId(UpdateInfo pnpDevice)
            {
                // MiscUtils.MakeGuid combines PackageIdNumeric with Size read as Int64.
                // Convert.ToInt64 gives 0 for a null Size and throws FormatException for
                // non-numeric text, and an unparsable PackageId contributes 0.
                Guid bigId = MiscUtils.MakeGuid(pnpDevice.PackageIdNumeric, Convert.ToInt64(pnpDevice.Size));
                Log.DebugFormat("Guid: {0}", bigId);
                return bigId;
            }

            /// <summary>
            /// Encodes PackageId as ASCII, writes each byte's decimal value in order, then parses
            /// the digits; for example, "AB" gives bytes 65 and 66, digits "6566" and value 6566.
            /// Characters outside ASCII become byte 63. Returns 0 when parsing fails: for an empty
            /// PackageId, and past Int64.MaxValue (19 digits), which any printable ID of 10 or more
            /// characters exceeds because each such character adds at least two digits. A null
            /// PackageId makes GetBytes throw ArgumentNullException.
            /// </summary>
            public long PackageIdNumeric
            {
                get
                {
                    var sb = new StringBuilder();
                    var encoding = new ASCIIEncoding();
                    byte[] bytes = encoding.GetBytes(PackageId);
                    foreach (byte b in bytes)
                        sb.Append(b);
                    var parsed = Int64.TryParse(sb.ToString(), out long val);
                    if (parsed)
                        return val;
                    return 0;                    
                }
            }
        }
    } 
}
