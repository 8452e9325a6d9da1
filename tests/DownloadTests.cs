using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrisaRix.Core;
using PrisaRix.Core.WCF;
using Xunit;

namespace PrisaRix.Tests
{
    public class DownloadTests : IDisposable
    {
        public void Dispose()
        {
            DownloadHelpers.Slow(null);
        }

        [Fact]
        public void DownloadOfBothGivesDownloadingProgressThenDownloadedWithBothFiles()
        {
            var catalog = DownloadHelpers.TwoUpdates();
            catalog.Serve();
            // About 20 s per package, so the controller logs progress (every 30 s) during the second.
            DownloadHelpers.Slow(256);
            using (var service = new ServiceRunner())
            {
                service.Start();
                using (var client = DownloadHelpers.Scan(service))
                {
                    client.Run("download", () => "all");
                    // Downloading has to be seen before Downloaded; the 120 s wait allows for both
                    // packages at 256 bytes per second.
                    ServiceRunner.WaitForCallback(client, "SetAppStateData Downloading");
                    ServiceRunner.WaitForCallback(client, "SetAppStateData Downloaded", 120);
                    var status = client.Session.RequestApplicationStatus();
                    Assert.Equal(AppState.Downloaded, status.AppState);
                    Assert.All(status.Updates, u => Assert.Equal(UpdateStatus.Downloaded, u.Status));
                    // Drivers go under Downloads/{Type}/{Title}/ and apps under APP/{Title}/;
                    // slashes are unified so the comparison holds on either separator.
                    Assert.Equal(new[] { Path.Combine(k.File.DownloadsPath, "Network", "Intel Wi-Fi 6E AX211 Driver", "Intel-WiFi_WIFI23_WIN_23.20.0.3_A05.EXE"), DownloadHelpers.AppPath }
                        .Select(p => p.Replace('\\', '/')), status.Updates.Select(u => u.LocalPath.Replace('\\', '/')));
                    // TwoUpdates gives both packages the same bytes, so the app's bytes check both
                    // files.
                    Assert.All(status.Updates, u => Assert.Equal(catalog.Apps[0].Bytes, File.ReadAllBytes(u.LocalPath)));
                    // Which package is in flight when the 30 s progress line is logged depends on
                    // timing, so either ID matches.
                    Assert.Matches(@"PID:(WIFI23|APP1) is \d+% downloaded \[Transferring\]", service.Log());
                }
            }
        }

        [Theory]
        [InlineData("unsigned", -5)]
        [InlineData("other signer", -5)]
        [InlineData("checksum", -4)]
        [InlineData("size", -100)]
        [InlineData("folder in its place", -6)]
        public void AnInvalidFileEndsAsDownloadFailedRemovedAndDeleted(string fault, int exitCode)
        {
            var catalog = DownloadHelpers.TwoUpdates();
            // "unsigned" builds the app package with no signer, and "other signer" uses
            // PackageHelpers.OtherSigner; both end with exit code -5.
            if (fault == "unsigned" || fault == "other signer")
                catalog.Apps[0].Bytes = PackageHelpers.Build(0, Path.Combine(StandIns.Root, "record.txt"), null, fault == "unsigned" ? null : PackageHelpers.OtherSigner).Bytes;
            catalog.Serve();
            // The checksum and size faults edit Apps.xml after Serve. The served bytes stay as
            // they were while the catalog disagrees: 64 'A's is well-formed SHA-256 hex that does
            // not match, and FileSize is one more than the real length.
            if (fault == "checksum")
                DownloadHelpers.SetAppAttribute("FileChecksum", new string('A', 64));
            if (fault == "size")
                DownloadHelpers.SetAppAttribute("FileSize", (catalog.Apps[0].Bytes.Length + 1).ToString());
            // A directory at the app's target path keeps the transfer from writing its file.
            if (fault == "folder in its place")
                Directory.CreateDirectory(DownloadHelpers.AppPath);
            // Clears the recorded telemetry so the Single below finds only this run's
            // DownloadFailed event.
            StandIns.ClearTelemetry();
            using (var service = new ServiceRunner())
            {
                service.Start();
                using (var client = DownloadHelpers.Scan(service))
                {
                    client.Run("download", () => "all");
                    // Only the Wi-Fi driver reaches Downloaded, and the status list afterwards no
                    // longer holds the app.
                    ServiceRunner.WaitForCallback(client, "SetAppStateData Downloaded [Intel Wi-Fi 6E AX211 Driver Downloaded]", 120);
                    var failed = StandIns.Telemetry("DownloadFailed").Select(StandIns.Parse)
                        .Select(e => (Dictionary<string, object>)e["query"]).Single(q => (string)q["eventTypeName"] == "DownloadFailed");
                    Assert.Equal("Torritix Power Manager", failed["itemName"]);
                    // The exit code is recorded as text, hence ToString.
                    Assert.Equal(exitCode.ToString(), failed["exitCode"]);
                    Assert.Equal(new[] { "Intel Wi-Fi 6E AX211 Driver" }, client.Session.RequestApplicationStatus().Updates.Select(u => u.Name));
                    Assert.False(File.Exists(DownloadHelpers.AppPath));
                    // The transfer could not be completed into its file: the job is reported failed.
                    if (fault == "folder in its place")
                        Assert.Contains(DownloadHelpers.AppFile + "'. Reason:", service.Log());
                }
            }
        }

