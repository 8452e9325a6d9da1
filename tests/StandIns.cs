using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrisaRix.Tests
{
    /// <summary>
    /// Starts the HTTPS stand-in server (stubs/server) once per run on a fresh site folder, and
    /// reads what its telemetry stand-in records.
    /// </summary>
    public static class StandIns
    {
        /// <summary>
        /// The process id in the folder name gives each test run its own folders.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "prisarix-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string Site = Path.Combine(Root, "site");
        public static readonly string State = Path.Combine(Root, "state");
        private static readonly object Sync = new object();
        private static Process _server;

        public static string Repo
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Walks up from the test binaries until it reaches the folder that holds the
                // solution file.
                while (!File.Exists(Path.Combine(dir.FullName, "PrisaRix.slnx")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        public static void StartServer()
        {
            lock (Sync)
            {
                if (_server != null)
                    return;
                Directory.CreateDirectory(Site);
                Directory.CreateDirectory(State);
                // exec makes Python replace the shell, so _server is the server process that a
                // later Kill ends.
                _server = Process.Start(new ProcessStartInfo("sh", string.Format("-c 'exec python3 \"{0}\" \"{1}\" --state \"{2}\" >>\"{2}/server.log\" 2>&1'",
                    Path.Combine(Repo, "stubs", "server", "stubserver.py"), Site, State)) { UseShellExecute = false });
                // Kills the server when the test domain unloads; errors are ignored, for example
                // when it has already exited.
                AppDomain.CurrentDomain.DomainUnload += (s, e) => { try { _server.Kill(); } catch { } };
                // Tries to connect to port 443 up to 100 times, 100 ms apart, which gives about
                // ten seconds before failing.
                for (int i = 0; i < 100; i++)
                {
                    try { using (new TcpClient("127.0.0.1", 443)) return; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
                throw new InvalidOperationException("The HTTPS stand-in did not start.");
            }
        }

        public static void Serve(string path, byte[] content)
        {
            // Starts the server first, which also creates the Site folder.
            StartServer();
            string file = Path.Combine(Site, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, content);
        }

        public static void Serve(string path, string content)
        {
            Serve(path, System.Text.Encoding.UTF8.GetBytes(content));
        }

        /// <summary>
        /// The recorded telemetry requests, one JSON line each, waiting up to ten seconds for
        /// one that contains every given text.
        /// </summary>
        public static List<string> Telemetry(params string[] waitFor)
        {
            string log = Path.Combine(State, "telemetry.log");
            var sw = Stopwatch.StartNew();
            while (true)
            {
                var lines = File.Exists(log) ? File.ReadAllLines(log).ToList() : new List<string>();
                // With no texts it returns at once. Otherwise it returns once some line contains
                // all of them, or after ten seconds with whatever lines exist, so callers still
                // have to check the result.
                if (waitFor.Length == 0 || lines.Any(l => waitFor.All(l.Contains)) || sw.Elapsed.TotalSeconds > 10)
                    return lines;
                Thread.Sleep(200);
            }
        }

        public static Dictionary<string, object> Parse(string line)
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line);
        }

        public static void ClearTelemetry()
        {
            // Deleting a missing file is not an error, so clearing twice is harmless.
            File.Delete(Path.Combine(State, "telemetry.log"));
        }

        public static void Refuse(bool refuse)
        {
            // An empty marker file in the State folder: written when refuse is true, deleted when
            // it is false.
            string file = Path.Combine(State, "refuse");
            if (refuse)
                File.WriteAllText(file, "");
            else
                File.Delete(file);
        }
    }
}
