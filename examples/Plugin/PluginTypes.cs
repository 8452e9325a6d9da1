using System.Collections.Generic;
using System.Net;

// The types the service's PluginExchanger looks up by name in a plug-in assembly and copies
// field by field (001_PrisaRixWindowsService/src/PrisaRix/DownloadInfo.cs,
// UpdateResult.cs and IDUPlugin.cs hold the service's side).
namespace PrisaRix
{
    public class ResourceInfo
    {
        public string resourceLocation;
        public string absolutePath;
        public string signature;
    }

    public class DownloadInfo
    {
        public string applicationName;
        public List<ResourceInfo> listResources;
        public NetworkCredential credentials;
        public Dictionary<string, string> options;
    }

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

    public enum DUPluginError
    {
        ERR_SIGNATURE_MISMATCH,
        ERR_NETWORK_DOWN,
        ERR_DOWNLOADS,
        ERR_UNKNOWN
    }
}
