using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using PrisaRix.WindowsService;

namespace PrisaRix.Tests
{
    /// <summary>
    /// One service under mono-service shared by the session tests. A test that needs the port
    /// or the state files to itself stops it; the next test that needs it starts it again.
    /// </summary>
    public sealed class SharedService : IDisposable
    {
        public readonly ServiceRunner Runner = new ServiceRunner();
        private bool _running;

        public ServiceRunner Running()
        {
            if (!_running)
                Runner.Start();
            _running = true;
            return Runner;
        }

        public void Stop()
        {
            Runner.Stop();
            _running = false;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Polls read until it gives a value that passes, for up to the given seconds.
        /// </summary>
        public static T WaitFor<T>(Func<T> read, Func<T, bool> passes, int seconds = 60)
        {
            var sw = Stopwatch.StartNew();
            T value = read();
            while (!passes(value) && sw.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(250);
                value = read();
            }
            return value;
        }
    }

    /// <summary>
    /// Makes the calls the service control manager makes and mono-service never delivers.
    /// </summary>
    public sealed class ScmUpdateService : UpdateService
    {
        public bool PowerEvent(PowerBroadcastStatus status)
        {
            return OnPowerEvent(status);
        }

        public void SessionChange(SessionChangeReason reason)
        {
            OnSessionChange((SessionChangeDescription)Activator.CreateInstance(typeof(SessionChangeDescription),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { reason, 1 }, null));
        }
    }
}
