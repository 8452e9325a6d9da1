/*
 * End-to-end install tests: each test takes the sample catalog, swaps package bytes for programs
 * built by PackageHelpers.Build, serves the catalog, and drives the service through a client to
 * scan, download and install. Each built package appends its arguments to a shared record file and
 * exits with a chosen code. Results are checked three ways: lines in the record file, telemetry
 * gathered through InstallHelpers.Events and StandIns.Telemetry, and settings read back with
 * RegistryHelper. The last test skips the service and drives InstallationManager directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PrisaRix.Core;
using PrisaRix.Core.WCF;
using PrisaRix.WindowsService;
using Xunit;
using UpdateInfo = PrisaRix.Core.Drivers.Models.SystemUpdateInfo.UpdateInfo;

namespace PrisaRix.Tests
{
    public class InstallTests : IDisposable
    {
        /// <summary>
        /// Every package built in this class is given this path, and each run appends one line of
        /// its space-joined arguments, so tests can tell which packages ran and with what command
        /// line.
        /// </summary>
        private readonly string _record = InstallHelpers.NewFile("record.txt");

        /// <summary>
        /// xUnit makes a new instance per test, so this runs before each one: install history is
        /// cleared and collected telemetry emptied, letting Assert.Single on events count only this
        /// test's events.
        /// </summary>
        public InstallTests()
        {
            InstallHelpers.ForgetInstalls();
            StandIns.StartServer();
            StandIns.ClearTelemetry();
        }

        public void Dispose()
        {
            InstallHelpers.ForgetInstalls();
        }

        [Fact]
        public void InstallOfTwoUpdatesRunsBothPackagesWithTheirCatalogArguments()
        {
            var catalog = CatalogHelpers.Sample();
            // One package, exiting 0, backs both the first driver and the first app; the
            // CommandLineArgs set below are what tell their two runs apart in the record file.
            catalog.Drivers[0].Bytes = catalog.Apps[0].Bytes = PackageHelpers.Build(0, _record).Bytes;
            catalog.Serve();
            // Attributes are keyed by package ID; WIFI23 and APP1 are also the IDs the events are
            // queried with below.
            InstallHelpers.SetAttributes(catalog, "WIFI23", "CommandLineArgs", "/s /wifi");
            InstallHelpers.SetAttributes(catalog, "APP1", "CommandLineArgs", "/s /app");
            using (var service = new ServiceRunner())
            {
                service.Start();
                using (var client = service.Connect())
                {
                    // Updates are chosen by comma-separated display names, here both the Wi-Fi
                    // driver and the power manager.
                    InstallHelpers.ScanDownloadAndInstall(client, "Wi-Fi,Power Manager");
                    // The client must also have received an Installing state callback.
                    ServiceRunner.WaitForCallback(client, "SetAppStateData Installing");
                }
            }
            // The two packages may run in either order, so the lines are sorted before comparing;
            // "/s /app" sorts before "/s /wifi".
            Assert.Equal(new[] { "/s /app", "/s /wifi" }, File.ReadAllLines(_record).OrderBy(l => l));
            foreach (string id in new[] { "WIFI23", "APP1" })
            {
                // Exactly one started and one completed event per package, so a duplicated event
                // fails the test.
                Assert.Single(InstallHelpers.Events("InstallationStarted", id));
                Assert.Single(InstallHelpers.Events("InstallationCompleted", id));
            }
        }

        [Fact]
        public void PackageExiting120IsReportedFailedItsLogsUploadedAndPollingSetTo120()
        {
            // The path the package writes its extra log to is also set as AdditionalLogFiles
            // below, giving a second file to upload besides the package's own log.
            string extraLog = InstallHelpers.NewFile("wifi-setup.log");
            var catalog = CatalogHelpers.Sample();
            catalog.Drivers[0].Bytes = PackageHelpers.Build(120, _record, extraLog).Bytes;
            catalog.Serve();
            InstallHelpers.SetAttributes(catalog, "WIFI23", "UploadDUPLog", "Y", "AdditionalLogFiles", extraLog);
            using (var service = new ServiceRunner())
            {
                service.Start();
                using (var client = service.Connect())
                {
                    InstallHelpers.ScanDownloadAndInstall(client, "Wi-Fi");
                }
            }
            // The failure event must carry the exit code as a quoted JSON string value.
            Assert.Contains("\"exitCode\": \"120\"", Assert.Single(InstallHelpers.Events("InstallationFailed", "WIFI23")));
            StandIns.Telemetry("DUPLog", "(WIFI23).log");
            StandIns.Telemetry("DUPLog", Path.GetFileName(extraLog));
            // Each upload event is parsed into nested dictionaries; part fetches a named
            // sub-object such as upload or query.
            var uploads = InstallHelpers.Events("DUPLog", "WIFI23").Select(StandIns.Parse).ToList();
            Func<Dictionary<string, object>, string, Dictionary<string, object>> part = (e, name) => (Dictionary<string, object>)e[name];
            // Backslashes become slashes before taking the file name, so the folder is stripped
            // whichever separator the uploaded name uses; both log names must be present, in any
            // order.
            Assert.Equal(new[] { "(WIFI23).log", Path.GetFileName(extraLog) }.OrderBy(n => n),
                uploads.Select(e => Path.GetFileName(((string)part(e, "upload")["name"]).Replace('\\', '/'))).OrderBy(n => n));
            // For each upload, the size sent must match the fileSize declared in its query; the
            // size is turned into text to compare with the query's string value.
            Assert.All(uploads, e => Assert.Equal(part(e, "upload")["size"].ToString(), part(e, "query")["fileSize"]));
            // The default of 0 makes the check fail when the setting was never written.
            Assert.Equal(120, RegistryHelper.GetSetting(k.ConfigKey.PollingIntervalMinutes, 0));
        }

        [Fact]
        public void FailedPackageIsKeptInTheFailedListAndTheNextStartScansForIt()
        {
            var catalog = CatalogHelpers.Sample();
            // Exit code 1 makes the Wi-Fi install fail, so it lands in the failed list.
            catalog.Drivers[0].Bytes = PackageHelpers.Build(1, _record).Bytes;
            catalog.Serve();
            using (var service = new ServiceRunner())
            {
                service.Start();
                using (var client = service.Connect())
                {
                    InstallHelpers.ScanDownloadAndInstall(client, "Wi-Fi");
                }
                service.Stop();
                // Read between the two runs: one entry, named by the component folder plus the
                // package's file name, with one attempt.
                var failed = Assert.Single(InstallHelpers.FailedInstalls().FailedInstalls);
                Assert.Equal("Network/" + Path.GetFileName(catalog.Drivers[0].File), failed.FileName);
                Assert.Equal(1, failed.NumAttempts);

                // On restart the service must log a poll to retry the failed install. WaitForLog
                // returns the log text, so the second wait, given a longer limit of 120, also
                // checks that the Wi-Fi driver is found again.
                service.Start();
                service.WaitForLog("Executing Poll Request to retry failed install.");
                Assert.Contains("Intel Wi-Fi 6E AX211 Driver driver needs to be updated.", service.WaitForLog("applicable updates found.", 120));
            }
        }

        [Fact]
        public void HiddenUpdateIsDownloadedAndInstalledDuringTheScan()
        {
            var catalog = CatalogHelpers.Sample();
            catalog.Apps[0].Hidden = true;
            catalog.Apps[0].Bytes = PackageHelpers.Build(0, _record).Bytes;
            catalog.Serve();
            // IgnoreAutoCheck marks the app for install during the scan, so only Scan is called
            // here; the "/s /hidden" line in the record file proves it ran.
            InstallHelpers.SetAttributes(catalog, "APP1", "IgnoreAutoCheck", "Y", "CommandLineArgs", "/s /hidden");
            using (var service = new ServiceRunner())
            {
                service.Start();
                using (var client = service.Connect())
                {
                    InstallHelpers.Scan(client);
                    // The hidden app is not among the updates listed to the client.
                    Assert.DoesNotContain(client.LastState.Updates, u => u.Name == "Torritix Power Manager");
                }
            }
            Assert.Equal(new[] { "/s /hidden" }, File.ReadAllLines(_record));
            Assert.Single(InstallHelpers.Events("InstallationStarted", "APP1"));
            Assert.Single(InstallHelpers.Events("InstallationCompleted", "APP1"));
        }

        [Fact]
        public void InstallBiosRunsTheBiosPackageRecordsTheAttemptAndAsksForAReboot()
        {
            string reboots = Path.Combine(StandIns.Root, "reboot.txt");
            // Deleting first lets the Single check below count only the reboot request from this
            // install.
            File.Delete(reboots);
            InstallBios(0);
            Assert.Equal(new[] { "/s" }, File.ReadAllLines(_record));
            // The install leaves an attempted flag of 1, the installed revision 1.15.0 and an
            // attempt count of 1; defaults of 0 and empty make a missing value fail.
            Assert.Equal(1, RegistryHelper.GetSetting(k.ConfigKey.BiosInstallAttempted, 0));
            Assert.Equal("1.15.0", RegistryHelper.GetSetting(k.ConfigKey.LastBiosRevInstalled, ""));
            Assert.Equal(1, RegistryHelper.GetSetting(k.ConfigKey.BiosInstallAttempts, 0));
            Assert.Single(File.ReadAllLines(reboots));
        }

        [Fact]
        public void NextStartReportsBiosUpgradeSuccessfulWhenTheRevisionIsTheInstalledOne()
        {
            InstallBios(0);
            // A machine file reporting 1.15.0, the revision just recorded, means the upgrade took;
            // the default of 1 below makes a missing attempted flag fail.
            using (var service = new ServiceRunner { MachineFile = InstallHelpers.MachineFile("1.15.0") })
            {
                service.Start();
                Assert.Single(StandIns.Telemetry("BIOSUpgradeSuccessful"), l => l.Contains("BIOSUpgradeSuccessful") && l.Contains("1.15.0"));
            }
            Assert.Equal(0, RegistryHelper.GetSetting(k.ConfigKey.BiosInstallAttempted, 1));
        }

        [Fact]
        public void NextStartReportsBiosUpgradeFailureWhenTheRevisionIsUnchanged()
        {
            InstallBios(0);
            // Here the machine still reports 1.14.0, so the restart reports a failure carrying the
            // unchanged revision.
            using (var service = new ServiceRunner { MachineFile = InstallHelpers.MachineFile("1.14.0") })
            {
                service.Start();
                Assert.Single(StandIns.Telemetry("BIOSUpgradeFailure"), l => l.Contains("BIOSUpgradeFailure") && l.Contains("1.14.0"));
            }
        }

        [Fact]
        public void BiosUpdateIsNotOfferedWhileABiosPasswordIsSet()
        {
            CatalogHelpers.Sample().Serve();
            // With adminPasswordStatus 1 in the machine file, the scan lists the driver and the
            // app but not the BIOS.
            using (var service = new ServiceRunner { MachineFile = InstallHelpers.MachineFile(adminPasswordStatus: 1) })
            {
                service.Start();
                using (var client = service.Connect())
                {
                    InstallHelpers.Scan(client);
                    Assert.Equal(new[] { "Intel Wi-Fi 6E AX211 Driver", "Torritix Power Manager" }, client.LastState.Updates.Select(u => u.Name));
                }
            }
        }

        [Fact]
        public void QueuedPackagesRaiseStartedThenCompletedWithTheirResult()
        {
            var events = new List<string>();
            // Handlers may run on another thread, so adds are locked; a completion line holds the
            // ID, the Installed flag and the exit code.
            EventHandler<OnInstallEventArgs> started = (s, e) => { lock (events) events.Add("started " + e.UpdateInfo.PackageId); };
            EventHandler<OnInstallEventArgs> completed = (s, e) => { lock (events) events.Add("completed " + e.UpdateInfo.PackageId + " " + e.Installed + " " + e.ExitCode); };
            // The manager is a shared instance, so the finally block unhooks both handlers and
            // disposes it even when a wait fails.
            var manager = InstallationManager.Instance;
            manager.InstallStarted += started;
            manager.InstallCompleted += completed;
            try
            {
                manager.Initialize();
                manager.QueueForInstall(Package("OK1", 0));
                manager.QueueForInstall(Package("BAD7", 7));
                manager.PingWorkingThread();
                // Polls every 100 ms, at most 600 times (about a minute), until four events have
                // arrived.
                for (int i = 0; i < 600 && events.Count < 4; i++)
                    Thread.Sleep(100);
            }
            finally
            {
                manager.InstallStarted -= started;
                manager.InstallCompleted -= completed;
                manager.Dispose();
            }
            // Packages run one at a time in queue order: OK1 completes before BAD7 starts. Exit 0
            // gives Installed True; exit 7 gives False.
            Assert.Equal(new[] { "started OK1", "completed OK1 True 0", "started BAD7", "completed BAD7 False 7" }, events);
        }

        /// <summary>
        /// Scans, downloads the catalog's BIOS (a package exiting with exitCode) and installs it
        /// with install-bios.
        /// </summary>
        private void InstallBios(int exitCode)
        {
            var catalog = CatalogHelpers.Sample();
            // Drivers[2] is the catalog's BIOS entry, the one the "System BIOS" selection below
            // picks.
            catalog.Drivers[2].Bytes = PackageHelpers.Build(exitCode, _record).Bytes;
            catalog.Serve();
            using (var service = new ServiceRunner())
            {
                service.Start();
                using (var client = service.Connect())
                {
                    InstallHelpers.ScanDownloadAndInstall(client, "System BIOS", bios: true);
                }
            }
        }

        /// <summary>
        /// A silent package in a folder of its own (removed once installed) that exits with exitCode.
        /// </summary>
        private UpdateInfo Package(string id, int exitCode)
        {
            // A silent Network package whose remote path is built from the ID, so the ID shows in
            // each started and completed event.
            var update = new UpdateInfo { PackageId = id, DisplayName = id, ComponentType = "Network", RemoteFilePath = "Network/" + id + ".exe", SilentInstall = true };
            update.LocalPath = Path.Combine(StandIns.Root, "installs", id);
            // The folder LocalDestinationDirectory names is created first so that WriteAllBytes
            // has somewhere to write the package.
            Directory.CreateDirectory(update.LocalDestinationDirectory);
            File.WriteAllBytes(update.LocalPath, PackageHelpers.Build(exitCode, _record).Bytes);
            return update;
        }
    }
}
