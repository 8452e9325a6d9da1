using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace PrisaRix.Core
{
    /// <summary>
    /// Registy helper class.
    /// </summary>
    /// <remarks>
    /// <para><b>NOTE:</b> For MOST settings, you should be able to use this class.  However,
    /// for Username specific information or HKEY_CURRENT_USER settings, it may be necessary to
    /// use a native RegistryKey object. 
    /// </para>
    /// 
    /// <b>Security Matters</b>
    /// <para>Security is a problem when Appmon services is running under 'Local System' and Appmon 
    /// UI (or tasks) are running under a different user.  Appmon code will nearly always be running 
    /// as Local System so any UI settings that must be acessed by end users or the service must be 
    /// stored in HKLM or HKUsers.
    /// </para>
    /// 
    /// <para><b>Registry Hives:</b>
    /// <ul>
    /// <li><b>HKEY_CURRENT_USER</b> - Cannot be used with Local System becasue it resolves to the
    /// HKEY_USERS\.Default\Software\TORRITIX\Appmon. It will only work if AppMon services are 
    /// running under a speific user.</li>
    /// 
    /// <li><b>HKEY_LOCAL_MACHINE</b> - All information should normally be here because the Appmon
    /// service will always be running under "Local System".</li>
    /// </ul>
    /// </para>
    /// </remarks>
    public class RegistryHelper
    {
        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern bool OOBEComplete(ref IntPtr oobeCompleteResult);

        // Set the 'default' basekey and subkey values.  These values
        // allow us to skip specifying the baseKey and subKey on the
        // Settings and Get methods.
        static readonly RegistryKey DefaultBaseKey = Registry.LocalMachine;
        /// <summary>
        /// Every default setting lives under
        /// HKLM\SOFTWARE\&lt;Manufacturer&gt;\&lt;ApplicationName&gt;.
        /// </summary>
        static readonly string DefaultSubKey = String.Format(@"SOFTWARE\{0}\{1}", k.Registry.Manufacturer, k.Registry.ApplicationName);
        static readonly log4net.ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Ensures that the default registry key exists.
        /// </summary>
        static void EnsureDefaultSubKeyExists()
        {
            // The read-only open is tried first, so users without write access still succeed when
            // the key already exists. Creation failures are only logged.
            try
            {
                // Check if the subkey exists.
                using (RegistryKey subKey = DefaultBaseKey.OpenSubKey(DefaultSubKey))
                {
                    // If subKey is not null, the key must exist
                    // so return.
                    if (subKey != null)
                        return;
                }

                // If we got here, the subkey must not exist, so we must
                // check again with write permissions...
                using (RegistryKey subKey = DefaultBaseKey.OpenSubKey(DefaultSubKey, true))
                {
                    // If the key is still null, create it.
                    if (subKey == null)
                        DefaultBaseKey.CreateSubKey(DefaultSubKey).Close();
                }
            }
            catch (Exception ex)
            {
                string msg = String.Format("Error ensuring that default registry settings key exists: {0} (user: {1})", ex.Message, Environment.UserName);
                Log.Error(msg, ex);
            }
        }

        /// <summary>
        /// Determines whether a setting exists in the default 'local machine' reg key.
        /// </summary>
        /// <param name="settingName">The name of the registry setting..</param>
        /// <returns></returns>
        public static bool SettingExists(string settingName)
        {
            return ValueExists(DefaultBaseKey, DefaultSubKey, settingName);
        }

        /// <summary>
        /// Save a setting to the registry (a string value).
        /// </summary>
        /// <param name="settingName">The name of the registry setting</param>
        /// <param name="settingValue">The value of the registry seting.</param>
        public static void SaveSetting(string settingName, string settingValue)
        {
            EnsureDefaultSubKeyExists();
            // If the user cannot write to HKLM, OpenSubKey returns null. SetValue then throws
            // inside the try, and the setting is silently not saved apart from the log entry.
            using (RegistryKey subKey = DefaultBaseKey.OpenSubKey(DefaultSubKey, true))
            {
                try
                {
                    subKey.SetValue(settingName, settingValue, RegistryValueKind.String);
                }
                catch (Exception e) { Log.ErrorFormat("Error saving setting: {0} {1}", e.Message, e.StackTrace); }
            }
        }

        /// <summary>
        /// Save a setting to the registry (an integer value).
        /// </summary>
        /// <param name="settingName">The name of the registry setting</param>
        /// <param name="settingValue">The default integer imalue of the registry
        /// seting.</param>
        public static void SaveSetting(string settingName, int settingValue)
        {
            EnsureDefaultSubKeyExists();
            using (RegistryKey subKey = DefaultBaseKey.OpenSubKey(DefaultSubKey, true))
            {
                try
                {
                    subKey.SetValue(settingName, settingValue, RegistryValueKind.DWord);
                }
                catch (Exception e) { Log.ErrorFormat("Error saving setting: {0} {1}", e.Message, e.StackTrace); }
            }
        }

        /// <summary>
        /// Save a setting to the registry (a DateTime value).
        /// </summary>
        /// <param name="settingName">The name of the registry setting</param>
        /// <param name="settingValue">The default DateTime imalue of the registry
        /// seting.</param>
        public static void SaveSetting(string settingName, DateTime settingValue)
        {
            EnsureDefaultSubKeyExists();
            using (RegistryKey subKey = DefaultBaseKey.OpenSubKey(DefaultSubKey, true))
            {
                try
                {
                    // Only the date part is kept, in the format GetSetting(string, DateTime)
                    // expects. For example, 5 March 2024 is stored as "20240305".
                    subKey.SetValue(settingName, settingValue.ToString("yyyyMMdd"), RegistryValueKind.String);
                }
                catch (Exception e) { Log.ErrorFormat("Error saving setting: {0} {1}", e.Message, e.StackTrace); }
            }
        }

        /// <summary>
        /// Gets a setting from the registry (a string value)
        /// </summary>
        /// <param name="settingName">The name of the registry setting</param>
        /// <param name="defaultValue">The default value of the registry seting.</param>
        public static string GetSetting(string settingName, string defaultValue)
        {
            EnsureDefaultSubKeyExists();

            // return defaultValue if defaultValue is null...
            if (defaultValue == null)
                defaultValue = "";

            // Open the default subkey.
            using (RegistryKey subKey = DefaultBaseKey.OpenSubKey(DefaultSubKey))
            {
                try
                {
                    // If it's not null, get the setting.
                    if (subKey != null)
                    {
                        // A value stored as a non-string kind makes this cast throw, and the
                        // default is then returned.
                        string val = (string)subKey.GetValue(settingName);
                        if (val != null)
                            return val;
                    }
                }
                catch (Exception ex)
                {
                    Log.WarnFormat("Unable to retrieving setting '{0}': {1}", settingName, ex.Message);
                }
            }

            // If we get here, the key must not exist, so return the default.
            return defaultValue;
        }

        /// <summary>
        /// Gets a setting from the registry (an Integer value)
        /// </summary>
        /// <param name="settingName">The name of the registry setting</param>
        /// <param name="defaultValue">The default integer value of the registry seting.</param>
        public static int GetSetting(string settingName, int defaultValue)
        {
            EnsureDefaultSubKeyExists();

            // Open the default subkey.
            using (RegistryKey subKey = DefaultBaseKey.OpenSubKey(DefaultSubKey))
            {
                try
                {
                    // If it's not null, get the setting.
                    if (subKey != null)
                    {
                        // The default is used when the value is missing. A non-DWORD value throws
                        // and also falls back to the default.
                        return (int)subKey.GetValue(settingName, defaultValue);
                    }
                }
                catch (Exception ex)
                {
                    Log.WarnFormat("Unable to retrieving setting '{0}': {1}", settingName, ex.Message);
                }
            }

            // If we get here, the key must not exist, so return the default.
            return defaultValue;
        }

        /// <summary>
        /// Gets a setting from the registry (a DateTime value)
        /// </summary>
        /// <param name="settingName">The name of the registry setting</param>
        /// <param name="defaultValue">The default DateTime value of the registry seting.</param>
        public static DateTime GetSetting(string settingName, DateTime defaultValue)
        {
            EnsureDefaultSubKeyExists();

            // Open the default subkey.
            using (RegistryKey subKey = DefaultBaseKey.OpenSubKey(DefaultSubKey))
            {
                try
                {
                    // If it's not null, get the setting.
                    if (subKey != null)
                    {
                        // A missing value gives null, and Substring then throws, so a missing or
                        // malformed value returns defaultValue through the catch.
                        string dateString = (string)subKey.GetValue(settingName);

                        int year = Int32.Parse(dateString.Substring(0, 4));
                        int month = Int32.Parse(dateString.Substring(4, 2));
                        int day = Int32.Parse(dateString.Substring(6, 2));
                        return new DateTime(year, month, day);
                    }
                }
                catch (Exception ex)
                {
                    Log.WarnFormat("Error retrieving setting '{0}': {1}", settingName, ex.Message);
                }
            }

            // If we get here, the key must not exist, so return the default.
            return defaultValue;
        }

        /// <summary>
        /// Gets a value from an arbitrary location in the registry.  
        /// </summary>
        /// <param name="baseKey">The registry base key to look in (Registry.LocalMachine, for example).</param>
        /// <param name="subKey">The sub-key to look at (including any subsequently nested subkeys).  For example;
        /// "SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State" or "SYSTEM\Setup"</param>
        /// <param name="valueName">The name of the registry value (for example: ImageState or OOBEInProgress).</param>
        /// <returns>An object or NULL if the registry value doesn't exit.</returns>
        public static object GetValue(RegistryKey baseKey, string subKey, string valueName)
        {
            using (RegistryKey key = baseKey.OpenSubKey(subKey))
            {
                try
                {
                    if (key != null)
                        return key.GetValue(valueName);
                }
                catch (Exception ex)
                {
                    Log.Error("Error retrieving registry value.", ex);
                }
            }
            return null;
        }

        public static object GetValue(string key, string valueName)
        {
            try
            {
                // The 64-bit view is tried first, then the 32-bit view. Each view returns null
                // when the key is absent.
                var cKey = RegistryFake4.GetKeyFromKeyName(key, RegistryFake4.RegistryView.Registry64, false) ??
                           RegistryFake4.GetKeyFromKeyName(key, RegistryFake4.RegistryView.Registry32, false);

                if (cKey != null)
                {
                    return cKey.GetValue(valueName);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error retrieving registry value.", ex);
            }
            return null;
        }

                ///<summary>
        /// Determines whether a reg key value exists.
        /// </summary>
        /// <param name="baseKey">registry base key (e.g. ..LocalMachine)</param>
        /// <param name="subKey">Registry subKey to look at.</param>
        /// <param name="valueName">The value (entry) we're looking for</param>
        /// <returns>true if the value exits, otherwise false.</returns>
        public static bool ValueExists(RegistryKey baseKey, string subKey, string valueName)
        {
            using (var regKey = baseKey.OpenSubKey(subKey))
            {
                if (regKey != null)
                {
                    object tryVal = regKey.GetValue(valueName);
                    if (tryVal != null)
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Gets all subkeys within a given subkey.
        /// </summary>
        /// <param name="subKey"></param>
        /// <returns></returns>
        public static List<RegistryKey> GetSubKeyNames(string subKey)
        {
            EnsureDefaultSubKeyExists();
            var Subkeys = new List<RegistryKey>();

            // Open the default subkey.
            using (RegistryKey DefaultKey = DefaultBaseKey.OpenSubKey(DefaultSubKey))
            {
                try
                {
                    // If it's not null, get the setting.
                    if (DefaultKey != null)
                    {
                        // A missing child key makes keys null, and the foreach throws. The method
                        // then returns null, not an empty list. The caller owns and must dispose
                        // the returned keys.
                        using (RegistryKey keys = DefaultKey.OpenSubKey(subKey))
                        {
                            foreach (var currentKey in keys.GetSubKeyNames())
                                Subkeys.Add(keys.OpenSubKey(currentKey));
                            return Subkeys;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WarnFormat("Unable to get subkey Names for '{0}'", subKey, ex.Message);
                }

                // If we get here, the key must not exist, so return the default.
                return null;
            }
        }
        /// <summary>
        /// Check to see if the system is in ImageState "Audit"
        /// </summary>
        /// <returns>True = Audit Mode, False = NOT Audit Mode</returns>
        public static bool SystemIsInAuditMode()
        {
            object imageStateVal = RegistryHelper.GetValue(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State", "ImageState");
            if (imageStateVal != null)
                Log.Info("imageStateVal = " + (string)imageStateVal);

            // A missing ImageState counts as audit mode. Only an exact "IMAGE_STATE_COMPLETE" is
            // treated as not audit.
            if (imageStateVal == null || (string)imageStateVal != "IMAGE_STATE_COMPLETE")
                return true;

            return false;
        }

        /// <summary>
        /// Use an API to determine if we're in OOBEMode
        /// NOTE: RDeployer for example checks the registry, OOBEInProgress, but this isn't always correct,
        /// so instead it was recommended by MS that we use a new Win7 API, OOBEComplete to determine if
        /// we're in the "Out Of Box Experience". See http://msdn.microsoft.com/en-us/library/ms648448(v=vs.85).aspx
        /// </summary>
        /// <returns></returns>
        public static bool SystemOobeIsInProgress()
        {
            // Windows 7 and Windows 8 are checked through the OOBEInProgress registry value;
            // other Windows OSes use the OOBEComplete API.
            string osVersion = MiscUtils.GetTorritixOsVersionWithoutArch();
            // Any OS other than W7 or W8 uses the API path, including names this code does not
            // recognise.
            if (osVersion != "W7" && osVersion != "W8") //W7 for Windows 7, W8 for Windows 8
            {
                Log.InfoFormat("The OS is {0} so using OOBEComplete API", osVersion);
                IntPtr isOobeCompleteResult = IntPtr.Zero;

                // The boolean return is ignored. If the call fails, the result stays zero, and
                // that is read as OOBE in progress.
                bool retVal = RegistryHelper.OOBEComplete(ref isOobeCompleteResult);

                Log.Info("isOobeCompleteResult : " + isOobeCompleteResult.ToInt32());

                if (isOobeCompleteResult.ToInt32() == 0)
                    return true;
            }
            else
            {
                // If Windows 7 or Windows 8 OS
                Log.InfoFormat("The OS is {0}, so using OOBEInProgress registry value", osVersion);
                object oobeInProgressVal = RegistryHelper.GetValue(Microsoft.Win32.Registry.LocalMachine, @"SYSTEM\Setup", "OOBEInProgress");
                if (oobeInProgressVal != null)
                    Log.Info("oobeInProgressVal = " + (int)oobeInProgressVal);

                // The cast assumes a DWORD. Any other type throws here, and nothing in this method
                // catches it.
                if (oobeInProgressVal != null && (int)oobeInProgressVal == 1)
                    return true;
            }

            return false;
        }
    }
}
