/*
 * Declares what the service needs from an installer: a settable client identity, events raised
 * around an install, direct BIOS and update installs that report success (the update install also
 * giving an exit code), queueing an update for later, a ping to its working thread, and the number
 * of pending events.
 */
using System;
using System.Security.Principal;
using static PrisaRix.Core.Drivers.Models.SystemUpdateInfo;

namespace PrisaRix.WindowsService
{
  public interface IInstallationManager {
    WindowsIdentity ClientIdentity { set; }

    #region IQueue interface implementaiton
    event EventHandler<OnInstallEventArgs> InstallStarted;
    event EventHandler<OnInstallEventArgs> InstallCompleted;
    event EventHandler<OnInstallEventArgs> InstallInterrupted;
    void Initialize();
    void Dispose();
    bool InstallBIOS(UpdateInfo updateInfo);
    bool InstallUpdate(UpdateInfo updateInfo, out int exitCode);
    void QueueForInstall(UpdateInfo updateInfo);
    void PingWorkingThread();
    int PendingEventsCount { get; }
    #endregion
  }
}
