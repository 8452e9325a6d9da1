/*
 * Plain data passed between the service and its plugins. A DownloadInfo names an application and
 * lists resources, each with a remote location and a local path.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net;
using PrisaRix.Core;
using System.Security.Policy;

namespace PrisaRix
{
    public class ResourceInfo
    {
        public string resourceLocation;
        /// <summary>
        /// GetManifestFiles downloads to this path, but only when it resolves inside the downloads
        /// folder.
        /// </summary>
        public string absolutePath;
        public string signature;
    }

    public class DownloadInfo
    {
        public string applicationName;
        public List<ResourceInfo> listResources;
        public NetworkCredential credentials;
        public System.Collections.Generic.Dictionary<string, string> options;
    }

    public class LaunchConfig
    {
        public string config;
    }
}
