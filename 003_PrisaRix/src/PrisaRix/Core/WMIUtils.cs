using System;
using System.Management;
using log4net;
using MiviRex;

namespace PrisaRix.Core
{
    /// <summary>
    /// The machine facts that the service checks before offering catalog and BIOS updates, read
    /// through WMI.
    /// </summary>
    public static class WMIUtils
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// The SMBIOS system id as a 4-digit hex string; the same value DeviceInfo reports.
        /// </summary>
        public static string GetPlatformId()
        {
            return DeviceInfo.GetPlatformId();
        }

        /// <summary>
        /// The installed BIOS revision (Win32_BIOS.SMBIOSBIOSVersion), in the form stored as
        /// LastBiosRevInstalled.
        /// </summary>
        public static string GetBiosInformation()
        {
            return DeviceInfo.GetBiosVersion();
        }

        /// <summary>
        /// True when the firmware reports its administrator password as enabled
        /// (Win32_ComputerSystem.AdminPasswordStatus: 0 Disabled, 1 Enabled, 2 Not Implemented,
        /// 3 Unknown). A failed query throws to the caller.
        /// </summary>
        public static bool IsBiosPasswordSet()
        {
            using (var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT AdminPasswordStatus FROM Win32_ComputerSystem"))
            {
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    object status = queryObj["AdminPasswordStatus"];
                    Log.DebugFormat("BIOS AdminPasswordStatus: {0}", status);
                    if (status != null && Convert.ToInt32(status) == 1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
