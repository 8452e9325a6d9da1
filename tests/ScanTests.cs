/*
 * Scan tests check which catalog entries are offered for the sample machine. Some run the whole
 * service and poll through a client, using Poll to wait until the scan ends Idle or Listed. Others
 * call ProductDrivers.GetApplicableUpdates or ProductDevicesDataAdapter in-process against the
 * served catalog, which returns update objects directly. Registry settings a test changes
 * (auto-check, criticality, debug logging) and the WMI_MACHINE_FILE variable are put back in
 * finally blocks, so they do not carry into later tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using PrisaRix.Core;
using PrisaRix.Core.WCF;
using PrisaRix.Examples;
using PrisaRix.WindowsService;
using PrisaRix.WindowsService.Plugin;
using Xunit;

namespace PrisaRix.Tests
{
    public class ScanTests
    {
        [Fact]
        public void PollListsTheOlderDriverTheAbsentAppAndTheNewerBios()
        {
            CatalogHelpers.Sample().Serve();
            using (var service = new ServiceRunner())
            {
                service.Start();
                using (var client = service.Connect())
                {
                    // The session must initialize successfully before any other call.
                    Assert.True(client.Session.Initialize(1, k.WcfAuthKey));
                    // Marking the poll as manual lists the visible updates; the auto-check-off
                    // test below shows them skipped when this is 0.
                    client.Session.SetAppSettingInt(k.ConfigKey.ManualCheckForUpdates, 1);
                    client.Session.PollForUpdates();
                    ServiceRunner.WaitForCallback(client, "SetAppStateData Polling");
                    // The state must pass through Polling and then reach Listed within a limit of
                    // 120.
                    ServiceRunner.WaitForCallback(client, "SetAppStateData Listed", 120);
                    var status = client.Session.RequestApplicationStatus();
                    Assert.Equal(AppState.Listed, status.AppState);
                    // Expected in this order: the older Wi-Fi driver, the app that is not
                    // installed, and the newer BIOS.
                    Assert.Equal(new[] { "Intel Wi-Fi 6E AX211 Driver", "Torritix Power Manager", "Torritix Corvane 5430 System BIOS" },
                        status.Updates.Select(u => u.Name));
                    Assert.All(status.Updates, u => Assert.Equal(UpdateStatus.Listed, u.Status));
                }
            }
        }

        [Theory]
        [InlineData("3.0.0.0", true, "Found update for application 'Torritix Power Manager' from version 3.0.0.0 to version 3.1.0.0")]
        [InlineData("3.1.0.0", false, "Application update for 'Torritix Power Manager' not necessary (installed: 3.1.0.0; available: 3.1.0.0)")]
        public void AnInstalledAppIsListedOnlyWhenOlderThanTheCatalogs(string installed, bool listed, string logged)
        {
            CatalogHelpers.Sample().Serve();
            InstallHelpers.SetInstalled("Torritix Power Manager", installed);
            try
            {
                using (var service = new ServiceRunner())
                {
                    service.Start();
                    using (var client = service.Connect())
                    {
                        Assert.True(client.Session.Initialize(1, k.WcfAuthKey));
                        client.Session.SetAppSettingInt(k.ConfigKey.ManualCheckForUpdates, 1);
                        Assert.Equal(listed, Poll(client).Updates.Any(u => u.Name == "Torritix Power Manager"));
                        Assert.Contains(logged, service.Log());
                    }
                }
            }
            finally
            {
                // Passing null clears the installed app again, even when an assert fails.
                InstallHelpers.SetInstalled("Torritix Power Manager", null);
            }
        }

        [Fact]
        public void WithAutoCheckOffAPollThatIsNotManualLeavesTheVisibleUpdatesOut()
        {
            CatalogHelpers.Sample().Serve();
            // Auto-check off plus a non-manual poll is the case under test; debug logging is on so
            // the skip lines counted below can be found.
            RegistryHelper.SaveSetting(k.ConfigKey.AutoCheckEnabled, 0);
            RegistryHelper.SaveSetting(k.ConfigKey.ManualCheckForUpdates, 0);
            RegistryHelper.SaveSetting(k.ConfigKey.Debug_EnableDebugLogging, 1);
            try
            {
                using (var service = new ServiceRunner())
                {
                    service.Start();
                    using (var client = service.Connect())
                    {
                        Assert.True(client.Session.Initialize(1, k.WcfAuthKey));
                        // Nothing is listed, so the scan ends Idle.
                        Assert.Equal(AppState.Idle, Poll(client).AppState);
                        string log = service.Log();
                        Assert.Contains("3 applicable updates found.", log);
                        // Splitting on the message and subtracting one counts its occurrences:
                        // three found updates give three skip lines, one for each.
                        Assert.Equal(3, log.Split(new[] { "AutoCheck is disabled and this is not manual check for updates, skipping" }, StringSplitOptions.None).Length - 1);
                    }
                }
            }
            finally
            {
                RegistryHelper.SaveSetting(k.ConfigKey.Debug_EnableDebugLogging, 0);
            }
        }

        [Fact]
        public void WithImportanceOneOnlyUrgentUpdatesAreListed()
        {
            var catalog = CatalogHelpers.Sample();
            // With only the app marked Urgent and Criticality 1, the Wi-Fi driver drops out while
            // the app and the BIOS remain.
            catalog.Apps[0].Importance = "Urgent";
            catalog.Serve();
            RegistryHelper.SaveSetting(k.ConfigKey.Criticality, 1);
            try
            {
                // No plug-in adaptors are passed, so only catalog entries are scanned.
                var updates = new ProductDrivers(new List<PluginAdaptor>()).GetApplicableUpdates();
                Assert.Equal(new[] { "Torritix Power Manager", "Torritix Corvane 5430 System BIOS" }, updates.Select(u => u.DisplayName));
            }
            finally
            {
                // Criticality is set back to 2 afterwards.
                RegistryHelper.SaveSetting(k.ConfigKey.Criticality, 2);
            }
        }

        [Fact]
        public void ACatalogWithNothingNewerBringsIdle()
        {
            var catalog = CatalogHelpers.Sample();
            catalog.Drivers[0].Version = "22.200.0.6";
            catalog.Drivers[2].Version = catalog.Drivers[2].TorritixVersion = "1.14.0";
            catalog.Apps.Clear();
            catalog.Serve();
            using (var service = new ServiceRunner())
            {
                service.Start();
                using (var client = service.Connect())
                {
                    Assert.True(client.Session.Initialize(1, k.WcfAuthKey));
                    client.Session.SetAppSettingInt(k.ConfigKey.ManualCheckForUpdates, 1);
                    var status = Poll(client);
                    Assert.Equal(AppState.Idle, status.AppState);
                }
            }
        }

        [Fact]
        public void AProductMatchingNoCatalogEntryIsLoggedAndAppsAreStillListed()
        {
            var catalog = CatalogHelpers.Sample();
            // A catalog system ID that matches no product of the machine leaves the drivers and
            // BIOS out, yet the app is still listed.
            catalog.BiosSysId = "0C11";
            catalog.Serve();
            // The log length before the scan is saved so that only text this scan writes is
            // searched.
            int logStart = File.Exists(ServiceRunner.ServiceLog) ? File.ReadAllText(ServiceRunner.ServiceLog).Length : 0;
            var updates = new ProductDrivers(new List<PluginAdaptor>()).GetApplicableUpdates();
            Assert.Equal(new[] { "Torritix Power Manager" }, updates.Select(u => u.DisplayName));
            string log = File.ReadAllText(ServiceRunner.ServiceLog).Substring(logStart);
            Assert.Contains("Unable to find catalog for systemID: B2C", log);
            Assert.Contains("No catalog found for this platform: Torritix Corvane 5430", log);
        }

        [Fact]
        public void AHiddenUpdateTakesTheHiddenPathAndIsNotListed()
        {
            var catalog = CatalogHelpers.Sample();
            catalog.Apps[0].Hidden = true;
            catalog.Serve();
            RegistryHelper.SaveSetting(k.ConfigKey.AutoCheckEnabled, 1);
            RegistryHelper.SaveSetting(k.ConfigKey.Debug_EnableDebugLogging, 1);
            try
            {
                using (var service = new ServiceRunner())
                {
                    service.Start();
                    using (var client = service.Connect())
                    {
                        Assert.True(client.Session.Initialize(1, k.WcfAuthKey));
                        var status = Poll(client);
                        Assert.Equal(new[] { "Intel Wi-Fi 6E AX211 Driver", "Torritix Corvane 5430 System BIOS" }, status.Updates.Select(u => u.Name));
                        string log = service.Log();
                        Assert.Contains("HU: 1 updates to download/install", log);
                        Assert.Contains("HU: Downloading update 'Torritix Power Manager' (APP1)", log);
                    }
                }
            }
            finally
            {
                RegistryHelper.SaveSetting(k.ConfigKey.AutoCheckEnabled, 0);
                RegistryHelper.SaveSetting(k.ConfigKey.Debug_EnableDebugLogging, 0);
            }
        }

        [Theory]
        [InlineData("1.2", "1.2.0", -1)]
        [InlineData("1.2.0", "1.2", 1)]
        [InlineData("1.2.0", "1.2.0", 0)]
        public void AVersionWithFewerPartsSortsBeforeOneThatExtendsIt(string version, string other, int expected)
        {
            Assert.Equal(expected, new PrisaRix.WindowsService.Scanning.Version(version).CompareTo(new PrisaRix.WindowsService.Scanning.Version(other)));
        }

        [Fact]
        public void ABiosPackageThatFailedToInstallIsNotOfferedAgain()
        {
            var catalog = CatalogHelpers.Sample();
            catalog.Serve();
            InstallHelpers.ForgetInstalls();
            // State is looked up by name through reflection; its Default instance's
            // SuccessfulDUPInstalls is replaced with a list holding the BIOS file with one
            // attempt, and the BIOS must then drop out.
            object state = typeof(InstallationManager).Assembly.GetType("PrisaRix.WindowsService.State").GetProperty("Default").GetValue(null);
            var failed = new FailedInstallList();
            failed.FailedInstalls.Add(new FailedInstallList.FailedInstall { FileName = catalog.Drivers[2].File, NumAttempts = 1 });
            state.GetType().GetProperty("SuccessfulDUPInstalls").SetValue(state, failed);
            try
            {
                var updates = new ProductDrivers(new List<PluginAdaptor>()).GetApplicableUpdates();
                Assert.Equal(new[] { "Intel Wi-Fi 6E AX211 Driver", "Torritix Power Manager" }, updates.Select(u => u.DisplayName));
            }
            finally
            {
                InstallHelpers.ForgetInstalls();
            }
        }

        [Fact]
        public void OfSameNamedAppsForOtherSystemIdsTheOneForAllSystemIdsIsListed()
        {
            var catalog = CatalogHelpers.Sample();
            // The first app is limited to system ID 0A01, and a second app with the same title and
            // no SystemId is added; APP2 must be the only one listed.
            catalog.Apps[0].SystemId = "0A01";
            catalog.Apps.Add(new CatalogHelpers.App
            {
                Id = "APP2", Title = "Torritix Power Manager", Version = "3.1.0.0", File = "Apps/Torritix-Power-Manager_3.1.0.0_All.exe",
                Bytes = Encoding.ASCII.GetBytes("test package APP2\n")
            });
            catalog.Serve();
            var updates = new ProductDrivers(new List<PluginAdaptor>()).GetApplicableUpdates();
            Assert.Equal("APP2", Assert.Single(updates, u => u.DisplayName == "Torritix Power Manager").PackageId);
        }

        [Theory]
        [InlineData("Mivo 7420", "Mivo7420")]
        [InlineData("", "Corvane5430")] // no name to compare: the last product with this system ID
        public void OfSeveralProductsWithThisSystemIdTheBiosNameChoosesTheCatalog(string biosName, string expected)
        {
            CatalogHelpers.Sample().Serve();
            // Products.gz is replaced by two products sharing BiosSysID 0B2C.
            var products = new XElement("Catalog",
                new XElement("Product", new XAttribute("ID", "Mivo7420"), new XAttribute("BiosSysID", "0B2C"), new XAttribute("Name", "Torritix Mivo 7420")),
                new XElement("Product", new XAttribute("ID", "Corvane5430"), new XAttribute("BiosSysID", "0B2C"), new XAttribute("Name", "Torritix Corvane 5430")));
            using (var buffer = new MemoryStream())
            {
                // The GZipStream is closed before ToArray so its final compressed block is written
                // into the buffer.
                using (var gzip = new GZipStream(buffer, CompressionMode.Compress))
                {
                    byte[] xml = Encoding.UTF8.GetBytes(products.ToString());
                    gzip.Write(xml, 0, xml.Length);
                }
                StandIns.Serve("Catalog/Products.gz", buffer.ToArray());
            }
            // "Mivo 7420" appears in the first product's Name, which selects that product.
            Assert.Equal(expected, new ProductDevicesDataAdapter().GetProductCandidate(biosName));
        }

        /// <summary>
        /// A catalog driver for one ID of a device of the sample machine, with a USB Bluetooth
        /// device added (hardware ID with its revision, a class compatible ID), is listed.
        /// </summary>
        [Theory]
        [InlineData(@"USB\VID_8087&PID_0033", "Intel Wireless Bluetooth Driver", "23.10.0.2")] // the USB device's vendor and product
        [InlineData(@"ACPI\PNP0C50", "Torritix Touchpad Driver", "1.3.0.0")] // the touchpad's compatible ID
        public void ADriverForAnIdOfAPresentDeviceIsListed(string pnp, string title, string version)
        {
            var catalog = CatalogHelpers.Sample();
            // The added catalog driver uses the PnP ID of the inline case: the Bluetooth device's
            // hardware ID without its &REV part, or the touchpad's compatible ID.
            catalog.Drivers.Add(new CatalogHelpers.Driver
            {
                Id = "NEW1", Title = title, Version = version, PnP = pnp, File = "Network/New_NEW1_WIN_" + version + "_A01.EXE",
                Bytes = Encoding.ASCII.GetBytes("test package NEW1\n")
            });
            catalog.Serve();
            var machine = XElement.Load(Path.Combine(StandIns.Repo, "stubs", "machine", "torritix-laptop.xml"));
            Func<string, string, string, XElement> property = (name, type, value) => new XElement("Property", new XAttribute("Name", name), new XAttribute("Type", type), value);
            machine.Descendants("Class").Single(c => (string)c.Attribute("Name") == "Win32_PnPSignedDriver").Add(new XElement("Instance",
                property("Description", "string", "Intel(R) Wireless Bluetooth(R)"),
                property("HardWareID", "string", @"USB\VID_8087&PID_0033&REV_0000"),
                property("CompatID", "string", @"USB\Class_E0&SubClass_01&Prot_01"),
                property("DriverVersion", "string", "22.100.0.3"),
                property("DriverDate", "datetime", "20230101000000.******+000")));
            string machineFile = InstallHelpers.NewFile("machine.xml");
            machine.Save(machineFile);
            string sampleMachine = Environment.GetEnvironmentVariable("WMI_MACHINE_FILE");
            // The service reads the machine from this variable; the old value is restored in
            // finally.
            Environment.SetEnvironmentVariable("WMI_MACHINE_FILE", machineFile);
            try
            {
                var updates = new ProductDrivers(new List<PluginAdaptor>()).GetApplicableUpdates();
                Assert.Contains(title, updates.Select(u => u.DisplayName));
            }
            finally
            {
                Environment.SetEnvironmentVariable("WMI_MACHINE_FILE", sampleMachine);
            }
        }

        /// <summary>
        /// Polls as the tray app does and returns the status once the scan has ended.
        /// </summary>
        private static ApplicationStatus Poll(TrayClient client)
        {
            // Old callbacks are cleared so that an earlier Idle or Listed is not taken as the end
            // of this scan.
            lock (client.Callbacks)
                client.Callbacks.Clear();
            client.Session.PollForUpdates();
            ServiceRunner.WaitForCallback(client, "SetAppStateData Polling");
            var sw = Stopwatch.StartNew();
            // Checks every 100 ms for up to 120 seconds for either end state; on timeout the
            // message lists every callback received.
            while (sw.Elapsed.TotalSeconds < 120)
            {
                lock (client.Callbacks)
                    if (client.Callbacks.Any(c => c.StartsWith("SetAppStateData Idle") || c.StartsWith("SetAppStateData Listed")))
                        return client.Session.RequestApplicationStatus();
                Thread.Sleep(100);
            }
            throw new TimeoutException("The scan did not end: " + string.Join(" | ", client.Callbacks));
        }
    }
}