        [Fact]
        public void AFileAlreadyPresentAndValidIsNotDownloadedAgain()
        {
            var catalog = DownloadHelpers.TwoUpdates();
            catalog.Serve();
            // The valid app file is in place before the service starts and scans.
            Directory.CreateDirectory(Path.GetDirectoryName(DownloadHelpers.AppPath));
            File.WriteAllBytes(DownloadHelpers.AppPath, catalog.Apps[0].Bytes);
            using (var service = new ServiceRunner())
            {
                service.Start();
                using (var client = DownloadHelpers.Scan(service))
                {
                    // The count is taken after the scan, so only requests made by the download
                    // step could change it.
                    int gets = DownloadHelpers.Gets(DownloadHelpers.AppFile);
                    client.Run("download", () => "all");
                    ServiceRunner.WaitForCallback(client, "SetAppStateData Downloaded [Intel Wi-Fi 6E AX211 Driver Downloaded, Torritix Power Manager Downloaded]", 120);
                    Assert.Contains("File already exists for APP1, Torritix Power Manager and is valid", service.Log());
                    Assert.Equal(gets, DownloadHelpers.Gets(DownloadHelpers.AppFile));
                }
            }
        }

        [Fact]
        public void CancelDuringATransferCancelsTheJobAndBringsCancelling()
        {
            DownloadHelpers.TwoUpdates().Serve();
            // At 100 bytes per second, the Wi-Fi transfer is still running when the test acts on
            // it.
            DownloadHelpers.Slow(100);
            using (var service = new ServiceRunner())
            {
                service.Start();
                using (var client = DownloadHelpers.Scan(service))
                {
                    // StartTransfer returns once both jobs exist and the Wi-Fi package has been
                    // requested, so the cancel meets a running transfer.
                    DownloadHelpers.StartTransfer(service, client);
                    client.Run("cancel", null);
                    ServiceRunner.WaitForCallback(client, "SetAppStateData Cancelling");
                    Assert.Contains("Deleting BITS job for PID:WIFI23", service.Log());
                    Assert.Contains("Deleting BITS job for PID:APP1", service.Log());
                    // No job files remain in the BITS directory and no files under Downloads.
                    Assert.Empty(Directory.GetFiles(DownloadHelpers.BitsDir, "*.job"));
                    Assert.Empty(Directory.GetFiles(k.File.DownloadsPath, "*", SearchOption.AllDirectories));
                }
            }
        }

        [Fact]
        public void AServiceStoppedDuringATransferPicksTheJobUpWhenStarted()
        {
            var catalog = DownloadHelpers.TwoUpdates();
            catalog.Serve();
            DownloadHelpers.Slow(100);
            using (var service = new ServiceRunner())
            {
                service.Start();
                using (var client = DownloadHelpers.Scan(service))
                {
                    DownloadHelpers.StartTransfer(service, client);
                }
                // Stopping mid-transfer must leave the job file behind for the next start to pick
                // up.
                service.Stop();
                Assert.DoesNotContain("PID:WIFI23 download complete", service.Log());
                Assert.NotEmpty(Directory.GetFiles(DownloadHelpers.BitsDir, "*.job"));
                // Full speed again so the picked-up transfer finishes quickly.
                DownloadHelpers.Slow(null);
                service.Start(null);
                // The restarted service finds the saved job, starts the Wi-Fi download again, and
                // logs its completion.
                string log = service.WaitForLog("PID:WIFI23 download complete");
                Assert.Contains("Found job DID:", log);
                Assert.Contains("Starting download of PID:WIFI23", log);
                // The completed file must equal the bytes the server offered.
                Assert.Equal(catalog.Drivers[0].Bytes, File.ReadAllBytes(Path.Combine(k.File.DownloadsPath, "Network", "Intel Wi-Fi 6E AX211 Driver", "Intel-WiFi_WIFI23_WIN_23.20.0.3_A05.EXE")));
            }
        }
    }
}
