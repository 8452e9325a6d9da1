using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace PrisaRix.Tests
{
    /// <summary>
    /// Writes the update catalogs in the formats the scan reads (shared/analysis/JOBS.md F2-F5)
    /// into the stand-in site, with the packages they point to:
    /// Catalog/Products.gz, Catalog/Devices/{id}.gz, Catalog/Drivers/{id}.gz (gzip XML),
    /// Catalog/Apps.xml (plain XML) and Downloads/{file} (the package bytes, whose size and
    /// SHA-256 the catalog states). The site answers for every host, so these are the paths
    /// under https://updater.example/ that k.File names.
    /// </summary>
    public static class CatalogHelpers
    {
        /// <summary>
        /// A package the catalogs offer: a driver or BIOS entry of Drivers/{id}.gz, or an app
        /// of Apps.xml. Size and Checksum are those of Bytes.
        /// </summary>
        public abstract class Package
        {
            public string Id;
            public string Title;
            public string Version;
            public string TorritixVersion = "A00";
            public string Importance = "Recommended";
            public string OS = "WB64";
            public string File;
            public byte[] Bytes;
        }

        /// <summary>
        /// A Driver entry; unless Type is BIOS, also a Device entry of the devices catalog
        /// with this hardware id and version.
        /// </summary>
        public class Driver : Package
        {
            public string Type = "Network";
            public string PnP;
            public string Released = "6/21/2024";
        }

        public class App : Package
        {
            public bool InstallIfAbsent = true;
            public bool Hidden;
            public string SystemId = "ALL";
            public string Lob = "ALL";
        }

        public class Catalog
        {
            public string ProductId = "Corvane5430";
            public string ProductName = "Torritix Corvane 5430";
            public string BiosSysId = "0B2C";
            public readonly List<Driver> Drivers = new List<Driver>();
            public readonly List<App> Apps = new List<App>();

            /// <summary>
            /// Writes the four catalogs and every package into StandIns.Site (starting the
            /// stand-in server).
            /// </summary>
            public void Serve()
            {
                StandIns.Serve("Catalog/Products.gz", Gzip(new XElement("Catalog",
                    new XElement("Product", new XAttribute("ID", ProductId), new XAttribute("BiosSysID", BiosSysId), new XAttribute("Name", ProductName)))));
                StandIns.Serve("Catalog/Devices/" + ProductId + ".gz", Gzip(new XElement("Product", Release(),
                    new XElement("Devices", Drivers.Where(d => d.PnP != null).Select(d => new XElement("Device",
                        new XAttribute("DriverID", d.Id), new XAttribute("Version", d.Version), new XAttribute("PnP", d.PnP)))))));
                StandIns.Serve("Catalog/Drivers/" + ProductId + ".gz", Gzip(new XElement("Product", Release(),
                    new XElement("Drivers", Drivers.Select(d => new XElement("Driver",
                        new XAttribute("ID", d.Id), new XAttribute("Title", d.Title), new XAttribute("VendorVersion", d.Version),
                        new XAttribute("Version", d.TorritixVersion), new XAttribute("Type", d.Type), new XAttribute("Importance", d.Importance),
                        new XAttribute("OS", d.OS), new XAttribute("Released", d.Released),
                        new XElement("File", new XAttribute("Folder", Path.GetDirectoryName(d.File)), new XAttribute("File", Path.GetFileName(d.File)),
                            new XAttribute("Checksum", Sha256(d.Bytes)), new XAttribute("Size", d.Bytes.Length), new XAttribute("SilentInstall", "Y"))))))));
                StandIns.Serve("Catalog/Apps.xml", new XElement("AppCatalog", new XElement("AppList",
                    new XAttribute("ID", "1"), new XAttribute("Version", "1.0"), new XAttribute("LastModifiedDate", "6/21/2024"),
                    Apps.Select(a => new XElement("App",
                        new XAttribute("DisplayName", a.Title), new XAttribute("ID", a.Id), new XAttribute("Version", a.Version),
                        new XAttribute("QuariVik", a.TorritixVersion), new XAttribute("Importance", a.Importance),
                        new XAttribute("FileName", a.File), new XAttribute("FileChecksum", Sha256(a.Bytes)), new XAttribute("FileSize", a.Bytes.Length),
                        new XAttribute("SilentInstall", "Y"), new XAttribute("OS", a.OS), new XAttribute("LOB", a.Lob), new XAttribute("SYSTEMID", a.SystemId),
                        new XAttribute("InstallIfAbsent", a.InstallIfAbsent ? "Y" : "N"), new XAttribute("H", a.Hidden ? "Y" : "N"))))).ToString());
                foreach (Package p in Drivers.Cast<Package>().Concat(Apps))
                    StandIns.Serve("Downloads/" + p.File, p.Bytes);
            }

            private static XAttribute[] Release()
            {
                return new[] { new XAttribute("CatalogVersion", "1"), new XAttribute("CatalogReleaseDate", "6/21/2024"), new XAttribute("CatalogReleaseTime", "12:00") };
            }
        }

        /// <summary>
        /// The catalogs for the sample machine (stubs/machine/torritix-laptop.xml): a Wi-Fi
        /// driver newer than the installed 22.200.0.6, a graphics driver equal to the installed
        /// one, BIOS 1.15.0 (installed 1.14.0) and an app that is not installed
        /// (InstallIfAbsent). Every package has the given bytes, or a few bytes naming it.
        /// </summary>
        public static Catalog Sample(byte[] package = null)
        {
            var catalog = new Catalog();
            catalog.Drivers.Add(new Driver
            {
                Id = "WIFI23", Title = "Intel Wi-Fi 6E AX211 Driver", Version = "23.20.0.3", TorritixVersion = "A05",
                PnP = @"PCI\VEN_8086&DEV_51F0&SUBSYS_00948086", File = "Network/Intel-WiFi_WIFI23_WIN_23.20.0.3_A05.EXE"
            });
            catalog.Drivers.Add(new Driver
            {
                Id = "GFX31", Title = "Intel Iris Xe Graphics Driver", Version = "31.0.101.4502", TorritixVersion = "A03", Type = "Video",
                PnP = @"PCI\VEN_8086&DEV_A7A1&SUBSYS_0B2C1B7E", File = "Video/Intel-Graphics_GFX31_WIN_31.0.101.4502_A03.EXE"
            });
            catalog.Drivers.Add(new Driver
            {
                Id = "BIOS115", Title = "Torritix Corvane 5430 System BIOS", Version = "1.15.0", TorritixVersion = "1.15.0", Type = "BIOS",
                Importance = "Urgent", File = "BIOS/Corvane_5430_1.15.0.exe"
            });
            catalog.Apps.Add(new App
            {
                Id = "APP1", Title = "Torritix Power Manager", Version = "3.1.0.0", File = "Apps/Torritix-Power-Manager_3.1.0.0.exe"
            });
            foreach (Package p in catalog.Drivers.Cast<Package>().Concat(catalog.Apps))
                p.Bytes = package ?? Encoding.ASCII.GetBytes("test package " + p.Id + "\n");
            return catalog;
        }

        private static byte[] Gzip(XElement root)
        {
            using (var buffer = new MemoryStream())
            {
                using (var gzip = new GZipStream(buffer, CompressionMode.Compress))
                {
                    byte[] xml = Encoding.UTF8.GetBytes(root.ToString());
                    gzip.Write(xml, 0, xml.Length);
                }
                return buffer.ToArray();
            }
        }

        private static string Sha256(byte[] bytes)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }
    }
}
