using System;
using System.IO;
using System.Linq;
using System.Threading;
using PrisaRix.Core;
using PrisaRix.WindowsService;
using Xunit;

namespace PrisaRix.Tests
{
    public class TelemetryTests
    {
        private const string InstallerPath = "Downloads/PrisaRix_2.0.msi";

        public TelemetryTests()
        {
            StandIns.StartServer();
        }

        [Fact]
        public void FirstStartSendsTheOneTimePingOnceAndAClientStatus()
        {
            TelemetryHelpers.FreshRegistry();
            StandIns.ClearTelemetry();
            using (var service = new ServiceRunner())
            {
                service.Start();
                StandIns.Telemetry("LaunchedAppFirstTimeOnBootup");
                var events = TelemetryHelpers.Events("ClientStatus");
                Assert.Single(events, "LaunchedAppFirstTimeOnBootup");
                Assert.Single(events, "ClientStatus");
                // With a fresh registry, the first ClientStatus is expected to carry a
                // LastPingDate 365 days before today, in yyyyMMdd form.
                Assert.Contains("LastPingDate: " + DateTime.Now.AddDays(-365).ToString("yyyyMMdd"), StandIns.Telemetry().Single(l => l.Contains("ClientStatus")));

                service.Stop();
                StandIns.ClearTelemetry();
                service.Start();
                // The registry state left by the first start must keep the one-time ping from
                // running again on this second start.
                Assert.DoesNotContain("Executing OTP.", service.Log());
                // Events waits for an event that should not come, so this rests on that wait
                // ending without it.
                Assert.DoesNotContain("LaunchedAppFirstTimeOnBootup", TelemetryHelpers.Events("LaunchedAppFirstTimeOnBootup"));
            }
        }

        [Fact]
        public void ClientStatusIsSentOnlyWhenTheLastPingIsFourteenDaysOld()
        {
            TelemetryHelpers.FreshRegistry();
            // Three days is under the fourteen-day limit, so this start must send no ClientStatus.
            RegistryHelper.SaveSetting(k.ConfigKey.LastPingDate, DateTime.Now.AddDays(-3));
            StandIns.ClearTelemetry();
            using (var service = new ServiceRunner())
            {
                service.Start();
                Assert.DoesNotContain("ClientStatus", TelemetryHelpers.Events("ClientStatus"));

                service.Stop();
                // Saved while the service is stopped, so the next start reads it; fifteen days is
                // over the limit, so exactly one ClientStatus follows.
                RegistryHelper.SaveSetting(k.ConfigKey.LastPingDate, DateTime.Now.AddDays(-15));
                service.Start();
                Assert.Single(TelemetryHelpers.Events("ClientStatus"), "ClientStatus");
            }
        }

        [Fact]
        public void RefusedEventsAreQueuedAndTheNextIdleCycleResendsThem()
        {
            TelemetryHelpers.FreshRegistry();
            StandIns.ClearTelemetry();
            StandIns.Refuse(true);
            try
            {
                using (var service = new ServiceRunner())
                {
                    service.Start();
                    StandIns.Telemetry("LaunchedAppFirstTimeOnBootup");
                    StandIns.Telemetry("ClientStatus");
                    Wait(() => File.Exists(TelemetryHelpers.MessageQueueFile));
                    Thread.Sleep(2000);

                    StandIns.ClearTelemetry();
                    StandIns.Refuse(false);
                    using (var client = service.Connect())
                    {
                        Assert.True(client.Session.Initialize(1, k.WcfAuthKey));
                        client.Session.PollForUpdates();
                        // The queue file going away shows that the cycle started by PollForUpdates
                        // resent the queued events.
                        Wait(() => !File.Exists(TelemetryHelpers.MessageQueueFile));
                    }
                    var resent = TelemetryHelpers.Events();
                    Assert.Contains("LaunchedAppFirstTimeOnBootup", resent);
                    Assert.Contains("ClientStatus", resent);
                }
            }
            finally
            {
                StandIns.Refuse(false);
            }
        }

        [Fact]
        public void NothingIsSentWithLogEventsToRenvovikOff()
        {
            TelemetryHelpers.FreshRegistry();
            RegistryHelper.SaveSetting(k.ConfigKey.LogEventsToRenvovik, 0);
            StandIns.ClearTelemetry();
            using (var service = new ServiceRunner())
            {
                // The app config lines are the version, installer URL, a 32-character hash, 1440,
                // and a final flag, here 0 where UpgradeConfig uses 1.
                service.Start(appConfig: "1.0.0.0\nhttp://updater.example/Downloads/PrisaRix.msi\n" + new string('0', 32) + "\n1440\n0\n");
                Assert.Contains("Renvovik event LaunchedAppFirstTimeOnBootup", service.Log());
                Assert.Empty(StandIns.Telemetry("LaunchedAppFirstTimeOnBootup"));
            }
        }

