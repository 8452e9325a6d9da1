// Stand-in for the Windows service control manager as System.ServiceProcess.ServiceController
// reaches it, for the admin tool (002): Start reads the service's ImagePath from
// HKLM\SYSTEM\CurrentControlSet\Services\<name> (stubs/seed-registry.sh writes it) and starts it
// with `mono-service -l:<lock file> -d:<its folder> <ImagePath>`. The lock file is
// $PRISARIX_SERVICE_LOCK_DIR/<name>.lock (default /tmp/<name>.lock); mono-service writes the
// service's pid into it, and SIGTERM to that pid stops the service (mono-service calls OnStop).
// Status is Running while that pid is alive, StartPending after Start until then, else Stopped.
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        private readonly string _name;
        private bool _started;

        public ServiceController(string name)
        {
            _name = name;
        }

        private string LockFile
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("PRISARIX_SERVICE_LOCK_DIR") ?? "/tmp", _name + ".lock"); }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                int pid;
                if (File.Exists(LockFile) && int.TryParse(File.ReadAllText(LockFile).Trim(), out pid) && Directory.Exists("/proc/" + pid))
                    return ServiceControllerStatus.Running;
                return _started ? ServiceControllerStatus.StartPending : ServiceControllerStatus.Stopped;
            }
        }

        public void Start()
        {
            string imagePath;
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + _name))
                imagePath = key == null ? null : key.GetValue("ImagePath") as string;
            if (imagePath == null)
                throw new InvalidOperationException(string.Format("Cannot open {0} service on computer '.'.", _name));

            Directory.CreateDirectory(Path.GetDirectoryName(LockFile));
            using (var process = Process.Start(new ProcessStartInfo("mono-service", string.Format("-l:\"{0}\" -d:\"{1}\" \"{2}\"",
                LockFile, Path.GetDirectoryName(imagePath), imagePath)) { UseShellExecute = false }))
                process.WaitForExit();
            _started = true;
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var sw = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                if (sw.Elapsed > timeout)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }
    }
}
