// Example plug-in (plug-ins are other programs, registered under the app key's "plugins" subkeys
// and loaded by the service's PlugIn/PluginAdaptor): asks the service to fetch its manifest,
// offers the packages the manifest names and installs them by running each one silently.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using log4net;
using PrisaRix.Core;

namespace PrisaRix.Examples
{
    public class ExamplePlugin
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();
        public const string ManifestUrl = "https://downloads.example/Plugin/manifest.txt";
        private string _downloadDir;
        private string _version;
        private Dictionary<string, string> _options;

        public bool Initialize(string downloadDir)
        {
            _downloadDir = Path.Combine(downloadDir, "plugin");
            Log.InfoFormat("ExamplePlugin: Initialize {0}", downloadDir);
            return true;
        }

        public DownloadInfo PreUpdateCheck()
        {
            return new DownloadInfo { applicationName = "Example Plugin", listResources = new List<ResourceInfo> { Resource(ManifestUrl) } };
        }

        /// <summary>
        /// Manifest lines are key=value: name, version (a version number), package (a URL, one line per package);
        /// every other key is an option for the service, e.g. plugin.host.issilent=true.
        /// </summary>
        public DownloadInfo DoUpdateCheck(DownloadInfo manifests, DownloadInfo failed)
        {
            var upgrade = new DownloadInfo();
            if (manifests.listResources == null || manifests.listResources.Count == 0)
            {
                Log.WarnFormat("ExamplePlugin: DoUpdateCheck without a manifest ({0} failed)", failed.listResources.Count);
                return upgrade;
            }
            upgrade.listResources = new List<ResourceInfo>();
            _options = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(manifests.listResources[0].absolutePath))
            {
                string[] pair = line.Split(new[] { '=' }, 2);
                if (pair.Length < 2)
                    continue;
                if (pair[0] == "name")
                    upgrade.applicationName = pair[1];
                else if (pair[0] == "version")
                    _version = new Version(pair[1]).ToString();
                else if (pair[0] == "package")
                    upgrade.listResources.Add(Resource(pair[1]));
                else
                    _options[pair[0]] = pair[1];
            }
            Log.InfoFormat("ExamplePlugin: DoUpdateCheck found {0} {1}, {2} package(s)", upgrade.applicationName, _version, upgrade.listResources.Count);
            return upgrade;
        }

        /// <summary>
        /// The service does not hand options over, so they are added back here.
        /// </summary>
        public DownloadInfo RefreshDownloadList(DownloadInfo packages)
        {
            packages.options = _options;
            return packages;
        }

        public UpdateResult InitiateUpdate(DownloadInfo packages, object launchConfig)
        {
            var result = new UpdateResult { installResults = new List<InstallResult>() };
            foreach (ResourceInfo package in packages.listResources)
            {
                using (var process = Process.Start(new ProcessStartInfo(package.absolutePath, "/s") { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    Log.InfoFormat("ExamplePlugin: InitiateUpdate ran {0}: exit code {1}", package.absolutePath, process.ExitCode);
                    result.installResults.Add(new InstallResult { status = process.ExitCode == 0 ? "success" : "failed", appName = packages.applicationName, version = _version, logPath = "" });
                }
            }
            return result;
        }

        public void OnError(DUPluginError error, DownloadInfo packages)
        {
            Log.WarnFormat("ExamplePlugin: OnError {0}", error);
        }

        public void Cleanup()
        {
            Log.Info("ExamplePlugin: Cleanup");
        }

        private ResourceInfo Resource(string url)
        {
            return new ResourceInfo { resourceLocation = url, absolutePath = Path.Combine(_downloadDir, url.Substring(url.LastIndexOf('/') + 1)) };
        }
    }
}