        [Fact]
        public void AStopReportsServiceUninstalledOnlyWhenTheServiceHasNoUninstallEntry()
        {
            StandIns.ClearTelemetry();
            using (var service = new ServiceRunner())
            {
                service.Start();
                service.Stop();
                Assert.DoesNotContain("ServiceUninstalled", TelemetryHelpers.Events());

                // Passing null removes the service's uninstall entry; the finally puts it back
                // with the service assembly's version.
                InstallHelpers.SetInstalled(k.AppDisplayName, null);
                try
                {
                    service.Start();
                    service.Stop();
                    Assert.Single(TelemetryHelpers.Events("ServiceUninstalled"), "ServiceUninstalled");
                }
                finally
                {
                    InstallHelpers.SetInstalled(k.AppDisplayName, typeof(UpdateService).Assembly.GetName().Version.ToString());
                }
            }
        }

        [Fact]
        public void NewerVersionWithASignedInstallerOfTheRightHashIsScheduledAndTheServiceStops()
        {
            // The MD5 of these exact bytes becomes the hash in the served config, so the download
            // must match it.
            byte[] installer = TelemetryHelpers.SignedInstaller();
            StandIns.Serve(InstallerPath, installer);
            // Clears the upgrade count and earlier downloads so an earlier run cannot stop this
            // upgrade.
            TelemetryHelpers.NeverUpgraded("PrisaRix_2.0");
            using (var service = new ServiceRunner())
            {
                service.Start();
                // Taken before the upgrade starts, so the test can wait for this process to exit.
                var process = TelemetryHelpers.ServiceProcess();
                using (var client = service.Connect())
                {
                    Assert.True(client.Session.Initialize(1, k.WcfAuthKey));
                    StandIns.Serve(ServiceRunner.AppConfigPath, UpgradeConfig(TelemetryHelpers.Md5(installer)));
                    client.Session.PollForUpdates();
                    ServiceRunner.WaitForCallback(client, "ServiceShuttingDown");
                    Assert.True(process.WaitForExit(60000));
                    lock (client.Callbacks)
                        Assert.InRange(client.Callbacks.IndexOf("AboutToUpgrade"), 0, client.Callbacks.IndexOf("ServiceShuttingDown") - 1);
                }
                Assert.Contains("Download complete.", service.Log());
                string task = File.ReadAllLines(TelemetryHelpers.TasksFile).Single(l => l.Contains("\tregistered\t"));
                Assert.Contains("\tPrisaRix\tpath=msiexec.exe\targuments=/log ", task);
                Assert.Contains("ALLUSERS=1 /qn /norestart /i \"", task);
                Assert.Contains("PrisaRix_2.0.msi\" AUTOCHECK_ENABLED=", task);
            }
        }

        [Fact]
        public void NewerVersionWithAWrongHashIsNotScheduledAndTheServiceGoesOn()
        {
            StandIns.Serve(InstallerPath, TelemetryHelpers.SignedInstaller());
            TelemetryHelpers.NeverUpgraded("PrisaRix_2.0");
            using (var service = new ServiceRunner())
            {
                service.Start();
                using (var client = service.Connect())
                {
                    Assert.True(client.Session.Initialize(1, k.WcfAuthKey));
                    // Thirty-two zeros, which the test expects not to match the installer's MD5.
                    StandIns.Serve(ServiceRunner.AppConfigPath, UpgradeConfig(new string('0', 32)));
                    client.Session.PollForUpdates();
                    service.WaitForLog("Upgrade failed; Continuing...");
                    Assert.Contains("Invalid hash for client upgrade.", service.Log());
                    Assert.False(File.Exists(TelemetryHelpers.TasksFile));
                    // Still answering with its own assembly version shows the service kept
                    // running, at the old version.
                    Assert.Equal(typeof(k).Assembly.GetName().Version.ToString(), client.Session.PingService("PING"));
                }
            }
        }

        private static string UpgradeConfig(string hash)
        {
            return "2.0.0.0\nhttp://updater.example/" + InstallerPath + "\n" + hash + "\n1440\n1\n";
        }

        private static void Wait(Func<bool> condition)
        {
            // At most 300 polls 200 ms apart, about 60 seconds in all; the assertion below checks
            // the condition again, so a timeout fails the test.
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(200);
            Assert.True(condition());
        }
    }
}
