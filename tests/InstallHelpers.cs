using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.Win32;
using PrisaRix.Core;
using PrisaRix.Examples;
using PrisaRix.WindowsService;

namespace PrisaRix.Tests
{
    /// <summary>
    /// What the install tests share: catalog attributes that CatalogHelpers does not write
    /// (CommandLineArgs, UploadDUPLog, AdditionalLogFiles), a scan and download through the
    /// tray client, a program's Uninstall entry, a copy of the sample machine file with another
    /// BIOS revision or BIOS password, and the service state a failed install leaves behind.
    /// </summary>
    public static class InstallHelpers
    {
        private static readonly string SampleMachine = Path.Combine(StandIns.Repo, "stubs", "machine", "torritix-laptop.xml");
        /// <summary>Where the service's State keeps SuccessfulDUPInstalls (UserlessSettingsProviderPersistent).</summary>
        private static readonly string PersistentState = Path.Combine(k.File.AppDataPath, "UpdateService.State.Persistent.settings");

        /// <summary>
        /// A new file name under the test run's folder.
        /// </summary>
        public static string NewFile(string name)
        {
            return Path.Combine(StandIns.Root, Guid.NewGuid().ToString("N") + "-" + name);
        }

        /// <summary>
        /// Sets attributes (name, value, name, value, ...) on the served Driver or App entry with
        /// this ID (after Catalog.Serve).
        /// </summary>
        public static void SetAttributes(CatalogHelpers.Catalog catalog, string id, params string[] nameValues)
        {
            string drivers = Path.Combine(StandIns.Site, "Catalog", "Drivers", catalog.ProductId + ".gz");
            XElement root;
            using (var gzip = new GZipStream(File.OpenRead(drivers), CompressionMode.Decompress))
                root = XElement.Load(gzip);
            if (Set(root, id, nameValues))
            {
                using (var gzip = new GZipStream(File.Create(drivers), CompressionMode.Compress))
                {
                    byte[] xml = Encoding.UTF8.GetBytes(root.ToString());
                    gzip.Write(xml, 0, xml.Length);
                }
                return;
            }
            string apps = Path.Combine(StandIns.Site, "Catalog", "Apps.xml");
            root = XElement.Load(apps);
            if (!Set(root, id, nameValues))
                throw new ArgumentException("No catalog entry " + id);
            File.WriteAllText(apps, root.ToString());
        }

        private static bool Set(XElement root, string id, string[] nameValues)
        {
            var entry = root.Descendants().FirstOrDefault(e => (e.Name == "Driver" || e.Name == "App") && (string)e.Attribute("ID") == id);
            for (int i = 0; entry != null && i < nameValues.Length; i += 2)
                entry.SetAttributeValue(nameValues[i], nameValues[i + 1]);
            return entry != null;
        }

        /// <summary>
        /// Initializes the client, polls until the updates are listed, then downloads those whose
        /// names contain one of the comma-separated texts and waits until they are downloaded.
        /// </summary>
        public static void ScanAndDownload(TrayClient client, string names)
        {
            Scan(client);
            client.Session.Download(client.Pick(names));
            ServiceRunner.WaitForCallback(client, "SetAppStateData Downloaded", 120);
        }

        /// <summary>
        /// Scans and downloads as ScanAndDownload, then installs those updates (install, or
        /// install-bios) and returns the InstallationComplete callback.
        /// </summary>
        public static string ScanDownloadAndInstall(TrayClient client, string names, bool bios = false)
        {
            ScanAndDownload(client, names);
            if (bios)
                client.Session.InstallBios(client.Pick(names));
            else
                client.Session.Install(client.Pick(names));
            return ServiceRunner.WaitForCallback(client, "SetAppStateData InstallationComplete", 120);
        }

        /// <summary>
        /// Lists the program as installed in this version under the Uninstall key, as its
        /// installer does, or removes its entry (null); a service started afterwards reads it.
        /// </summary>
        public static void SetInstalled(string displayName, string version)
        {
            string key = k.ConfigKey.uninstall32RegKey + @"\" + displayName;
            if (version == null)
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
                return;
            }
            using (var entry = Registry.LocalMachine.CreateSubKey(key))
            {
                entry.SetValue("DisplayName", displayName);
                entry.SetValue("DisplayVersion", version);
            }
        }

        public static void Scan(TrayClient client)
        {
            if (!client.Session.Initialize(1, k.WcfAuthKey))
                throw new InvalidOperationException("Initialize refused");
            client.Session.SetAppSettingInt(k.ConfigKey.ManualCheckForUpdates, 1);
            client.Session.PollForUpdates();
            ServiceRunner.WaitForCallback(client, "SetAppStateData Listed", 120);
        }

        /// <summary>
        /// A copy of the sample machine file with this BIOS revision and AdminPasswordStatus.
        /// </summary>
        public static string MachineFile(string biosVersion = "1.14.0", int adminPasswordStatus = 0)
        {
            var machine = XElement.Load(SampleMachine);
            Property(machine, "Win32_BIOS", "SMBIOSBIOSVersion").Value = biosVersion;
            Property(machine, "Win32_ComputerSystem", "AdminPasswordStatus").Value = adminPasswordStatus.ToString();
            string path = NewFile("machine.xml");
            machine.Save(path);
            return path;
        }

        private static XElement Property(XElement machine, string className, string name)
        {
            return machine.Descendants("Class").Single(c => (string)c.Attribute("Name") == className)
                .Descendants("Property").Single(p => (string)p.Attribute("Name") == name);
        }

        /// <summary>
        /// The recorded telemetry requests of this event type for this package (AdditionalData1),
        /// waiting up to ten seconds for one.
        /// </summary>
        public static string[] Events(string eventType, string packageId)
        {
            string type = "\"eventTypeName\": \"" + eventType + "\"", package = "\"additionalData1\": \"" + packageId + "\"";
            return StandIns.Telemetry(type, package).Where(l => l.Contains(type) && l.Contains(package)).ToArray();
        }

        /// <summary>
        /// The service's failed-install list as it saved it.
        /// </summary>
        public static FailedInstallList FailedInstalls()
        {
            string xml = XElement.Load(PersistentState).Element("SuccessfulDUPInstalls").Value;
            return (FailedInstallList)new XmlSerializer(typeof(FailedInstallList)).Deserialize(new StringReader(xml));
        }

        /// <summary>
        /// Forgets failed installs and BIOS attempts (while the service is stopped), so that a
        /// later start neither retries them nor holds the BIOS back.
        /// </summary>
        public static void ForgetInstalls()
        {
            File.Delete(PersistentState);
            // The in-process InstallationManager test fills this process's own copy of the list,
            // which a later in-process save would write back.
            object state = typeof(InstallationManager).Assembly.GetType("PrisaRix.WindowsService.State").GetProperty("Default").GetValue(null);
            var failed = (FailedInstallList)state.GetType().GetProperty("SuccessfulDUPInstalls").GetValue(state);
            if (failed != null)
                failed.FailedInstalls.Clear();
            RegistryHelper.SaveSetting(k.ConfigKey.SystemRestarted, 0);
            RegistryHelper.SaveSetting(k.ConfigKey.BiosInstallAttempted, 0);
            RegistryHelper.SaveSetting(k.ConfigKey.BiosInstallAttempts, 0);
            RegistryHelper.SaveSetting(k.ConfigKey.LastBiosRevInstalled, "");
        }
    }
}
