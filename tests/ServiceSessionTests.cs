/*
 * Drives the service through its WCF session, the way a tray client or another client would. Most
 * tests share the one mono-service process from the SharedService fixture and check the replies,
 * the callbacks, the registry values under the application key and the service log. The tests for
 * state files, power events and session changes need the port or the state files to themselves, so
 * they stop the shared service first; the next test that calls Running() starts it again. Tests
 * that stop the service run the service code, or a WCF host of its session type, inside the test
 * process instead.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using PrisaRix.Core;
using PrisaRix.Core.WCF;
using PrisaRix.Examples;
using PrisaRix.WindowsService;
using Xunit;

namespace PrisaRix.Tests
{
    /// <summary>
    /// xUnit builds one SharedService for the whole class and passes it to every constructor, so
    /// the service's registry writes, state files and log carry over from one test to the next.
    /// </summary>
    public class ServiceSessionTests : IClassFixture<SharedService>
    {
        /// <summary>
        /// Sent with client id 2 before any tray client has initialized, so the service refuses it.
        /// </summary>
        private const string ThirdPartyKey = "<THIRD_PARTY_AUTH_KEY>";
        /// <summary>
        /// The HKLM subkey that the service's setting calls write to; AppSetting reads raw values
        /// from it.
        /// </summary>
        private static readonly string AppKey = string.Format(@"SOFTWARE\{0}\{1}", k.Registry.Manufacturer, k.Registry.ApplicationName);
        /// <summary>
        /// The service's saved state. The first file is the one that the state-file tests cut off,
        /// lock, overwrite and restore.
        /// </summary>
        private static readonly string[] StateFiles =
        {
            Path.Combine(k.File.AppDataPath, "UpdateService.State.settings"),
            Path.Combine(k.File.AppDataPath, "UpdateService.State.Persistent.settings")
        };
        private readonly SharedService _shared;

        public ServiceSessionTests(SharedService shared)
        {
            _shared = shared;
        }

        private static object AppSetting(string name)
        {
            // Returns the value as stored, so an int setting comes back as a boxed int and is
            // compared with an int literal.
            using (var key = Registry.LocalMachine.OpenSubKey(AppKey))
                return key.GetValue(name);
        }

        /// <summary>
        /// Reads Service.Log from a byte offset that the caller took from the file length earlier,
        /// so only lines written after that point are searched.
        /// </summary>
        private static string LogSince(long start)
        {
            using (var stream = new FileStream(ServiceRunner.ServiceLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.Seek(start, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        [Fact]
        public void ServiceStartsFetchesTheAppConfigAndOpensTheReceiver()
        {
            string log = _shared.Running().Log();
            Assert.Contains("Service Started; Client Version: " + typeof(k).Assembly.GetName().Version, log);
            Assert.Contains("AppConfig processed.", log);
            Assert.Contains("Service host open at net.tcp://127.0.0.1:" + k.ConfigDefault.WcfTcpPort, log);
            Assert.Contains("Receiver Started", log);
        }

        [Fact]
        public void InitializeAcceptsTheAuthKeyAndRefusesOtherKeysAndTheThirdPartyWithoutATrayClient()
        {
            var service = _shared.Running();
            using (var thirdParty = service.Connect())
            {
                // With no tray client initialized yet, the service refuses this key. It answers
                // the refused client with a ServiceShuttingDown callback.
                Assert.False(thirdParty.Session.Initialize(2, ThirdPartyKey));
                ServiceRunner.WaitForCallback(thirdParty, "ServiceShuttingDown", 10);
            }
            using (var tray = service.Connect())
            using (var other = service.Connect())
            {
                Assert.True(tray.Session.Initialize(1, k.WcfAuthKey));
                Assert.False(other.Session.Initialize(3, "not the key"));
                ServiceRunner.WaitForCallback(other, "ServiceShuttingDown", 10);
                // The refusal of the other client must reach only that client, not the initialized
                // tray.
                Assert.DoesNotContain("ServiceShuttingDown", tray.Callbacks);
            }
        }

        [Fact]
        public void PingStateAndStatusReportTheVersionAndTheIdleState()
        {
            using (var client = _shared.Running().Connect())
            {
                Assert.True(client.Session.Initialize(1, k.WcfAuthKey));
                Assert.Equal(typeof(k).Assembly.GetName().Version.ToString(), client.Session.PingService("PING"));
                client.Session.RequestState();
                ServiceRunner.WaitForCallback(client, "SetAppStateData Idle", 10);
                var status = client.Session.RequestApplicationStatus();
                Assert.Equal(AppState.Idle, status.AppState);
                // Reads the interval the same way the service does: the registry value, or the
                // default when it is absent.
                int interval = RegistryHelper.GetSetting(k.ConfigKey.PollingIntervalMinutes, k.ConfigDefault.PollingIntervalMinutes);
                // The next poll is the last poll plus the interval in minutes; with 60 minutes, a
                // last poll at 10:00 gives a next poll at 11:00.
                Assert.Equal(status.LastPollTime.AddMinutes(interval), status.NextPollTime);
            }
        }

        [Fact]
        public void ClientSettingsAreWrittenToTheAppKey()
        {
            using (var client = _shared.Running().Connect())
            {
                Assert.True(client.Session.Initialize(1, k.WcfAuthKey));
                client.Session.SetAppSettingString("TestSessionString", "written");
                client.Session.SetAppSettingInt("TestSessionInt", 7);
                client.Session.SetCriticalityFilter(CriticalityFilter.Urgent);
                Assert.Equal("written", AppSetting("TestSessionString"));
                Assert.Equal(7, AppSetting("TestSessionInt"));
                // The criticality filter is stored as its int value under the name Importance, not
                // under a name of its own.
                Assert.Equal((int)CriticalityFilter.Urgent, AppSetting("Importance"));
                client.Session.SetCriticalityFilter(CriticalityFilter.UrgentAndRecommended);
                Assert.Equal((int)CriticalityFilter.UrgentAndRecommended, AppSetting("Importance"));
            }
        }

        [Fact]
        public void AutoCheckFollowsTheRegistryAndEnableAsksTheTrayApp()
        {
            using (var client = _shared.Running().Connect())
            {
                Assert.True(client.Session.Initialize(1, k.WcfAuthKey));
                client.Session.SetAppSettingInt(k.ConfigKey.AutoCheckEnabled, 0);
                Assert.Equal(Status.Disabled, client.Session.IsAutoCheckEnabled().Status);
                client.Session.SetAppSettingInt(k.ConfigKey.AutoCheckEnabled, 1);
                // Shows that the setting call writes the registry value that IsAutoCheckEnabled
                // then reads.
                Assert.Equal(1, AppSetting(k.ConfigKey.AutoCheckEnabled));
                Assert.Equal(Status.Success, client.Session.IsAutoCheckEnabled().Status);
                Assert.Equal(Status.Success, client.Session.EnableAutoCheck().Status);
                ServiceRunner.WaitForCallback(client, "EnableAutoCheckCallback", 10);
                // Leaves auto check off in the shared registry for the tests that run after this
                // one.
                client.Session.SetAppSettingInt(k.ConfigKey.AutoCheckEnabled, 0);
            }
        }

        [Fact]
        public void RebootIsRecordedByTheStandInAndNothingReboots()
        {
            // ServiceRunner.Start points PRISARIX_REBOOT_FILE at this file, so a reboot request
            // adds a line here instead of rebooting.
            string record = Path.Combine(StandIns.Root, "reboot.txt");
            using (var client = _shared.Running().Connect())
            {
                Assert.True(client.Session.Initialize(1, k.WcfAuthKey));
                int before = File.Exists(record) ? File.ReadAllLines(record).Length : 0;
                client.Session.RebootMachine();
                // Read straight after the call, with no wait, so the line must be written before
                // RebootMachine returns.
                var lines = File.ReadAllLines(record);
                Assert.Equal(before + 1, lines.Length);
                Assert.Contains(" reboot ", lines.Last());
                // The service still answers after the reboot request, so it did not go down.
                Assert.Equal(typeof(k).Assembly.GetName().Version.ToString(), client.Session.PingService("PING"));
            }
        }

        [Fact]
        public void StopTellsTheClientSavesTheStateAndTheNextStartRestoresIt()
        {
            var service = _shared.Running();
            DateTime polled;
            using (var client = service.Connect())
            {
                Assert.True(client.Session.Initialize(1, k.WcfAuthKey));
                DateTime before = client.Session.RequestApplicationStatus().LastPollTime;
                client.Session.PollForUpdates();
                // Polls for up to 60 seconds until the last poll time moves past the earlier
                // value; the poll finishes asynchronously.
                polled = SharedService.WaitFor(() => client.Session.RequestApplicationStatus().LastPollTime, t => t > before);
                Assert.True(polled > before);
                DateTime stopping = DateTime.Now;
                // Stops through the fixture so that the next Running() call starts the service
                // again.
                _shared.Stop();
                // Only one second, because Stop waits for the process to exit and the callback is
                // sent before that.
                ServiceRunner.WaitForCallback(client, "ServiceShuttingDown", 1);
                Assert.Contains("UpdateService: Stop event received", service.Log());
                Assert.Contains("Service Stopped", service.Log());
                // Each state file must have been rewritten at or after the moment the stop began.
                foreach (string file in StateFiles)
                    Assert.True(File.GetLastWriteTime(file) >= stopping, file + " was not saved on stop");
            }
            using (var client = _shared.Running().Connect())
            {
                Assert.True(client.Session.Initialize(1, k.WcfAuthKey));
                // Exact equality: the restored last poll time must match the saved one, not just
                // be close to it.
                Assert.Equal(polled, client.Session.RequestApplicationStatus().LastPollTime);
                Assert.Contains("AppStateData.LastPollingTime is " + polled, _shared.Runner.Log());
            }
        }

        /// <summary>
        /// Creates a new instance of the service's non-public State settings class through
        /// reflection. Each instance loads its values from the state files again on its first read.
        /// </summary>
        private static ApplicationSettingsBase NewState()
        {
            return (ApplicationSettingsBase)Activator.CreateInstance(typeof(UpdateService).Assembly.GetType("PrisaRix.WindowsService.State"), true);
        }

        /// <summary>
        /// A state file that is locked at the first load keeps the stored value; one cut off
        /// takes the value set after the load.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AStateFileThatCannotBeReadAtTheFirstLoadIsNotLost(bool locked)
        {
            // Stops the service so that it neither reads nor writes the state files while the test
            // edits them.
            _shared.Stop();
            var marker = new DateTime(2001, 2, 3, 4, 5, 6);
            // Keeps the current file contents, which the finally block writes back.
            byte[] saved = File.Exists(StateFiles[0]) ? File.ReadAllBytes(StateFiles[0]) : null;
            try
            {
                var stored = NewState();
                stored["LastPollingTime"] = marker;
                stored.Save();
                if (!locked)
                    File.WriteAllText(StateFiles[0], "<?xml version=\"1.0\" encoding=\"utf-8\"?><settings><version>1</version><LastPollingTime>2001-");
                var state = NewState();
                // With FileShare.None, the fresh instance cannot open the file on its first read.
                // For the cut-off case the resource is null, which using accepts and never
                // disposes.
                using (locked ? new FileStream(StateFiles[0], FileMode.Open, FileAccess.ReadWrite, FileShare.None) : null)
                    Assert.NotEqual(marker, state["LastPollingTime"]);
                // Only the cut-off case sets the value again. The locked case saves without
                // setting it and must still keep the stored marker rather than a default.
                if (!locked)
                    state["LastPollingTime"] = marker;
                state.Save();
                Assert.Equal(marker, NewState()["LastPollingTime"]);
            }
            finally
            {
                // Writes back the earlier contents only if the file existed before the test.
                if (saved != null)
                    File.WriteAllBytes(StateFiles[0], saved);
            }
        }

        [Fact]
        public void SuspendSavesTheStateAndResumeRunsTheHeartbeat()
        {
            _shared.Stop();
            StandIns.StartServer();
            var service = new ScmUpdateService();
            // A fixed base plus up to 16,777,215 seconds taken from the tick count, so each run
            // writes a marker that the earlier runs are unlikely to have saved.
            var marker = new DateTime(2001, 1, 1).AddSeconds(Environment.TickCount & 0xFFFFFF);
            // Controller.Instance is shared across the process, so the marker is placed on its
            // current state data.
            var state = Controller.Instance.AppStateData ?? new AppStateData();
            state.LastStatusChange = marker;
            Controller.Instance.AppStateData = state;
            // A precondition: the marker must be absent beforehand, so finding it after the
            // suspend proves that the suspend saved the state.
            Assert.False(File.Exists(StateFiles[0]) && File.ReadAllText(StateFiles[0]).Contains(marker.ToString("s")));
            service.PowerEvent(PowerBroadcastStatus.Suspend);
            Assert.Contains(marker.ToString("s"), File.ReadAllText(StateFiles[0]));

            Func<int> heartbeats = () => StandIns.Telemetry().Count(line => line.Contains("\"ClientStatus\""));
            int before = heartbeats();
            // Sets the last ping to 30 days ago, so a heartbeat is due when the service resumes.
            RegistryHelper.SaveSetting(k.ConfigKey.LastPingDate, DateTime.Today.AddDays(-30));
            service.PowerEvent(PowerBroadcastStatus.ResumeSuspend);
            Assert.Equal(DateTime.Today, RegistryHelper.GetSetting(k.ConfigKey.LastPingDate, DateTime.MinValue));
            // WaitFor returns the last count even when it times out, so this check fails both when
            // no heartbeat arrives and when more than one does.
            Assert.Equal(before + 1, SharedService.WaitFor(heartbeats, n => n > before, 10));
        }

        [Fact]
        public void LogoffTellsTheClientsAndLogonLaunchesTheTrayAppWhenItDoesNotAnswer()
        {
            // Stops the shared service to free the port for an in-process host of the service's
            // own session type.
            _shared.Stop();
            var sessionType = typeof(UpdateService).Assembly.GetType("PrisaRix.WindowsService.UiPrisaRixWcfSession");
            var host = WcfServiceUtil.StandupServiceHost(sessionType, typeof(IPrisaRixWcfSession), k.WinSvcEndpointName);
            try
            {
                var service = new ScmUpdateService();
                long start;
                // The tray answers no; on Mono the answer never reaches the waiting service anyway
                // (the reply to a callback is dispatched as a request), so the ping fails there.
                using (var client = new TrayClient(k.ConfigDefault.WcfTcpPort) { PingAnswer = false })
                {
                    // The first call opens the channel before the logoff, so the client is
                    // connected when ServiceShuttingDown is sent.
                    client.Session.PingService("PING");
                    service.SessionChange(SessionChangeReason.SessionLogoff);
                    ServiceRunner.WaitForCallback(client, "ServiceShuttingDown", 1);

                    // Takes the log length before the logon, so the search below skips older lines
                    // from earlier runs.
                    start = new FileInfo(ServiceRunner.ServiceLog).Length;
                    service.SessionChange(SessionChangeReason.SessionLogon);
                    ServiceRunner.WaitForCallback(client, "PingTrayApp PING", 10);
                }
                // The service waits on the tray ping before it logs that the tray app is missing,
                // so this allows up to 90 seconds.
                string log = SharedService.WaitFor(() => LogSince(start), text => text.Contains("Tray app not found"), 90);
                Assert.Contains("Tray app not found: ", log);
            }
            finally
            {
                // Closes the host even when an assertion fails, so the port is free for the next
                // service start.
                host.Close();
            }
        }
    }
}
