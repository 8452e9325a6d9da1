/*
 * Event data carrying an update record, whether it was installed, and an installer exit code.
 */
using PrisaRix.Core.Drivers.Models;

namespace PrisaRix.WindowsService
{
    using System;

    public class OnInstallEventArgs : EventArgs
    {
        public OnInstallEventArgs(SystemUpdateInfo.UpdateInfo updateInfo, Boolean isInstalled, Int32 exitCode)
        {
            this.UpdateInfo = updateInfo;
            this.Installed = isInstalled;
            this.ExitCode = exitCode;
        }

        /// <summary>
        /// With this constructor ExitCode keeps its default of 0, so a zero code doesn't show that
        /// an exit code was given.
        /// </summary>
        public OnInstallEventArgs(SystemUpdateInfo.UpdateInfo updateInfo, Boolean isInstalled)
        {
            this.UpdateInfo = updateInfo;
            this.Installed = isInstalled;
        }

        public SystemUpdateInfo.UpdateInfo UpdateInfo { get; set; }

        public Boolean Installed { get; set; }

        public Int32 ExitCode { get; set; }
    }
}
