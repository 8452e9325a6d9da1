using System;
using System.Net;
using System.IO;
using System.Management;
using Microsoft.Win32;
using System.Security.Principal;

namespace PrisaRix.Core
{
    /// <summary>
    /// Diagnostic helpers for the internet connection state and the logged-on user's proxy
    /// settings. They are usable from a service running as Local System.
    /// </summary>
    public class NetworkUtils
    {
        /// <summary>
        /// These are the WinINet INTERNET_CONNECTION_* and INTERNET_RAS_INSTALLED bit values
        /// returned by InternetGetConnectedState.
        /// </summary>
        private const int InternetConnectionModem = 0x01;

        private const int InternetConnectionLan = 0x02;

        private const int InternetConnectionProxy = 0x04;

        private const int InternetConnectionOffline = 0x20;

        private const int InternetConnectionConfigured = 0x40;

        private const int InternetRasInstalled = 0x10;

        public static string GetInternetStateDescription()
        {
            int flags;
            // The flags are decoded even when the call returns false, because the offline and
            // configured bits are still useful then.
            bool connected = Win32Helper.InternetGetConnectedState(out flags, 0);

            bool configured = ((flags & InternetConnectionConfigured) != 0);

            bool offline = ((flags & InternetConnectionOffline) != 0);

            bool modem = ((flags & InternetConnectionModem) != 0);

            bool lan = ((flags & InternetConnectionLan) != 0);

            bool proxy = ((flags & InternetConnectionProxy) != 0);

            bool ras = ((flags & InternetRasInstalled) != 0);

            // Concatenating onto null treats it as empty, so the first append yields just
            // "Connected; " or "Not Connected; ".
            string returnString = null;

            if (connected == true)
                returnString += "Connected; ";
            else
                returnString += "Not Connected; ";

            if (configured == true)
                returnString += "Configured; ";
            else
                returnString += "Not Configured; ";

            if (offline == true)
                returnString += "Offline; ";
            else
                returnString += "Not Offline; ";

            if (modem == true)
                returnString += "Modem Connected; ";
            else
                returnString += "Modem not Connected; ";

            if (lan == true)
                returnString += "LAN Connected; ";
            else
                returnString += "LAN not Connected; ";

            if (proxy == true)
                returnString += "Proxied; ";
            else
                returnString += "No Proxy; ";

            if (ras == true)
                returnString += "RAS.";
            else
                returnString += "No RAS.";

            return returnString;
        }

