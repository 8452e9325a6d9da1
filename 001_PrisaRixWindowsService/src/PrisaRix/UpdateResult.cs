/*
 * Holds what a plugin's install step reports: whether to restart the system, plus a status, name,
 * version and log path for each app.
 */
using System.Collections.Generic;
using PrisaRix.Core;
using System.Security;
using System.Management;

namespace PrisaRix
{
    public class InstallResult
    {
        public string status;
        public string appName;
        public string version;
        public string logPath;
    }

    public class UpdateResult
    {
        public bool shouldRestartSystem;
        public List<InstallResult> installResults;
    }
}
