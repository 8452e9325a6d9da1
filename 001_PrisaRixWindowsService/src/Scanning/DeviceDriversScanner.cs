/*
 * Collects a hardware and driver inventory into a SystemUpdateInfo. WMI queries supply the product
 * name, OS identification, locale and BIOS version. Each WMI signed-driver record is matched
 * against devices enumerated through SetupAPI, and vendor, device and subsystem codes are parsed
 * from the matched device's IDs. A device reached through the CDCI calls can add one firmware
 * entry. GetDeviceDrivers is the entry point and runs these steps in a fixed order. While matching
 * drivers, GetPnpDevices also reads a per-device status value and keeps State.Default.YellowBangs
 * in step with it, logging an event when an ID enters or leaves that collection; errors in the
 * driver and firmware steps are caught so one failing record or read does not stop the scan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using PrisaRix.Core;
using PrisaRix.Core.Drivers.Models;
using static PrisaRix.Core.Win32Helper;
using MiviRex;
using log4net;
using SetupDiGetDeviceRegistryPropertyEnum = PrisaRix.Core.Win32Helper.SetupDiGetDeviceRegistryPropertyEnum;

namespace PrisaRix.WindowsService.Scanning
{
    public class DeviceDriversScanner
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// SetupDiGetClassDevs flags: DIGCF_PRESENT limits the set to devices currently present and
        /// DIGCF_ALLCLASSES includes every setup class; they are OR-ed together as 0x6.
        /// </summary>
        private const uint DIGCF_PRESENT = 0x2;
        private const uint DIGCF_ALLCLASSES = 0x4;
        private const int INVALID_HANDLE_VALUE = -1;
        /// <summary>
        /// Win32 error 122, set when a supplied buffer is too small; the size query below relies on
        /// it to learn a property's length.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// Runs the collectors in this order and returns the combined result. GetPnpDevices must
        /// assign its list before GetFirmwareDevices runs, because the firmware step appends to
        /// pnpDevices; swapping them would lose the firmware entry. WMI errors in the system and
        /// BIOS steps are not caught here and reach the caller.
        /// </summary>
        public static SystemUpdateInfo GetDeviceDrivers()
        {
            var systemUpdateInfo = new SystemUpdateInfo();
            systemUpdateInfo.systemInformation = GetSystemInformation();
            systemUpdateInfo.biosInformation = GetBiosInformation();
            systemUpdateInfo.pnpDevices = GetPnpDevices();
            GetFirmwareDevices(ref systemUpdateInfo);
            return systemUpdateInfo;
        }


        /// <summary>
        /// Fills the product name and OS identification from three WMI classes plus the current
        /// culture. Each query loop assigns on every instance, so when a class returns several
        /// instances the last one wins, and when it returns none the fields keep what the
        /// constructor set.
        /// </summary>
        private static SystemUpdateInfo.SystemInformation GetSystemInformation()
        {
            var systemInformation = new SystemUpdateInfo.SystemInformation();
            systemInformation.osIdentification = new SystemUpdateInfo.SystemInformation.OSIdentification();

            var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_ComputerSystemProduct");
            foreach (ManagementObject managementObject in searcher.Get())
            {
                systemInformation.productName = managementObject["Name"] != null
                    ? managementObject["Name"].ToString().Trim()
                    : string.Empty;
            }
                
            searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_OperatingSystem");
            foreach (ManagementBaseObject obj in searcher.Get())
            {
                var operSys = obj;
                var version = operSys["Version"] != null ? operSys["Version"].ToString() : string.Empty;
                // Version here resolves to the Scanning.Version class of this namespace, not
                // System.Version. A WMI value such as "10.0.19045" gives majorVersion "10" and
                // minorVersion "0"; a missing or non-numeric value parses to three zeros, so both
                // become "0".
                var ver = new Version(version);
                systemInformation.osIdentification.majorVersion = ver.Major.ToString();
                systemInformation.osIdentification.minorVersion = ver.Minor.ToString();
                var caption = operSys["Caption"] != null ? operSys["Caption"].ToString() : string.Empty;
                var captionArray = caption.Split(' ');
                // Joins the second and third words of the caption with no space between them:
                // "Microsoft Windows 10 Pro" yields "Windows10".
                systemInformation.osIdentification.name = captionArray[1] + captionArray[2];
                systemInformation.osIdentification.spMajorVersion = operSys["ServicePackMajorVersion"] != null
                    ? operSys["ServicePackMajorVersion"].ToString()
                    : string.Empty;
                systemInformation.osIdentification.spMinorversion = operSys["ServicePackMinorVersion"] != null
                    ? operSys["ServicePackMinorVersion"].ToString()
                    : string.Empty;
                systemInformation.osIdentification.vendor = operSys["Manufacturer"] != null
                    ? operSys["Manufacturer"].ToString()
                    : string.Empty;
            }

            searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_ComputerSystem");
            foreach (ManagementBaseObject obj in searcher.Get())
            {
                var operSys = obj;
                var architecture = operSys["SystemType"] != null ? operSys["SystemType"].ToString() : string.Empty;
                // Keeps the text before the first hyphen, so "x64-based PC" gives "x64".
                var architectureArray = architecture.Split('-');
                if (architectureArray.Length > 0)
                {
                    systemInformation.osIdentification.architecture = architectureArray[0];
                }
            }
                
            // Stores the culture name of the thread running the scan, such as "en-US".
            systemInformation.osIdentification.locale = CultureInfo.CurrentCulture.ToString();
            return systemInformation;
        }

        /// <summary>
        /// Returns the SMBIOS BIOS version from Win32_BIOS; if several instances come back, the
        /// last one is kept.
        /// </summary>
        public static SystemUpdateInfo.BiosInformation GetBiosInformation()
        {
            var biosInfo = new SystemUpdateInfo.BiosInformation();
            var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_BIOS");
            foreach (ManagementObject managementObject in searcher.Get())
            {
                // The value is read with an as-cast, so a present but non-string value becomes
                // null rather than an empty string.
                biosInfo.version = managementObject["SMBIOSBIOSVersion"] != null
                    ? managementObject["SMBIOSBIOSVersion"] as string
                    : string.Empty;
            }

            return biosInfo;
        }

        /// <summary>
        /// Builds one UpdateInfo per WMI signed-driver record whose IDs can be matched to a present
        /// SetupAPI device. Each entry carries the codes parsed from that device's hardware IDs
        /// and, in a second pass, from its compatible IDs. Records without a hardware ID, or whose
        /// match yields no codes, are left out of the returned list. Exceptions inside a record are
        /// caught, so the remaining records are still scanned.
        /// </summary>
        private static List<SystemUpdateInfo.UpdateInfo> GetPnpDevices()
        {
            // This buffer is passed only to the size query. That call declares a size of 0, so the
            // buffer's content is never filled.
            UInt32 MAX_PROP_BUFFER_SIZE = 16000;
            var pnpDevices = new List<SystemUpdateInfo.UpdateInfo>();
            var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_PnPSignedDriver");
            foreach (ManagementObject managementObject in searcher.Get())
            {
                var pnpDevice = new SystemUpdateInfo.UpdateInfo();
                try
                {
                    pnpDevice.Version = managementObject["DriverVersion"] != null
                        ? managementObject["DriverVersion"].ToString()
                        : string.Empty;
                    pnpDevice.UniqueId = managementObject["HardWareID"] != null
                        ? managementObject["HardWareID"].ToString()
                        : string.Empty;
                    pnpDevice.DisplayName = managementObject["Description"] != null
                        ? managementObject["Description"].ToString()
                        : string.Empty;
                    pnpDevice.ReleaseDate = managementObject["DriverDate"] != null
                        ? managementObject["DriverDate"].ToString()
                        : string.Empty;

                    // listOfIDs holds the WMI hardware ID and the whole CompatID value as one
                    // string; a SetupAPI ID must equal one of these exactly to count as the same
                    // device.
                    var compatIds = managementObject["CompatID"] != null
                        ? managementObject["CompatID"].ToString()
                        : string.Empty;
                    var listOfIDs = new List<string>();
                    listOfIDs.Add(pnpDevice.UniqueId);
                    listOfIDs.Add(compatIds);

                    // The defaults are applied after listOfIDs is built. The release-date default
                    // is a fixed value in the WMI datetime layout that DriverDate uses.
                    if (string.IsNullOrEmpty(pnpDevice.Version)) pnpDevice.Version = "0.0.0";
                    if (string.IsNullOrEmpty(pnpDevice.DisplayName)) pnpDevice.DisplayName = "Unknown Device";
                    if (string.IsNullOrEmpty(pnpDevice.ReleaseDate))
                        pnpDevice.ReleaseDate = "20060621000000.******+***";

                    // Without a hardware ID no SetupAPI device can be matched, so the record gets
                    // no pciInfo and is never added.
                    if (!string.IsNullOrEmpty(pnpDevice.UniqueId))
                    {
                        try
                        {
                            string[] strArray = null;
                            UInt32 size = 0;
                            UInt32 propertyRegDataType = 0;
                            byte[] lpValue = new byte[MAX_PROP_BUFFER_SIZE];
                            // Opens a fresh set of every present device, across all setup classes,
                            // for each WMI record; the set is released after both passes.
                            IntPtr VoidDrvInfo = Win32Helper.SetupDiGetClassDevs(IntPtr.Zero, IntPtr.Zero,
                                IntPtr.Zero, (DIGCF_ALLCLASSES | DIGCF_PRESENT));
                            // IntPtr.ToInt64 sign-extends in a 32-bit process, so an invalid
                            // handle reads as -1 on either bitness.
                            if (VoidDrvInfo.ToInt64() != INVALID_HANDLE_VALUE)
                            {
                                // Pass 0 reads each device's hardware IDs and pass 1 its
                                // compatible IDs; the loop bound of 2 matches the length of this
                                // list.
                                var getPropType = new List<SetupDiGetDeviceRegistryPropertyEnum>();
                                getPropType.Add(SetupDiGetDeviceRegistryPropertyEnum.SPDRP_HARDWAREID);
                                getPropType.Add(SetupDiGetDeviceRegistryPropertyEnum.SPDRP_COMPATIBLEIDS);

                                pnpDevice.pciInfo = new List<SystemUpdateInfo.UpdateInfo.PciInfo>();
                                for (int i = 0; i < 2; i++)
                                {
                                    var DeviceInfoData = new SP_DEVINFO_DATA();
                                    // SetupDiEnumDeviceInfo needs cbSize set to the structure's
                                    // unmanaged size before the first call.
                                    DeviceInfoData.cbSize = (uint) Marshal.SizeOf(DeviceInfoData);
                                    bool retval = true;
                                    uint dwMemberIdx = 0;
                                    // Records how many entries existed before this pass, so the
                                    // pass can stop at the first device that adds any.
                                    int countBeforePass = pnpDevice.pciInfo.Count;
                                    while (retval)
                                    {
                                        // Devices are enumerated by index starting at 0; the call
                                        // returns false past the last index, which ends this pass.
                                        retval = Win32Helper.SetupDiEnumDeviceInfo(VoidDrvInfo, dwMemberIdx, ref DeviceInfoData);
                                        if (retval == false)
                                        {
                                            break;
                                        }
                                        uint propType = (uint) getPropType[i];
                                        // The first call declares a size of 0 so that size
                                        // receives the property's byte count; it is expected to
                                        // fail with ERROR_INSUFFICIENT_BUFFER.
                                        if (false == Win32Helper.SetupDiGetDeviceRegistryProperty(
                                            VoidDrvInfo, ref DeviceInfoData, propType, ref propertyRegDataType, lpValue, 0,
                                            ref size))
                                        {
                                            var errorCode = Win32Helper.GetLastError();
                                            // Any other error moves on to the next device without
                                            // reading the property.
                                            if (errorCode != ERROR_INSUFFICIENT_BUFFER)
                                            {
                                                dwMemberIdx++;
                                                continue;
                                            }
                                        }
                                        // Reads into a buffer of exactly the reported size and
                                        // decodes it as UTF-16. The property is a list of
                                        // null-terminated strings ending with an extra null, so
                                        // "A\0B\0\0" splits into "A", "B" and trailing empty
                                        // strings.
                                        var lpBuf = new byte[size];
                                        if (Win32Helper.SetupDiGetDeviceRegistryProperty(VoidDrvInfo,
                                            ref DeviceInfoData, propType, ref propertyRegDataType, lpBuf, size, ref size))
                                        {
                                            var tempStringValue = Encoding.Unicode.GetString(lpBuf);
                                            strArray = tempStringValue.Split('\0');
                                        }
                                        if (strArray != null && strArray.Length > 0)
                                        {
                                            foreach (var listOfId in strArray)
                                            {
                                                if (!string.IsNullOrEmpty(listOfId))
                                                {
                                                    // A device counts as the WMI record's device when
                                                    // any of its IDs equals the record's hardware ID or
                                                    // its CompatID string.
                                                    if (listOfId != string.Empty && listOfIDs.Contains(listOfId))
                                                    {
                                                        // Once a device matches, every one of its IDs is
                                                        // parsed, not only the matching one. The first empty
                                                        // string marks the end of the list and stops the
                                                        // walk.
                                                        foreach (var str in strArray)
                                                        {
                                                            if (!string.IsNullOrEmpty(str))
                                                            {
                                                                var pciInfo = new SystemUpdateInfo.UpdateInfo.PciInfo();
                                                                // IDs starting with '*' or, ignoring case, "ACPI"
                                                                // are stored whole as vendorId, and deviceId and the
                                                                // sub-IDs are left unset.
                                                                if (str[0] == '*' || str.ToUpper().StartsWith("ACPI"))
                                                                {
                                                                    pciInfo.vendorId = str;
                                                                }
                                                                else
                                                                {
                                                                    // Only the segment after the first backslash is
                                                                    // parsed.
                                                                    // "PCI\VEN_8086&DEV_A0F0&SUBSYS_00748086&REV_20"
                                                                    // becomes
                                                                    // "VEN_8086&DEV_A0F0&SUBSYS_00748086&REV_20", which
                                                                    // splits into four '&' fields.
                                                                    var stringCode = str.Contains(@"\")
                                                                        ? str.Split('\\')[1]
                                                                        : str;
                                                                    var tmpStringArray = stringCode.Split('&');
                                                                    // When the first field is neither a VEN nor a VID
                                                                    // field, every field shifts left by one and the
                                                                    // last element stays duplicated. For example,
                                                                    // "FUNC_01&VEN_10EC&DEV_0257" becomes
                                                                    // ["VEN_10EC","DEV_0257","DEV_0257"].
                                                                    if (!tmpStringArray[0].ToUpper().Contains("VEN") &&
                                                                        !tmpStringArray[0].ToUpper().Contains("VID"))
                                                                    {
                                                                        for (int j = 1; j < tmpStringArray.Length; j++)
                                                                        {
                                                                            tmpStringArray[j - 1] = tmpStringArray[j];
                                                                        }
                                                                    }
                                                                    // An ID with a single field, such as "PCI\CC_0280",
                                                                    // yields one element and is skipped without being
                                                                    // added.
                                                                    if (tmpStringArray.Length < 2)
                                                                    {
                                                                        continue;
                                                                    }

                                                                    // Each field keeps the text after its first
                                                                    // underscore, up to any second one: "VEN_8086" gives
                                                                    // vendorId "8086" and "DEV_A0F0" gives deviceId
                                                                    // "A0F0". A field without '_' is used as it is.
                                                                    // Fields past the third, such as REV_20, are
                                                                    // ignored.
                                                                    if (tmpStringArray.Length > 0)
                                                                        pciInfo.vendorId = tmpStringArray[0].Contains("_") ? tmpStringArray[0].Split('_')[1] : tmpStringArray[0];
                                                                    if (tmpStringArray.Length > 1)
                                                                        pciInfo.deviceId = tmpStringArray[1].Contains("_") ? tmpStringArray[1].Split('_')[1] : tmpStringArray[1];
                                                                    if (tmpStringArray.Length > 2)
                                                                    {
                                                                        try
                                                                        { 
                                                                            // "SUBSYS_00748086" splits into subDeviceId "0074"
                                                                            // and subVendorId "8086". With a shorter third
                                                                            // field, such as "REV_1211" in a USB ID, subDeviceId
                                                                            // is set to "1211" before the second Substring
                                                                            // throws, so subDeviceId keeps those digits and
                                                                            // subVendorId stays unset.
                                                                            pciInfo.subDeviceId = tmpStringArray[2].Contains("_") ? tmpStringArray[2].Split('_')[1].Substring(0,4) : tmpStringArray[2].Substring(0, 4);
                                                                            pciInfo.subVendorId = tmpStringArray[2].Contains("_") ? tmpStringArray[2].Split('_')[1].Substring(4,4) : tmpStringArray[2].Substring(4, 4);
                                                                        }
                                                                        catch { }  // Some device may provide only vendorId or deviceId, so sub_device may not be available for those.
                                                                    }
                                                                }
                                                                // Entries that are equal on all four codes are
                                                                // dropped. IDs that differ only in parts the parser
                                                                // ignores, such as the REV_ field, therefore add a
                                                                // single entry.
                                                                if (!alreadyInList(pciInfo, pnpDevice))
                                                                {
                                                                    pnpDevice.pciInfo.Add(pciInfo);
                                                                    // The pass index picks the log wording: pass 0 walks
                                                                    // hardware IDs and pass 1 walks compatible IDs.
                                                                    if (i == 0)
                                                                    {
                                                                        Log.DebugFormat("System scan found HardwareID: {5}, Code: {0} {1} {2} {3}, Version: {4}",
                                                                            pciInfo.vendorId,
                                                                            pciInfo.deviceId,
                                                                            pciInfo.subDeviceId,
                                                                            pciInfo.subVendorId,
                                                                            pnpDevice.Version,
                                                                            str);
                                                                    }
                                                                    else
                                                                    {
                                                                        Log.DebugFormat("System scan found CompatibleID: {5}, Code: {0} {1} {2} {3}, Version: {4}",
                                                                            pciInfo.vendorId,
                                                                            pciInfo.deviceId,
                                                                            pciInfo.subDeviceId,
                                                                            pciInfo.subVendorId,
                                                                            pnpDevice.Version,
                                                                            str);
                                                                    }
                                                                }
                                                            }
                                                            else
                                                                break;
                                                        }
                                                        // Reads property code 0x22 of the matched device as
                                                        // a 4-byte value. A nonzero value sends the matched
                                                        // ID down the yellow-bang path and zero sends it
                                                        // down the clearing path. If the read fails, the
                                                        // collection is left unchanged.
                                                        uint cfgMgrPropType = (0x22);
                                                        var shortBuffer = new byte[4];
                                                        if (Win32Helper.SetupDiGetDeviceRegistryProperty(
                                                            VoidDrvInfo, ref DeviceInfoData, cfgMgrPropType, ref propertyRegDataType, shortBuffer, 4, ref size))
                                                        {
                                                            uint status = 0;
                                                            status = BitConverter.ToUInt32(shortBuffer, 0);
                                                            if (status != 0)
                                                            {
                                                                Log.DebugFormat("driver Status: {0} for driver: {1}",
                                                                    status.ToString(), pnpDevice.DisplayName);
                                                                // State.Default.YellowBangs is kept outside this
                                                                // scan, so an ID already recorded there is not
                                                                // logged or reported again while its status stays
                                                                // nonzero.
                                                                bool hardwareIdFound = false;
                                                                if (State.Default.YellowBangs != null)
                                                                {
                                                                    foreach (string yb in State.Default.YellowBangs)
                                                                    {
                                                                        if (yb == listOfId)
                                                                        {
                                                                            hardwareIdFound = true;
                                                                            break;
                                                                        }
                                                                    }
                                                                }
                                                                if (false == hardwareIdFound)
                                                                {
                                                                    Log.InfoFormat("Found yellow bang for: {0} PnPID: {1}",
                                                                        pnpDevice.DisplayName, listOfId);
                                                                    Log.InfoFormat("Driver Date: {0} ",
                                                                        pnpDevice.ReleaseDate);
                                                                    // The collection is created on first use. The ID is
                                                                    // then recorded and one HardwareIDWithYellowBang
                                                                    // event is logged.
                                                                    if (null == State.Default.YellowBangs)
                                                                        State.Default.YellowBangs = new System.Collections.Specialized.StringCollection();
                                                                    State.Default.YellowBangs.Add(listOfId);
                                                                    MiscUtils.LogEventToRenvovik(new Event()
                                                                    {
                                                                        EventType = EventType.Dup_ConfigError_HardwareIDWithYellowBang,
                                                                        ItemName = pnpDevice.DisplayName,
                                                                        AdditionalData1 = listOfId
                                                                    }, true);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // A zero status removes the ID if it was recorded
                                                                // earlier and logs the NoLongerYellowBang event.
                                                                if (State.Default.YellowBangs != null)
                                                                {
                                                                    foreach (string yb in State.Default.YellowBangs)
                                                                    {
                                                                        if (yb == listOfId)
                                                                        {
                                                                            State.Default.YellowBangs.Remove(yb);
                                                                            MiscUtils.LogEventToRenvovik(new Event()
                                                                            {
                                                                                EventType = EventType.Dup_ConfigError_HardwareIDNoLongerYellowBang,
                                                                                ItemName = pnpDevice.DisplayName,
                                                                                AdditionalData1 = listOfId
                                                                            }, true);
                                                                            // Leaving the foreach right after Remove is
                                                                            // required, because a StringCollection enumerator
                                                                            // throws InvalidOperationException once the
                                                                            // collection has changed.
                                                                            break;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        // Only the first matching ID is used for parsing and
                                                        // status; this ends the walk over this device's IDs.
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        // A pass ends at the first device that added entries. A
                                        // matched device whose codes were all skipped or
                                        // duplicates lets enumeration continue to the next index.
                                        if (pnpDevice.pciInfo.Count > countBeforePass)
                                        {
                                            break;
                                        }
                                        dwMemberIdx++;
                                    }
                                }

                                // A record that gained no codes in either pass is dropped.
                                if (pnpDevice.pciInfo.Count > 0)
                                {
                                    pnpDevices.Add(pnpDevice);
                                }
                                // Releases the device set opened for this record.
                                Win32Helper.SetupDiDestroyDeviceInfoList(VoidDrvInfo);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }
                
            return pnpDevices;
        }

        /// <summary>
        /// Linear search for an entry equal on all four codes. Whole-string '*' and ACPI entries
        /// leave the other three codes unset, so only vendorId tells them apart.
        /// </summary>
        private static bool alreadyInList(SystemUpdateInfo.UpdateInfo.PciInfo pciInfo,
            SystemUpdateInfo.UpdateInfo pnpDevice)
        {
            foreach (var device in pnpDevice.pciInfo)
            {
                if (pciInfo.deviceId == device.deviceId && pciInfo.subDeviceId == device.subDeviceId &&
                    pciInfo.vendorId == device.vendorId && pciInfo.subVendorId == device.subVendorId)
                    return true;
            }
            return false;
        }

         // --------------------------------------------------------------------------
         // Scan firmware
         // --------------------------------------------------------------------------
            private static void GetFirmwareDevices(ref SystemUpdateInfo pnpDevices)
            {
                // Adds at most one UpdateInfo built from the device reached through CDCI. If the
                // device cannot be read, or any step throws, the list is left as it was.
                try
                {
                    ushort vendorID = 0;
                    ushort productID = 0;
                    ushort revisionID = 0;
                    uint packRatID = 0;

                    // Get firmware info 
                    string description = "";
                    bool firmwareInfoRetrieved = getCDCIFWInfo(ref description, ref vendorID, ref productID, ref revisionID, ref packRatID);
                    if (firmwareInfoRetrieved)
                    {
                        SystemUpdateInfo.UpdateInfo updateInfo = new SystemUpdateInfo.UpdateInfo();
                        updateInfo.pciInfo = new List<SystemUpdateInfo.UpdateInfo.PciInfo>();
                        // Uses the same fixed release date that GetPnpDevices gives drivers
                        // without one.
                        updateInfo.ReleaseDate = "20060621000000.******+***";
                        updateInfo.DisplayName = description;
                        SystemUpdateInfo.UpdateInfo.PciInfo pciInfo = new SystemUpdateInfo.UpdateInfo.PciInfo();
                        // Convert.ToString writes these IDs in decimal, unlike the hex text parsed
                        // from PCI IDs; a vendorID of 0x8086 becomes "32902".
                        pciInfo.deviceId = Convert.ToString(productID);
                        pciInfo.vendorId = Convert.ToString(vendorID);
                        pciInfo.subDeviceId = Convert.ToString(revisionID);
                        // A packRatID of 66051 gives both driverVersion and Version as "66051.0".
                        pciInfo.driverVersion = Convert.ToString(packRatID) + ".0";   // Add a ".0" at the end to mimic normal firmware version.
                        updateInfo.Version = pciInfo.driverVersion;
                        updateInfo.pciInfo.Add(pciInfo);
                        Log.InfoFormat("Found firmware {0} scanning System - vendorId: {1} productID: {2} packRatID : {3} revisionID:  {4}",
                                       updateInfo.DisplayName, pciInfo.vendorId, pciInfo.deviceId, pciInfo.driverVersion, pciInfo.subDeviceId);
                        // Appends to the list that GetPnpDevices produced, so that list must
                        // already exist.
                        pnpDevices.pnpDevices.Add(updateInfo);
                    }
                }
                catch
                {
                }
            }


        // --------------------------------------------------------------------------
        // Returns firmware info
        // Requires CDCI dll
        // --------------------------------------------------------------------------
        private static bool getCDCIFWInfo(ref string description, ref ushort vendorID, ref ushort productID, ref ushort revisionID, ref uint packRatID)
        {
            // Returns true only after both the controller info and the pack rating ID have been
            // read. The ref outputs may be partly written even when it returns false, so callers
            // should read them only on true. Every exit after a successful initialize unselects
            // the target and then uninitializes, except the create or connect failure, which only
            // uninitializes.
            IntPtr handle = new IntPtr(0);
            try
            {
                // A zero handle means initialization failed and there is nothing to release.
                handle = Win32Helper.CDCI_Initialize();
                if (handle == (IntPtr)0)
                    return false;

                // Create a USB device
                int retval = Win32Helper.CDCI_CreateByCdciType((UInt32)DEVICE_TYPE.CDCI_DEVTYPE_USB_HID, handle);

                // Connect to device
                if (retval == 0)
                    retval = Win32Helper.CDCI_Connect(handle);           
                // Connect is tried only when creation returned 0, so a nonzero retval here comes
                // from the first step that failed.
                if (retval != 0)
                {
                    Win32Helper.CDCI_Uninitialize(handle);
                    return false;
                }

                // Power off device
                Win32Helper.CDCI_PowerOff(handle, (UInt16)0, 3000);
                // Each power change is followed by a 500 ms pause before the next command. The
                // return codes of the power, configure, select and register calls are not checked;
                // only the controller-info call and the pack-rating reads decide the result.
                System.Threading.Thread.Sleep(500);

                // Configure HID
                Win32Helper.CDCI_ConfigHidOverI2C(handle, (UInt16)0, (UInt32)PHYSICAL_LAYER.CDCI_HID_PHY_USB_HIDI2C, 0, 0, 400, 3, 3000);

                // Turn device on
                Win32Helper.CDCI_PowerOnVoltage(handle, (UInt16)0, (uint)VOLTAGE_LEVEL.VOLTAGE_LEVEL_VIO_18V, (uint)VOLTAGE_LEVEL.VOLTAGE_LEVEL_VDD_33V, (uint)VOLTAGE_LEVEL.VOLTAGE_LEVEL_VPP_33V, 3000);
                System.Threading.Thread.Sleep(500);

                // Select device by option
                Win32Helper.CDCI_SetTargetOptionAsUInteger32(handle, (UInt16)0, (UInt32)CDCI_OPT_ID.CDCI_OPT_TARGET_SELECT, 1, 3000);

                // Read device version
                byte[] data = new byte[1];
                data[0] = 0;
                uint nCount = 0;
                int NVSTORE_REGISTER_ADDR = 0xFF;
                int BANK_SEL_REGISTER_ADDR = 3;
                // Writes one zero byte using the BANK_SEL and NVSTORE values as the two register
                // arguments, then reads back into the same buffer at the same addresses.
                Win32Helper.CDCI_WriteRegister8DataAddressMode(handle, (UInt16)0, (UInt16)0, (UInt16)BANK_SEL_REGISTER_ADDR, (UInt16)NVSTORE_REGISTER_ADDR, data, 1, ref nCount, 3000);
                Win32Helper.CDCI_ReadRegister8DataAddressMode(handle, (UInt16)0, (UInt16)0, BANK_SEL_REGISTER_ADDR, (UInt16)NVSTORE_REGISTER_ADDR, data, 1, ref nCount, 3000);

                // Read device info
                UInt16 heciWrRdDataReg = 0;
                UInt32 ReportID = 0;
                UInt32 txBufferSize = 0;
                UInt32 rxBufferSize = 0;
                UInt32 featureReadID = 0;
                StringBuilder deviceDescription = new StringBuilder(256);
                UInt32 cchDescription = 0;
                UInt32 controllerType = 0;
                UInt32 flashType = 0;
                UInt32 tmpvendorID = 0;
                UInt32 tmpproductID = 0;
                UInt32 tmprevisionID = 0;

                // A return of 0 is success. The 32-bit IDs are cast to ushort, which keeps only
                // the low 16 bits: 0x00018086 would become 0x8086.
                if (Win32Helper.CDCI_GetControllerInfoHid(handle, ref heciWrRdDataReg, ref ReportID, ref txBufferSize, ref rxBufferSize, ref featureReadID, deviceDescription, ref cchDescription, ref controllerType, ref flashType, ref tmpvendorID, ref tmpproductID, ref tmprevisionID) == 0)
                {
                    // Return device info
                    vendorID = (UInt16)tmpvendorID;
                    productID = (UInt16)tmpproductID;
                    revisionID = (UInt16)tmprevisionID;
                    description = deviceDescription.ToString();

                    // Retrieve package rating (pack rat)
                    //   Input: CDCI handle, vars: pack rat ID
                    //   return TRUE if pack rat ID found 
                    if (getPackRatID(handle, ref packRatID))
                    {
                        // Finally, uninit CDCI
                        try
                        {
                            // Cleanup on the success path unselects the target and then
                            // uninitializes. Any exception here is ignored, so true is still
                            // returned.
                            if (handle != (IntPtr)0)
                            {
                                // Unselect device by option
                                Win32Helper.CDCI_SetTargetOptionAsUInteger32(handle, (UInt16)0, (UInt32)CDCI_OPT_ID.CDCI_OPT_TARGET_UNSELECT, 0, 3000);
                                Win32Helper.CDCI_Uninitialize(handle);
                            }
                        }
                        catch
                        {
                        }
                        return true;
                    }
                }
            }
            catch
            {
            }
           
            // Finally, uninit CDCI
            try
            {
                // Shared cleanup for every path that did not return earlier, including exceptions
                // thrown after the handle was obtained.
                if (handle != (IntPtr)0)
                {
                    // Unselect device by option
                    Win32Helper.CDCI_SetTargetOptionAsUInteger32(handle, (UInt16)0, (UInt32)CDCI_OPT_ID.CDCI_OPT_TARGET_UNSELECT, 0, 3000);
                    Win32Helper.CDCI_Uninitialize(handle);
                }
            }
            catch
            {
            }
            return false;
        }


       /// <summary>
       /// Finds a page address, then reads a 3-byte key 18 past it and packs that key into
       /// packRatID. Every read passes 3 in the position where getCDCIFWInfo passes
       /// BANK_SEL_REGISTER_ADDR. Any failed read returns false and leaves packRatID unchanged.
       /// </summary>
       private static bool getPackRatID(IntPtr handle, ref uint packRatID)
       {
            try
            {
                UInt16 nRegAddr = 0;
                UInt32 nCount = 6;
                UInt32 nResult = 0;
                byte[] data = new byte[nCount];

                // Find the first page with a valid GUID
                UInt16 i = 0xE9; 
                // Probes 0xE9, 0xE3, 0xDD, 0xD7, 0xD1, 0xCB and 0xC5, seven 6-byte reads in all;
                // 0xBF fails the test and ends the loop.
                while (i > 0xC0)
                {
                    if (Win32Helper.CDCI_ReadRegister8DataAddressMode(handle, (UInt16)0, (UInt16)0, 3, (ushort)i, data, 6, ref nResult, 3000) != 0)
                    {
                         return false;
                    }
                    if (data[5] == 1)  // 6rth byte is Guid Find Indicator.  1 = found, 0 = not found
                    {
                        nRegAddr = (UInt16)data[0]; //  1rst byte of data is page address
                        break;
                    }
                    i = (UInt16)(i - 6);   // Page addresses are read in 6 increments
                }
                // Obtain pack rating key from address XX.12
                nCount = 3;
                byte[] data2 = new byte[3]; //PackRatingKey= data2[2] data2[1] data2[0];
                // If no probe found the indicator, nRegAddr is still 0 and the key is read from
                // address 18 (0x12).
                nRegAddr = (ushort)(nRegAddr + 18);
                if (Win32Helper.CDCI_ReadRegister8DataAddressMode(handle, (UInt16)0, (UInt16)0, 3, (ushort)nRegAddr, data2, 3, ref nResult, 3000) != 0)
                {
                    return false;
                }
                // Create pack rating id
                packRatID = ((uint)data2[2] << 16) | ((uint)data2[1] << 8) | (uint)data2[0];
                return true;
            }
            catch
            {
                return false;
            }
       }       
    }
}