        /// <summary>
        /// Every method in this class logs to the service log, even when the class is called from
        /// the tray app.
        /// </summary>
        static readonly log4net.ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Returns the proxy the system would use for pingUrl, or null when the URL bypasses the
        /// proxy or when any error occurs.
        /// </summary>
        public static Uri GetSystemProxy(string pingUrl = "https://updater.vendor.example/noauth/pingURL")
        {
            try
            {
                Uri testUri = new Uri(pingUrl);

                IWebProxy webProxy = WebRequest.GetSystemWebProxy();
                // IsBypassed is checked first because GetProxy returns the target URI itself when
                // no proxy applies.
                bool bypassed = webProxy.IsBypassed(testUri);

                // if the url is bypassed, which means no proxy will be used, return null
                // otherwise, return the proxy Uri.
                if (!bypassed)
                {
                    return webProxy.GetProxy(testUri);
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Exception getting getSystemProxy: {0}", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Downloads the content at the given URL as a string.
        /// </summary>
        /// <returns></returns>
        public static string GetStringFromUrl(string url)
        {
            using (var webClient = new PrisaRixWebClient(null))
            {
                return webClient.DownloadString(url);
            }
        }

        public static bool IsProxyEnabled()
        {
            try
            {
                // The value is read from HKEY_USERS under the desktop user's SID, because HKCU
                // under Local System is not the user's hive.
                string userSID = getUserSID();
                if (userSID != "")
                {

                    string IESettingsKey = userSID + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
                    Log.DebugFormat("Opening {0}", IESettingsKey);
                    RegistryKey rk;

                    rk = Registry.Users.OpenSubKey(IESettingsKey);
                    if (rk != null)
                    {
                        // A non-DWORD ProxyEnable value makes this cast throw, and the method then
                        // reports false.
                        int retval = (int)rk.GetValue("ProxyEnable", 0);
                        Log.DebugFormat(" ProxyEnable: {0}", retval);
                        rk.Close();
                        if (retval == 1)
                            return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Exception getting ProxyEnable: {0}", ex.Message);
            }
            return false;
        }


        // I haven't been able to find any documentation on the IE 'ProxyServer' value 
        // but from testing it appears to be semi-colon delimited string representing
        // the HTTP and/or HTTPS proxies - optionally prefixed with 'http=' (or 'https=').
        // Examples: 
        //      "http=proxy.localhost.domain:8080;https=proxy.localhost.domain:8080"
        //      "127.0.0.1:8888
        // This method returns a string that's formatted for BITS to use.
        // For eample:
        //     "http=http://proxy.localhost.domain:8080 https=http://proxy.localhost.domain:8080"
        //
        public static string GetBitsFormatedProxyServer()
        {
            // Returns "" when there is no proxy, the user SID cannot be found, or an error occurs.
            string proxyServerString = "";
            try
            {
                string proxyServer = GetProxyServer();
                if (proxyServer != "")
                {
                    // Parse the given proxy server into an array of strings
                    // delimited by semicolons.
                    string[] proxies = proxyServer.Split(';');

                    // For each string in the array, check for http= and https=
                    foreach (var proxy in proxies)
                    {

                        int index = 0;
                        // "https=" does not contain "http=", so an entry is never matched by both
                        // checks. The Replace calls are case-sensitive even though the match is
                        // not, so "HTTP=" gets no scheme added.
                        if ((index = proxy.ToLower().IndexOf("http=")) > -1)
                        {
                            // If we already put HTTP in the string, add a space
                            // separator first.
                            if (proxyServerString != "") proxyServerString += " ";
                            proxyServerString += proxy.Replace("http=", "http=http://");
                        }

                        if ((index = proxy.ToLower().IndexOf("https=")) > -1)
                        {
                            // If we already put HTTPS in the string, add a space
                            // separator first.
                            if (proxyServerString != "") proxyServerString += " ";
                            proxyServerString += proxy.Replace("https=", "https=http://");
                        }
                    }

                    // if prefixed http=, https= neither was found, then there's no scheme
                    // specifier in the proxy setting, so prefix both schemes.
                    if (proxyServerString == "") // If we have a ProxyServer without the http= or https= in it. We just use it for everything.
                    {
                        proxyServerString = "http=http://" + proxies[0] + " https=http://" + proxies[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Exception getting ProxyServer: {0}", ex.Message);
            }
            return proxyServerString;
        }

        /// <summary>
        /// Returns the raw ProxyServer value for the desktop user, or "" when it is unset or an
        /// error occurs.
        /// </summary>
        private static string GetProxyServer()
        {
            string proxyServer = "";
            try
            {
                string userSID = getUserSID();
                if (userSID != "")
                {
                    RegistryKey rk;

                    rk = Registry.Users.OpenSubKey(userSID + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings");
                    if (rk != null)
                    {
                        proxyServer = (string)rk.GetValue("ProxyServer", "");
                        rk.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Exception getting ProxyServer: {0}", ex.Message);
            }
            return proxyServer;
        }


        // Obtain sid of directly logged in user which generated a system running under system users context.
        private static string getUserSID()
        {
            string usersid = "";
            var query = new ManagementObjectSearcher("SELECT * FROM Win32_Process");
            foreach (ManagementObject process in query.Get())
            {
                if (process["ExecutablePath"] != null)
                {
                    if (Path.GetFileName(process["ExecutablePath"].ToString()).ToLower() == "explorer.exe")
                    {
                        String[] ownerInfo = new String[2];
                        // GetOwnerSid fills ownerInfo[0] through the WMI out parameter. If it
                        // fails, that slot stays null, and the null != "" test breaks out with a
                        // null SID.
                        process.InvokeMethod("GetOwnerSid", ownerInfo);
                        usersid = ownerInfo[0];
                        if (usersid != "") break;
                    }
                }
            }
            query.Dispose();
            return usersid;
        }
    }
}
