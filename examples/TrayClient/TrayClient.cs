// Stand-in for the tray app (TorritixUpTray, another program): connects to the service's WCF
// endpoint, calls one operation per command-line verb in one session, and prints every callback.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using PrisaRix.Core;
using PrisaRix.Core.WCF;

namespace PrisaRix.Examples
{
    /// <summary>
    /// ConcurrencyMode.Multiple without the synchronization context lets WCF run callbacks on its
    /// own threads, even while a Session call from Main is still waiting for its reply; that is why
    /// Record locks Callbacks.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class TrayClient : IPrisaRixWcfSessionCallbacks, IDisposable
    {
        private readonly DuplexChannelFactory<IPrisaRixWcfSession> _factory;
        public readonly IPrisaRixWcfSession Session;
        /// <summary>
        /// Every callback's text in arrival order; lock on the list to read it while callbacks may
        /// still be arriving.
        /// </summary>
        public readonly List<string> Callbacks = new List<string>();
        /// <summary>
        /// Replaced by every SetAppStateData push and null until the first one; Pick chooses
        /// updates from it.
        /// </summary>
        public AppStateData LastState;
        /// <summary>
        /// What PingTrayApp answers to the service.
        /// </summary>
        public bool PingAnswer = true;

        public TrayClient(int port)
        {
            // The unlimited receive timeout keeps an idle session from being closed, so callbacks
            // still arrive during long waits between verbs.
            var binding = new CustomBinding(new BinaryMessageEncodingBindingElement(), new TcpTransportBindingElement()) { ReceiveTimeout = TimeSpan.MaxValue };
            var address = new EndpointAddress(string.Format("net.tcp://127.0.0.1:{0}/{1}/{2}", port, k.WinSvcPipeName, k.WinSvcEndpointName));
            // InstanceContext(this) makes this object the target of the service's callbacks on the
            // same channel.
            _factory = new DuplexChannelFactory<IPrisaRixWcfSession>(new InstanceContext(this), binding, address);
            Session = _factory.CreateChannel();
        }

        public static int Main(string[] args)
        {
            // PRISARIX_WCF_PORT overrides the configured default port; a value that is not a
            // number makes int.Parse throw.
            int port = int.Parse(Environment.GetEnvironmentVariable("PRISARIX_WCF_PORT") ?? k.ConfigDefault.WcfTcpPort.ToString());
            using (var client = new TrayClient(port))
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string verb = args[i];
                    // next advances the loop's own index, so a verb consumes its arguments and the
                    // loop resumes after them: with "set-int Foo 5 poll", set-int takes Foo and 5
                    // and the next verb is poll.
                    Func<string> next = () => args[++i];
                    Console.WriteLine("> {0}: {1}", verb, client.Run(verb, next));
                }
                // Half a second lets callbacks set off by the last verb print before Dispose
                // closes the channel.
                Thread.Sleep(500);
            }
            return 0;
        }

        /// <summary>
        /// Runs one verb; next takes the verb's argument from the command line.
        /// </summary>
        public object Run(string verb, Func<string> next)
        {
            // Verbs whose operations return nothing answer "requested"; their outcome shows up
            // only in the printed callbacks.
            switch (verb)
            {
                case "init": return Session.Initialize(Process.GetCurrentProcess().Id, k.WcfAuthKey);
                // Like init, but with the key from the command line instead of k.WcfAuthKey.
                case "init-key": return Session.Initialize(Process.GetCurrentProcess().Id, next());
                case "ping": return Session.PingService("PING");
                case "state": Session.RequestState(); return "requested";
                case "status":
                    var status = Session.RequestApplicationStatus();
                    return string.Format("{0} last poll {1} next poll {2} updates [{3}] {4}", status.AppState, status.LastPollTime, status.NextPollTime,
                        status.Updates == null ? "" : string.Join(", ", status.Updates.Select(u => u.Name + " " + u.Status)), status.Exception);
                case "autocheck": return Describe(Session.IsAutoCheckEnabled());
                case "enable-autocheck": return Describe(Session.EnableAutoCheck());
                case "set-int": { string name = next(); Session.SetAppSettingInt(name, int.Parse(next())); return "set"; }
                case "set-string": { string name = next(); Session.SetAppSettingString(name, next()); return "set"; }
                // The name must match a CriticalityFilter member exactly, or Enum.Parse throws.
                case "criticality": Session.SetCriticalityFilter((CriticalityFilter)Enum.Parse(typeof(CriticalityFilter), next())); return "set";
                case "poll": Session.PollForUpdates(); return "requested";
                case "download": Session.Download(Pick(next())); return "requested";
                case "install": Session.Install(Pick(next())); return "requested";
                case "install-bios": Session.InstallBios(Pick(next())); return "requested";
                case "cancel": Session.CancelDownloads(); return "requested";
                case "reboot": Session.RebootMachine(); return "requested";
                // Waits the given number of seconds so callbacks can arrive before the next verb.
                case "wait": Thread.Sleep(1000 * int.Parse(next())); return "done";
                default: return "unknown verb";
            }
        }

        /// <summary>
        /// The updates of the last pushed state whose names contain one of the comma-separated
        /// texts, or all of them for "all".
        /// </summary>
        public List<Update> Pick(string names)
        {
            var updates = LastState == null ? new List<Update>() : LastState.Updates;
            // Matching is case-sensitive substring: "Bios,Net" picks every update whose name
            // contains Bios or Net, and "all" hands back LastState's own list.
            return names == "all" ? updates : updates.Where(u => names.Split(',').Any(n => u.Name.Contains(n))).ToList();
        }

        private static string Describe(AutoCheckStatus status)
        {
            return status.Status + (status.Exception == null ? "" : " " + status.Exception);
        }

        private void Record(string callback)
        {
            lock (Callbacks)
                Callbacks.Add(callback);
            Console.WriteLine("< {0}", callback);
        }

        public void ServiceShuttingDown() { Record("ServiceShuttingDown"); }

        public void AboutToUpgrade() { Record("AboutToUpgrade"); }

        public bool PingTrayApp(string ping) { Record("PingTrayApp " + ping); return PingAnswer; }

        public void EnableAutoCheckCallback() { Record("EnableAutoCheckCallback"); }

        public void SetAppStateData(AppStateData stateData)
        {
            // LastState is set before recording, so a following download or install verb sees this
            // state.
            LastState = stateData;
            Record("SetAppStateData " + stateData.AppState + " [" + string.Join(", ", stateData.Updates.Select(u => u.Name + " " + u.Status)) + "]");
        }

        public void Dispose()
        {
            // Close can throw if the channel has faulted; Abort then tears it down without
            // throwing.
            try { _factory.Close(); } catch { _factory.Abort(); }
        }
    }
}
