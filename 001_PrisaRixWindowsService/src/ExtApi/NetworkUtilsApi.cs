using System.Linq;
using System.Net.NetworkInformation;
using System.Xml;
using log4net;
using PrisaRix.Core;

namespace PrisaRix.ExtApi
{
    /// <summary>
    /// Connection checks before hidden downloads, and the network part of the system snapshot.
    /// </summary>
    public static class NetworkUtilsApi
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// The WinINet connection state that NetworkUtils also reports.
        /// </summary>
        public static bool IsNetworkConnected()
        {
            int flags;
            return Win32Helper.InternetGetConnectedState(out flags, 0);
        }

        /// <summary>
        /// True when a mobile broadband (WWAN) interface is up, i.e. the connection may be
        /// metered.
        /// </summary>
        public static bool NetworkConnectionIsWwan()
        {
            bool wwan = NetworkInterface.GetAllNetworkInterfaces().Any(nic =>
                nic.OperationalStatus == OperationalStatus.Up &&
                (nic.NetworkInterfaceType == NetworkInterfaceType.Wwanpp || nic.NetworkInterfaceType == NetworkInterfaceType.Wwanpp2));
            Log.DebugFormat("WWAN connection: {0}", wwan);
            return wwan;
        }

        /// <summary>
        /// Adds a NICs element with one NIC element per network interface.
        /// </summary>
        public static void GetNetworkInfo(ref XmlDocument xmlDoc, ref XmlElement parent)
        {
            XmlElement nicsNode = xmlDoc.CreateElement("NICs");
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                XmlElement nicNode = xmlDoc.CreateElement("NIC");
                nicNode.SetAttribute("Name", nic.Name);
                nicNode.SetAttribute("Description", nic.Description);
                nicNode.SetAttribute("Type", nic.NetworkInterfaceType.ToString());
                nicNode.SetAttribute("Status", nic.OperationalStatus.ToString());
                nicNode.SetAttribute("MACAddress", nic.GetPhysicalAddress().ToString());
                nicNode.SetAttribute("IPAddresses", string.Join(",", nic.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString())));
                nicsNode.AppendChild(nicNode);
            }
            parent.AppendChild(nicsNode);
        }
    }
}
