/*
 * Plug-in tests: each registers the example plug-in DLL, signed or unsigned, under the plugins
 * registry key. Each then serves a manifest, and optionally a package, through StandIns, starts
 * the service and checks the service log, client callbacks, record file and telemetry. The plug-in
 * writes its own "ExamplePlugin:" lines to the service log, which is how calls to Initialize,
 * DoUpdateCheck, InitiateUpdate, OnError and Cleanup are observed. The constructor deletes files
 * left by earlier tests, and Dispose removes every registration.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PrisaRix.Core;
using Xunit;

namespace PrisaRix.Tests
{
    /// <summary>
    /// The example plug-in (examples/Plugin), signed at test time and registered under the app
    /// key's plugins subkey as its installer would, with its manifest and package served by the
    /// HTTPS stand-in.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Each subkey under this key registers one plug-in by name and DLL location; Dispose
        /// deletes the whole tree.
        /// </summary>
        private const string PluginKey = @"SOFTWARE\" + k.Registry.Manufacturer + @"\" + k.Registry.ApplicationName + @"\plugins";
        private readonly string _record = InstallHelpers.NewFile("record.txt");

        public PluginTests()
        {
            InstallHelpers.ForgetInstalls();
            StandIns.ClearTelemetry();
            CatalogHelpers.Sample().Serve();
            // Removing these means a test that never calls Serve, or serves with exitCode null,
            // finds the manifest or package missing, which the failure tests depend on.
            File.Delete(Path.Combine(StandIns.Site, "Plugin", "manifest.txt"));
            File.Delete(Path.Combine(StandIns.Site, "Plugin", "ExampleTool.exe"));
        }

        public void Dispose()
        {
            // The false argument means no exception when the key does not exist.
            Registry.LocalMachine.DeleteSubKeyTree(PluginKey, false);
            InstallHelpers.ForgetInstalls();
        }

        [Fact]
        public void PluginUpdateIsListedDownloadedAndInstalledThroughThePlugin()
        {
            Register(signed: true);
            // A non-silent manifest makes the plug-in's update listed rather than installed during
            // the scan.
            Serve(silent: false, exitCode: 0);
            using (var service = new ServiceRunner())
            {
                service.Start();
                // The plug-in is initialized with the downloads path.
                Assert.Contains("ExamplePlugin: Initialize " + k.File.DownloadsPath, service.Log());
                using (var client = service.Connect())
                {
                    // The plug-in update ends Installed; the Listed callback shows it fourth,
                    // after the three catalog updates.
                    Assert.Contains("Torritix Example Tool Installed", InstallHelpers.ScanDownloadAndInstall(client, "Example Tool"));
                    Assert.Contains("Intel Wi-Fi 6E AX211 Driver Listed, Torritix Power Manager Listed, Torritix Corvane 5430 System BIOS Listed, Torritix Example Tool Listed",
                        ServiceRunner.WaitForCallback(client, "SetAppStateData Listed"));
                }
                Assert.Contains("ExamplePlugin: InitiateUpdate ran", service.Log());
                service.Stop();
                // Stopping the service must make the plug-in log Cleanup.
                Assert.Contains("ExamplePlugin: Cleanup", service.Log());
            }
            // The package recorded "/s" once, so the install through the plug-in ran it exactly
            // one time.
            Assert.Equal(new[] { "/s" }, File.ReadAllLines(_record));
        }

        [Fact]
        public void SilentPluginUpdateIsInstalledDuringTheScanAndNotListed()
        {
            Register(signed: true);
            Serve(silent: true, exitCode: 0);
            string listed = ScanWithPlugin();
            Assert.DoesNotContain("Example Tool", listed);
            // Each of the four types must appear once as the eventTypeName value; the Where keeps
            // only lines where it is the event's own type.
            foreach (string type in new[] { "PluginHUDownloadAttempt", "PluginHUDownloadSuccessful", "PluginHUInstallAttempt", "PluginHUInstallSuccessful" })
                Assert.Single(StandIns.Telemetry(type).Where(l => l.Contains("\"eventTypeName\": \"" + type + "\"")));
            Assert.Equal(new[] { "/s" }, File.ReadAllLines(_record));
        }

        [Fact]
        public void FailedSilentDownloadIsReportedAndCallsThePluginsOnError()
        {
            Register(signed: true);
            // With exitCode null only the manifest is served, so the package download fails.
            Serve(silent: true, exitCode: null);
            using (var service = new ServiceRunner())
            {
                service.Start();
                Scan(service);
                service.WaitForLog("ExamplePlugin: OnError ERR_DOWNLOADS");
            }
            Assert.Contains("PluginHUDownloadFailed", string.Join("\n", StandIns.Telemetry("PluginHUDownloadFailed")));
            // No record file means the package never ran.
            Assert.False(File.Exists(_record));
        }

        [Fact]
        public void FailedManifestDownloadReachesDoUpdateCheckAsFailedAndListsNothing()
        {
            Register(signed: true);
            // Nothing is served, so the manifest download fails; DoUpdateCheck must still run and
            // log one failed download.
            string listed = ScanWithPlugin("ExamplePlugin: DoUpdateCheck without a manifest (1 failed)");
            Assert.DoesNotContain("Example Tool", listed);
        }

        [Fact]
        public void UnsignedPluginIsNotLoaded()
        {
            Register(signed: false);
            using (var service = new ServiceRunner())
            {
                service.Start();
                string log = service.Log();
                // The unsigned plug-in is found in the registry but never logs a line of its own,
                // so it was not loaded.
                Assert.Contains("PlugIn: Found plugIn Example", log);
                Assert.DoesNotContain("ExamplePlugin:", log);
            }
        }

        [Fact]
        public void UnsignedPluginDoesNotStopTheNextOneLoading()
        {
            Register(signed: false, name: "Another"); // read before "Example" here (the registry folder's order)
            // The signed plug-in must still initialize after the unsigned one before it is
            // rejected.
            Register(signed: true);
            using (var service = new ServiceRunner())
            {
                service.Start();
                Assert.Contains("ExamplePlugin: Initialize", service.Log());
            }
        }

        [Fact]
        public void TwoPluginsListTheirUpdatesOnceEach()
        {
            Register(signed: true);
            Register(signed: true, name: "Example2");
            Serve(silent: false, exitCode: 0);
            using (var service = new ServiceRunner())
            {
                service.Start();
                Scan(service);
                // Both registrations point at the same plug-in, so exactly two Display Name lines
                // are expected, one per plug-in; " +" allows any padding before the name.
                Assert.Equal(2, Regex.Matches(service.Log(), "Display Name: +Torritix Example Tool").Count);
            }
        }

        [Fact]
        public void FailedDoUpdateCheckListsNotTheEarlierResult()
        {
            Register(signed: true);
            Serve(silent: false, exitCode: 0);
            using (var service = new ServiceRunner())
            {
                service.Start();
                Assert.Contains("Example Tool", Scan(service));
                // The second scan serves a manifest whose version is "two" rather than a dotted
                // number; the first scan's update must then not be listed again.
                Serve(silent: false, exitCode: 0, version: "two");
                Assert.DoesNotContain("Example Tool", Scan(service));
            }
        }

        /// <summary>
        /// Registers a copy of the built plug-in, signed by Torritix or left unsigned.
        /// </summary>
        private static void Register(bool signed, string name = "Example")
        {
            // Taken from the example project's Debug net48 build output, so that project must be
            // built before these tests run.
            string built = Path.Combine(StandIns.Repo, "examples", "Plugin", "bin", "Debug", "net48", "ExamplePlugin.dll");
            string dll = InstallHelpers.NewFile("ExamplePlugin.dll");
            if (signed)
                PackageHelpers.Sign(built, dll);
            else
                File.Copy(built, dll);
            using (var key = Registry.LocalMachine.CreateSubKey(PluginKey + @"\" + name))
            {
                key.SetValue(k.ConfigKey.PlugInName, name);
                // The service finds the plug-in by these two values under the subkey.
                key.SetValue(k.ConfigKey.PlugInLocation, dll);
            }
        }

        /// <summary>
        /// Serves the manifest and, unless exitCode is null, a package exiting with it.
        /// </summary>
        private void Serve(bool silent, int? exitCode, string version = "2.0.0.0")
        {
            // The manifest is key=value lines; issilent decides whether the update is installed
            // during the scan or listed.
            StandIns.Serve("Plugin/manifest.txt", "name=Torritix Example Tool\nversion=" + version + "\npackage=https://downloads.example/Plugin/ExampleTool.exe\n" +
                "plugin.host.issilent=" + (silent ? "true" : "false") + "\n");
            if (exitCode != null)
                StandIns.Serve("Plugin/ExampleTool.exe", PackageHelpers.Build(exitCode.Value, _record).Bytes);
        }

        private static string ScanWithPlugin(string waitFor = "ExamplePlugin: DoUpdateCheck")
        {
            using (var service = new ServiceRunner())
            {
                service.Start();
                string listed = Scan(service);
                // Waiting for this line before the service is disposed makes sure the plug-in's
                // update check ran during the scan.
                service.WaitForLog(waitFor);
                return listed;
            }
        }

        private static string Scan(ServiceRunner service)
        {
            using (var client = service.Connect())
            {
                InstallHelpers.Scan(client);
                // Returns the Listed callback text, which names each update and its state.
                return ServiceRunner.WaitForCallback(client, "SetAppStateData Listed");
            }
        }
    }
}
