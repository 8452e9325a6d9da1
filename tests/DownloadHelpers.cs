using System.IO;
using System.Linq;
using System.Xml.Linq;
using PrisaRix.Core;
using PrisaRix.Examples;
using Xunit;

namespace PrisaRix.Tests
{
    /// <summary>
    /// The download tests' common steps: the sample catalogs without the BIOS (so the scan lists
    /// two updates, the Wi-Fi driver and the app), a scan through the example client, and the
    /// stand-in server's request log and transfer rate.
    /// </summary>
    public static class DownloadHelpers
    {
        public const string WiFiFile = "Network/Intel-WiFi_WIFI23_WIN_23.20.0.3_A05.EXE";
        public const string AppFile = "Apps/Torritix-Power-Manager_3.1.0.0.exe";
        public static readonly string AppPath = Path.Combine(k.File.DownloadsPath, "APP", "Torritix Power Manager", "Torritix-Power-Manager_3.1.0.0.exe");
        public static readonly string BitsDir = Path.Combine(StandIns.Root, "bits");

        /// <summary>
        /// The sample catalogs with a package signed by Torritix for both updates, the BIOS left
        /// out; the Downloads folder starts empty and the server at full speed.
        /// </summary>
        public static CatalogHelpers.Catalog TwoUpdates()
        {
            var catalog = CatalogHelpers.Sample(PackageHelpers.Build(0, Path.Combine(StandIns.Root, "record.txt")).Bytes);
            catalog.Drivers.RemoveAll(d => d.Type == "BIOS");
            if (Directory.Exists(k.File.DownloadsPath))
                Directory.Delete(k.File.DownloadsPath, true);
            Slow(null);
            return catalog;
        }

        /// <summary>
        /// Gives the app's entry of the served Apps.xml another value of the attribute.
        /// </summary>
        public static void SetAppAttribute(string name, string value)
        {
            string file = Path.Combine(StandIns.Site, "Catalog", "Apps.xml");
            var apps = XDocument.Load(file);
            apps.Descendants("App").Single().SetAttributeValue(name, value);
            apps.Save(file);
        }

        /// <summary>
        /// Connects, scans, and returns the client once the scan lists both updates.
        /// </summary>
        public static TrayClient Scan(ServiceRunner service)
        {
            var client = service.Connect();
            InstallHelpers.Scan(client);
            ServiceRunner.WaitForCallback(client, "SetAppStateData Listed [Intel Wi-Fi 6E AX211 Driver Listed, Torritix Power Manager Listed]", 120);
            return client;
        }

        /// <summary>
        /// The stand-in server sends files at this many bytes per second, or at full speed (null).
        /// </summary>
        public static void Slow(int? bytesPerSecond)
        {
            string file = Path.Combine(StandIns.State, "slow");
            if (bytesPerSecond.HasValue)
                File.WriteAllText(file, bytesPerSecond.ToString());
            else
                File.Delete(file);
        }

        /// <summary>
        /// How many times the stand-in server was asked for the package file.
        /// </summary>
        public static int Gets(string file)
        {
            string log = Path.Combine(StandIns.State, "server.log");
            return File.Exists(log) ? File.ReadAllLines(log).Count(l => l.Contains("GET /Downloads/" + file)) : 0;
        }

        /// <summary>
        /// Starts the download of both updates (after the scan) and waits until both BITS jobs
        /// exist and the Wi-Fi package's transfer has asked the server for it; the app's job
        /// waits for it, as one transfer runs at a time.
        /// </summary>
        public static void StartTransfer(ServiceRunner service, TrayClient client)
        {
            int gets = Gets(WiFiFile);
            client.Run("download", () => "all");
            service.WaitForLog("New MS BITS job created for PID:APP1");
            for (int i = 0; i < 600 && Gets(WiFiFile) <= gets; i++)
                System.Threading.Thread.Sleep(100);
            Assert.True(Gets(WiFiFile) > gets, "The server was never asked for " + WiFiFile);
        }
    }
}
