/*
 * Loads XML catalogs and turns them into a catalog product ID, a list of Device records and lists
 * of UpdateInfo records. There are four catalogs: a product catalog, a devices catalog and a
 * drivers catalog (all gzip-compressed), and a plain-XML apps catalog. Each method chooses its
 * source the same way. When the registry debug setting equals 1, it tries the test-server URI and
 * falls back to the regular URI. Otherwise it uses a fixed path under c:\catalog when a
 * "UseLocalDrive" setting exists, or else the regular URI downloaded to a temp file.
 * GetDevicesFromCatalog matches each driver's ID against Device records of the form
 * GetDevicesForProduct builds, and reads the FMWR strings in the layout that method writes. The
 * only shared state is the static logger; failures are logged and end in "" or null rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using log4net;
using PrisaRix.Core;
using static PrisaRix.Core.k;
using PrisaRix.WindowsService.Drivers.RemoteServices;
using UpdateInfo = PrisaRix.Core.Drivers.Models.SystemUpdateInfo.UpdateInfo;
using SystemInformation = PrisaRix.Core.Drivers.Models.SystemUpdateInfo.SystemInformation;
namespace PrisaRix.WindowsService
{
    /// <summary>
    /// Stateless adapter: every call downloads and parses its catalog afresh, so instances can be
    /// created and discarded freely.
    /// </summary>
    public class ProductDevicesDataAdapter
    {
        /// <summary>
        /// Logger shared by all instances and methods.
        /// </summary>
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Returns the ID of a Product whose BiosSysID list contains this machine's platform ID, or
        /// "" when none matches or anything throws. When several products match, biosName is used
        /// to score their Name attributes and pick one.
        /// </summary>
        public string GetProductCandidate(string biosName)
        {
            try
            {
                XmlDocument webXMLDocument = new XmlDocument();
                System.IO.Stream reader;
                using (PrisaRixWebClient webClient = new PrisaRixWebClient())
                {
                    string tempFile;
                    // A value of 1 selects the test server; any other value, including the default
                    // 0, skips to the next branches.
                    if (RegistryHelper.GetSetting(ConfigKey.Debug_UseTestServerCatalogs, 0) == 1)
                    {
                        try
                        {
                            Log.InfoFormat("Attempting to read TEST SERVER product catalog: {0}", File.CatalogTestUri);
                            tempFile = FileUtils.DownloadToTempFile(File.CatalogTestUri);
                            reader = webClient.OpenRead(tempFile);
                        }
                        catch
                        {
                            Log.InfoFormat("Attempting to read product catalog: {0}", File.CatalogUri);
                            tempFile = FileUtils.DownloadToTempFile(File.CatalogUri);
                            reader = webClient.OpenRead(tempFile);
                        }
                    }
                    else if (RegistryHelper.SettingExists("UseLocalDrive"))
                    {
                        // Fixed path used only when the "UseLocalDrive" setting exists, whatever
                        // its value.
                        string localCatalog = "c:\\catalog\\Products.gz";
                        Log.InfoFormat("Attempting to read product catalog on the local machine {0}", localCatalog);
                        tempFile = FileUtils.DownloadToTempFile(localCatalog);
                        reader = webClient.OpenRead(localCatalog);
                    }
                    else
                    {
                        Log.InfoFormat("Attempting to read product catalog: {0}", File.CatalogUri);
                        tempFile = FileUtils.DownloadToTempFile(File.CatalogUri);
                        reader = webClient.OpenRead(tempFile);
                    }
                    // GZipStream created without leaveOpen, so disposing it at the end of this
                    // block also disposes reader.
                    using (var zipStream = new GZipStream(reader, CompressionMode.Decompress))
                    {
                        webXMLDocument.Load(zipStream);
                    }
                }
                try
                {
                    // reader has normally been disposed already through the GZipStream above, so
                    // any exception from this second close is ignored.
                    reader.Close();
                }
                catch (Exception)
                {
                }
                List<XmlNode> winNodes = new List<XmlNode>();
                List<XmlNode> nodes = new List<XmlNode>();
                string catalogFileName = "";
                // Path is relative to the document, so the root element must be Catalog with
                // Product children; any other root yields an empty list and the result "".
                XmlNodeList catalogList = webXMLDocument.SelectNodes("Catalog/Product");
                if (nodes == null)
                    return null;
                // Both the WMI platform ID and every catalog ID go through the same
                // stripLeadingZeros helper and are then uppercased, so the comparison ignores case
                // and is normalized the same way on both sides.
                string systemId = MiscUtils.stripLeadingZeros(WMIUtils.GetPlatformId());
                Log.InfoFormat("Searching Products catalog for systemID: {0}", systemId);
                foreach (object obj in catalogList)
                {
                    XmlNode node = (XmlNode) obj;
                    if (node.Attributes == null)
                        continue;
                    // nodes holds every Product that has attributes, whether or not it matches.
                    nodes.Add(node);
                    string biosSysIds = node.Attributes["BiosSysID"].Value;
                    // A BiosSysID such as "0A1_0B2,0C3" yields three IDs. The break leaves only
                    // this inner loop, so each matching product is added to winNodes once.
                    // catalogFileName ends up holding the ID of the last matching product in
                    // catalog order.
                    foreach (string s in biosSysIds.Split('_',','))
                    {
                        string lookupId = MiscUtils.stripLeadingZeros(s);
                        if (lookupId.ToUpper() == systemId.ToUpper())
                        {
                            catalogFileName = node.Attributes["ID"].Value;
                            winNodes.Add(node);
                            Log.InfoFormat("Found match in Products catalog for systemID: {0} {1}", lookupId, catalogFileName);
                            break;
                        }
                    }
                }
                // With no match, catalogFileName stays "" and that empty string is what the method
                // returns.
                if (catalogFileName == "")
                    Log.InfoFormat("Unable to find catalog for systemID: {0}", systemId);
                // The name-scoring pass runs only when two or more products share the platform ID.
                // With exactly one match, its ID is returned unchanged.
                if (winNodes.Count > 1)
                {
                    // A candidate must score strictly more than 4 to replace the last match, so
                    // without a serial-code hit and at least one word hit, the last matching ID
                    // from the loop above stands.
                    int matchScore = 4;
                    string serialCode = "";

                    // When the uppercased name contains an 'R' and either starts with 'M' or
                    // contains "AURORA", it is cut in two at the first 'R': "M15R3" gives "M15"
                    // and "R3". Otherwise it is split on spaces: "LAPTOP 7590 X" gives three
                    // words. The 'R' test comes first, so an empty name never reaches the [0]
                    // index; a null name throws and the method returns "".
                    string[] words = biosName.ToUpper().IndexOf('R') >= 0 && (biosName.ToUpper()[0]=='M' || biosName.ToUpper().Contains("AURORA")) ? new string[] { biosName.ToUpper().Substring(0, biosName.ToUpper().IndexOf('R')), biosName.ToUpper().Substring(biosName.ToUpper().IndexOf('R')) } : biosName.ToUpper().Split(' ');
                    foreach (string word in words)
                    {
                        // Only the first run of digits in each word is measured. "7590" qualifies
                        // with four digits, but "A1B234" does not, because its first run "1" has
                        // length 1. serialCode is the first word that qualifies, or "" if none
                        // does.
                        var numMatch = new System.Text.RegularExpressions.Regex(@"\d+").Match(word);
                        if (numMatch.Success && numMatch.Length > 2)
                        {
                            serialCode = word;
                            break;
                        }
                    }
                    // Because this block only runs when winNodes has more than one entry, the
                    // matching products are the ones scored.
                    List<XmlNode> nodesToParse = nodes;
                    if (winNodes.Count > 1)
                        nodesToParse = winNodes;
                    // Score is 4 when the uppercased Name contains serialCode, plus 1 for each
                    // word it contains. For words "LAPTOP","7590" with serial "7590", a Name
                    // "LAPTOP 7590" scores 4+2=6 and beats the threshold. On equal scores the
                    // earlier node keeps the win because the comparison is strict.
                    foreach (XmlNode node in nodesToParse)
                    {
                        if (node.Attributes == null)
                            continue;
                        // A candidate without Name or ID attributes throws here and the whole
                        // method returns "".
                        string productName = node.Attributes["Name"].Value.ToUpper();
                        string catalogId = node.Attributes["ID"].Value;
                        int compareScore = 0;
                        if (serialCode != "" && productName.Contains(serialCode))
                            compareScore = 4;
                        foreach (string biosComparer in words)
                        {
                            if (productName.Contains(biosComparer))
                                compareScore++;
                        }
                        if (compareScore > matchScore)
                        {
                            matchScore = compareScore;
                            catalogFileName = catalogId;
                        }
                    }
                }
                Log.InfoFormat("Using catalog file name: {0}", catalogFileName);
                return catalogFileName;
            }
            catch (Exception ex)
            {
                // Every failure, including download, decompression, XML parsing or a Product
                // missing its BiosSysID attribute, ends in the empty-string return below.
                Log.ErrorFormat("Error with catalog of platform catalogs: {0}", ex.Message);
            }
            return "";
        }
        /// <summary>
        /// Builds one Device per entry found under Product/Devices/Device, Product/Packages/PnP,
        /// Product/Packages/FMWR and Product/Packages/InstalledMsi. Each Device carries the entry's
        /// DriverID and exactly one PnP string. The URIs are built before the try, so a format
        /// string that produces an invalid URI throws to the caller instead of returning null.
        /// </summary>
        public List<Device> GetDevicesForProduct(string productCode)
        {
            Uri devicesUri = new Uri(string.Format(File.DevicesUri, productCode));
            Uri devicesTestUri = new Uri(string.Format(File.DevicesTestUri, productCode));
            try
            {
                var devicelist = new List<Device>();
                string tempFile = string.Empty;
                var doc = new XmlDocument();
                System.IO.Stream reader;

                using (PrisaRixWebClient webClient = new PrisaRixWebClient())
                {
                    if (RegistryHelper.GetSetting(ConfigKey.Debug_UseTestServerCatalogs, 0) == 1)
                    {
                        try
                        {
                            Log.InfoFormat("Attempting to read TEST SERVER devices catalog: {0}", devicesTestUri);
                            tempFile = FileUtils.DownloadToTempFile(devicesTestUri);
                            reader = webClient.OpenRead(tempFile);
                        }
                        catch
                        {
                            Log.InfoFormat("Attempting to read devices catalog: {0}", devicesUri);
                            tempFile = FileUtils.DownloadToTempFile(devicesUri);
                            reader = webClient.OpenRead(tempFile);
                        }
                    }
                    else if (RegistryHelper.SettingExists("UseLocalDrive"))
                    {
                        // Local mode reads the gz file directly from this per-product path; no
                        // temp-file copy is made.
                        string localCatalog = "c:\\catalog\\devices\\" + productCode + ".gz";
                        try
                        {
                            Log.InfoFormat("Attempting to read LOCAL DRIVE devices catalog: {0}", localCatalog);
                            reader = webClient.OpenRead(localCatalog);
                        }
                        catch (Exception ex)
                        {
                            Log.Info("Error reading local device catalog: " + localCatalog);
                            Log.Info(ex.Message);
                            reader = webClient.OpenRead(localCatalog);
                        }
                    }
                    else
                    {
                        Log.InfoFormat("Attempting to read devices catalog: {0}", devicesUri);
                        tempFile = FileUtils.DownloadToTempFile(devicesUri);
                        reader = webClient.OpenRead(tempFile);
                    }
                    // leaveOpen is true here, so reader is still open after decompression, and the
                    // Close call below is what releases it.
                    using (var zipStream = new GZipStream(reader, CompressionMode.Decompress, true))
                    {
                        doc.Load(zipStream);
                    }
                }
                try
                {
                    reader.Close();
                }
                catch
                {
                }

                // Logs version and release info for the root Product element only. A missing
                // attribute just skips the log line.
                XmlNodeList products = doc.SelectNodes("Product");
                if (products != null)
                    foreach (XmlNode product in products)
                    {
                        try
                        {
                            Log.InfoFormat("Device Catalog Info for {0}: Version: {1} Release Date: {2} {3}", productCode, product.Attributes["CatalogVersion"].Value, product.Attributes["CatalogReleaseDate"].Value, product.Attributes["CatalogReleaseTime"].Value);
                        }
                        catch
                        {
                        }
                    }

                // Entries missing DriverID, Version or PnP throw inside the per-entry try and are
                // silently left out. No deduplication is done, so one DriverID can yield several
                // Device records, each with its own PnP string.
                XmlNodeList productDevices = doc.SelectNodes("Product/Devices/Device");
                if (productDevices != null)
                    foreach (XmlNode devicenode in productDevices)
                    {
                        try
                        {
                            var device = new Device();
                            device.ID = devicenode.Attributes["DriverID"].Value;
                            device.VendorVersion = devicenode.Attributes["Version"].Value;
                            device.PnP = new List<string>();
                            device.PnP.Add(devicenode.Attributes["PnP"].Value);
                            devicelist.Add(device);
                        }
                        catch
                        {
                        }

                    }
                // Package PnP entries take their hardware ID from the Code attribute instead of
                // PnP.
                productDevices = doc.SelectNodes("Product/Packages/PnP");
                if (productDevices != null)
                    foreach (XmlNode devicenode in productDevices)   //PNP
                    {
                        try
                        {
                            var device = new Device();
                            device.ID = devicenode.Attributes["DriverID"].Value;
                            device.VendorVersion = devicenode.Attributes["Version"].Value;
                            device.PnP = new List<string>();
                            device.PnP.Add(devicenode.Attributes["Code"].Value);
                            devicelist.Add(device);
                        }
                        catch
                        {
                        }

                    }
                // Firmware entries have no VendorVersion. The PnP string is "productID vendorID
                // PackratID" joined by single spaces, which GetDevicesFromCatalog later splits
                // back into deviceId, vendorId and a version.
                productDevices = doc.SelectNodes("Product/Packages/FMWR");
                if (productDevices != null)
                    foreach (XmlNode devicenode in productDevices)  //Flash
                    {
                        try
                        {
                            var device = new Device();
                            device.ID = devicenode.Attributes["DriverID"].Value;
                            device.PnP = new List<string>();
                            device.PnP.Add(devicenode.Attributes["productID"].Value + " " + devicenode.Attributes["vendorID"].Value + " " + devicenode.Attributes["PackratID"].Value);
                            devicelist.Add(device);
                        }
                        catch
                        {
                        }

                    }

                // Installed-MSI entries are stored like package PnP entries, with Code as the
                // single PnP string.
                productDevices = doc.SelectNodes("Product/Packages/InstalledMsi");
                if (productDevices != null)
                    foreach (XmlNode devicenode in productDevices)  //Msi
                    {
                        try
                        {
                            var device = new Device();
                            device.ID = devicenode.Attributes["DriverID"].Value;
                            device.VendorVersion = devicenode.Attributes["Version"].Value;
                            device.PnP = new List<string>();
                            device.PnP.Add(devicenode.Attributes["Code"].Value);
                            devicelist.Add(device);
                        }
                        catch
                        {
                        }

                    }


                // The list may be empty when the catalog has none of the four entry kinds or every
                // entry lacked an attribute.
                return devicelist;
            }
            catch (Exception ex)
            {
                // Download, decompression and XML load failures end here, and the method returns
                // null.
                Log.ErrorFormat("Error getting devices from product code: {0}", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Parses the catalog xml, using the device info for the specific product passed into the method
        /// </summary>
        /// <param name="productCode"></param>
        /// <param name="catalogDevices"></param>
        /// <returns></returns>
        public List<UpdateInfo> GetDevicesFromCatalog(string productCode, List<Device> catalogDevices)
        {
            // For each Driver in the per-product drivers catalog, builds an UpdateInfo, filters it
            // by Importance and the Criticality setting, and picks its download file. It then
            // attaches the hardware IDs of catalogDevices whose ID equals the Driver's ID
            // attribute. Drivers without a device match are dropped unless their Type is BIOS.
            // Returns the accepted items in catalog order, or null if loading fails.
            Uri driversUri = new Uri(string.Format(File.DriversUri, productCode));
            Uri driversTestUri = new Uri(string.Format(File.DriversTestUri, productCode));
            try
            {
                List<UpdateInfo> updateList = new List<UpdateInfo>();
                XmlDocument doc = new XmlDocument();

                string tempFile = string.Empty;
                System.IO.Stream reader;
                using (PrisaRixWebClient webClient = new PrisaRixWebClient())
                {
                    if (RegistryHelper.GetSetting(ConfigKey.Debug_UseTestServerCatalogs, 0) == 1)
                    {
                        try
                        {
                            Log.InfoFormat("Attempting to read TEST SERVER drivers catalog: {0}", driversTestUri);
                            tempFile = FileUtils.DownloadToTempFile(driversTestUri);
                            reader = webClient.OpenRead(tempFile);
                        }
                        catch
                        {
                            Log.InfoFormat("Attempting to read drivers catalog: {0}", driversUri);
                            tempFile = FileUtils.DownloadToTempFile(driversUri);
                            reader = webClient.OpenRead(tempFile);
                        }
                    }
                    else if (RegistryHelper.SettingExists("UseLocalDrive"))
                    {
                        string localCatalog = "c:\\catalog\\drivers\\" + productCode + ".gz";
                        Log.InfoFormat("Attempting to read LOCAL DRIVE drivers catalog: {0}", localCatalog);
                        reader = webClient.OpenRead(localCatalog);
                    }
                    else
                    {
                        Log.InfoFormat("Attempting to read drivers catalog: {0}", driversUri);
                        tempFile = FileUtils.DownloadToTempFile(driversUri);
                        reader = webClient.OpenRead(tempFile);
                    }

                    // Default leaveOpen is false, so disposing the GZipStream also disposes
                    // reader, and the close below only tolerates that.
                    using (var zipStream = new GZipStream(reader, CompressionMode.Decompress))
                    {
                        doc.Load(zipStream);
                    }
                }
                try
                {
                    reader.Close();
                }
                catch (Exception)
                {
                }
                // Logs the drivers catalog's version and release attributes from the root Product
                // element only. A missing attribute just skips the log line.
                XmlNodeList products = doc.SelectNodes("Product");
                if (products != null)
                    foreach (XmlNode product in products)
                    {
                        try
                        {
                            Log.InfoFormat("Driver Catalog Info for {0}: Version: {1} Release Date: {2} {3}", productCode, product.Attributes["CatalogVersion"].Value, product.Attributes["CatalogReleaseDate"].Value, product.Attributes["CatalogReleaseTime"].Value);
                        }
                        catch
                        {
                        }
                    }
                XmlNodeList productDrivers = doc.SelectNodes("Product/Drivers/Driver");
                // Counter for CatalogPosition. It starts at 1 and only advances for items that are
                // added, so accepted drivers are numbered 1, 2, 3 in catalog order with no gaps.
                Int64 position = 1;
                if (productDrivers != null)
                    foreach (XmlNode devicenode in productDrivers)
                    {
                        try
                        {
                            var updateInfo = new UpdateInfo();
                            updateInfo.pciInfo = new List<UpdateInfo.PciInfo>();
                            updateInfo.ApplicableOperatingSystems = new List<SystemInformation.OSIdentification>();
                            updateInfo.ApplicableSystemIds = new List<string>();
                            updateInfo.NetworkCredentials = null;

                            if (devicenode.Attributes == null)
                                continue;
                            // The Random instance is used only to fill placeholder values for this
                            // driver.
                            var rnd = new Random();
                            updateInfo.DisplayName = MiscUtils.ValidateXMLValue(devicenode.Attributes["Title"].Value);
                            updateInfo.PackageId = devicenode.Attributes["ID"].Value;
                            updateInfo.Version = devicenode.Attributes["VendorVersion"].Value;
                            // Placeholder only: it is overwritten by each qualifying File entry's
                            // Checksum, or set to "" when that attribute is absent.
                            updateInfo.Hash = rnd.Next(10000000, 99999999).ToString();
                            updateInfo.dateTime = System.DateTime.Now.ToLongDateString() + " " + System.DateTime.Now.ToLongTimeString();
                            // Note the mapping: Version comes from the VendorVersion attribute and
                            // TorritixVersion from the Version attribute.
                            updateInfo.TorritixVersion = devicenode.Attributes["Version"].Value;
                            updateInfo.ComponentType = devicenode.Attributes["Type"].Value;

                            // Title, ID, VendorVersion, Version, Type and Importance are required.
                            // If any is missing, the exception is caught at the bottom of the loop
                            // and the driver is logged and dropped.
                            updateInfo.Importance = devicenode.Attributes["Importance"].Value;
                            // Each optional attribute has its own try so a missing one falls back
                            // to a default. UploadDUPLog must be exactly "Y", while Reboot,
                            // VersionCheck and BlockSleepState are uppercased first, so "y" also
                            // counts. The 1 == 1 and 1 == 0 expressions are just true and false.
                            try
                            {
                                updateInfo.UploadDUPLog = devicenode.Attributes["UploadDUPLog"].Value == "Y" ? 1 == 1 : 1 == 0;
                            }
                            catch
                            {
                                updateInfo.UploadDUPLog = false;
                            }
                            try
                            {
                                updateInfo.AdditionalLogFiles = devicenode.Attributes["AdditionalLogFiles"].Value;
                            }
                            catch
                            {
                                updateInfo.AdditionalLogFiles = "";
                            }
                            try
                            {
                                updateInfo.CommandLineArgs = devicenode.Attributes["CommandLineArgs"].Value;
                            }
                            catch
                            {
                                updateInfo.CommandLineArgs = "";
                            }
                            try
                            {
                                updateInfo.RebootRequired = devicenode.Attributes["Reboot"].Value.ToUpper() == "Y" ? 1 == 1 : 1 == 0;
                            }
                            catch
                            {
                                updateInfo.RebootRequired = false;
                            }
                            try
                            {
                                updateInfo.ReleaseDate = devicenode.Attributes["Released"].Value;
                            }
                            catch
                            {
                                // When Released is absent, a fixed fallback string is stored.
                                updateInfo.ReleaseDate = "5/19/2006";
                            }
                            try
                            {
                                updateInfo.VersionCheck = devicenode.Attributes["VersionCheck"].Value.ToUpper() == "Y" ? 1 == 1 : 1 == 0;
                            }
                            catch
                            {
                                // VersionCheck is on when the attribute is absent. Only an
                                // explicit value other than "Y" or "y" turns it off.
                                updateInfo.VersionCheck = true;
                            }
                            try
                            {
                                updateInfo.BlockSleepState = devicenode.Attributes["BlockSleepState"].Value.ToUpper() == "Y" ? 1 == 1 : 1 == 0;
                            }
                            catch
                            {
                                updateInfo.BlockSleepState = false;
                            }
                            // With Criticality 1 only "urgent" items pass. With any other value,
                            // including the default 2, "urgent" and "recommended" pass. Both
                            // checks are case-insensitive, so an Importance of "Optional" is
                            // always skipped.
                            var criticality = RegistryHelper.GetSetting(ConfigKey.Criticality, 2);
                            if (criticality == 1 && updateInfo.Importance.ToLower() != "urgent")
                            {
                                Log.InfoFormat("Skipping {0}", updateInfo.PackageId);
                            
                                continue;
                            }else if (updateInfo.Importance.ToLower() != "urgent" && updateInfo.Importance.ToLower() != "recommended")
                            {
                                Log.InfoFormat("Skipping {0}", updateInfo.PackageId);
                            
                                continue;
                            }
                            updateInfo.ApplicableLobs = new List<string>();
                            try
                            {
                                // Every qualifying File child overwrites RemoteFilePath, Hash,
                                // Size and SilentInstall, so the last qualifying File wins. The
                                // path is Folder\File when both exist, else FileName; a File with
                                // neither is ignored.
                                XmlNodeList fileNode = devicenode.SelectNodes("File");
                                foreach (XmlNode node in fileNode)
                                {
                                    string fileName = "";
                                    try
                                    {
                                        fileName = node.Attributes["Folder"].Value + "\\" + node.Attributes["File"].Value;
                                    }
                                    catch
                                    {
                                        try { fileName = node.Attributes["FileName"].Value; }
                                        catch { continue; }
                                    }
                                    // Names ending in "_zpe.exe" or ".zip" are never chosen.
                                    // Neither is any 11-character name starting with 'r', such as
                                    // "rabcdef.exe". The length test applies to the combined
                                    // Folder\File string when a folder is present.
                                    if (fileName.ToLower().EndsWith("_zpe.exe"))
                                        continue;
                                    if (fileName.ToLower().EndsWith(".zip"))
                                        continue;
                                    if (fileName.Length == 11 && fileName.ToLower().StartsWith("r"))
                                        continue;
                                    // Backslashes become forward slashes, so "drivers\setup.exe"
                                    // is stored as "drivers/setup.exe".
                                    updateInfo.RemoteFilePath = fileName.Replace("\\","/");

                                    try
                                    {
                                        updateInfo.Hash = node.Attributes["Checksum"].Value;
                                    }
                                    catch
                                    {
                                        updateInfo.Hash = "";
                                    }
                                    try
                                    {
                                        updateInfo.Size = node.Attributes["Size"].Value;
                                    }
                                    catch
                                    {
                                        updateInfo.Size = rnd.Next(10000000, 99999999).ToString();
                                    }
                                    try
                                    {
                                        // Must be exactly "Y" to be true. When the attribute is
                                        // absent the default is true.
                                        updateInfo.SilentInstall = node.Attributes["SilentInstall"].Value == "Y";
                                    }
                                    catch
                                    {
                                        updateInfo.SilentInstall = true;
                                    }
                                }
                                // A driver with no qualifying file is skipped. Other exceptions
                                // inside this file-parsing block are swallowed, and processing
                                // goes on with whatever fields were already set.
                                if (string.IsNullOrEmpty(updateInfo.RemoteFilePath))
                                {
                                    Log.InfoFormat("No valid DUP file found for {0}", updateInfo.PackageId);
                                    continue;
                                }
                            }catch
                            {
                            }

                            // Every Device whose ID matches contributes its PnP strings, so
                            // duplicate Device records for one driver merge here. found becomes
                            // true on any ID match, even if none of the PnP strings yields a
                            // PciInfo.
                            string driverCheckId = devicenode.Attributes["ID"].Value;
                            bool found = false;
                            foreach (Device catalogDevice in catalogDevices)
                            {
                                if (catalogDevice.ID == driverCheckId)
                                {
                                    found = true;
                                    foreach (string devicePnP in catalogDevice.PnP)
                                    {
                                        UpdateInfo.PciInfo pnPItem = null;
                                        // Three forms are handled. Strings starting with '*' or
                                        // "ACPI" are kept whole in vendorId. FRMW components use
                                        // the space-separated triple. Anything else is parsed as a
                                        // bus hardware ID. An empty PnP string throws on the [0]
                                        // index, and the whole driver is dropped by the outer
                                        // catch.
                                        if (devicePnP[0] == '*' || devicePnP.ToUpper().StartsWith("ACPI"))
                                        {
                                            pnPItem = new UpdateInfo.PciInfo();
                                            pnPItem.vendorId = devicePnP;
                                        }
                                        else if (updateInfo.ComponentType.ToUpper() == "FRMW")
                                        {
                                            pnPItem = new UpdateInfo.PciInfo();
                                            string[] parts = devicePnP.Split(' ');
                                            try
                                            {
                                                pnPItem.deviceId = parts[0];
                                                pnPItem.vendorId = parts[1];
                                                pnPItem.driverVersion = parts[2] + ".0";
                                                updateInfo.Version = parts[2] + ".0";
                                            }
                                            catch
                                            {
                                                continue;
                                            }

                                        }
                                        else
                                        {

                                            // Only the segment after the first backslash is kept:
                                            // "PCI\VEN_AAAA&DEV_BBBB&SUBSYS_CCCCDDDD" becomes
                                            // "VEN_AAAA&DEV_BBBB&SUBSYS_CCCCDDDD". For "A\B\C"
                                            // only "B" survives.
                                            string hardwareId = devicePnP.Contains("\\") ? devicePnP.Split('\\')[1] : devicePnP;
                                            var hardwareIdItems = hardwareId.Split('&');

                                            // When the first item holds neither VEN nor VID, every
                                            // item moves one slot left. The array length does not
                                            // change, so the last item appears twice:
                                            // "CC_01&VEN_AAAA&DEV_BBBB" becomes
                                            // "VEN_AAAA","DEV_BBBB","DEV_BBBB".
                                            if (!hardwareIdItems[0].ToUpper().Contains("VEN") && !hardwareIdItems[0].ToUpper().Contains("VID"))
                                            {
                                                for (int i = 1; i < hardwareIdItems.Length; i++)
                                                {
                                                    hardwareIdItems[i - 1] = hardwareIdItems[i];
                                                }
                                            }

                                            // Without at least two items there is no vendor/device
                                            // pair, so this PnP string adds nothing.
                                            if (hardwareIdItems.Length < 2)
                                            {
                                                continue;
                                            }

                                            pnPItem = new UpdateInfo.PciInfo();
                                            if (hardwareIdItems.Length > 0)
                                            {
                                                // The value after the first underscore is used:
                                                // "VEN_AAAA" gives "AAAA", and an item without '_'
                                                // is used whole.
                                                pnPItem.vendorId = hardwareIdItems[0].Contains("_") ? hardwareIdItems[0].Split('_')[1] : hardwareIdItems[0];
                                            }

                                            if (hardwareIdItems.Length > 1)
                                            {
                                                pnPItem.deviceId = hardwareIdItems[1].Contains("_") ? hardwareIdItems[1].Split('_')[1] : hardwareIdItems[1];
                                            }

                                            if (hardwareIdItems.Length > 2)
                                            {
                                                //This can be either '&SUBSYS_'+'AAAAAAAA' or '&SUBSYS_'+'AAAA'+'BBBB'
                                                //where AAAAAAAA represents the sub device id and BBBB represents the sub vendor id
                                                //notice the instance with only the sub device id, or also containing the sub vendor id
                                                //we have to grab the first 4 always, and then the next four (if any) for the subvendor id 
                                                //but just in case, lets wrap it in a try/catch so it cannot die
                                                try
                                                {
                                                    // For "SUBSYS_CCCCDDDD", subDeviceId is "CCCC" and
                                                    // subVendorId is "DDDD". With only four characters,
                                                    // subDeviceId is still set before the second
                                                    // Substring throws, and subVendorId stays unset.
                                                    pnPItem.subDeviceId = hardwareIdItems[2].Contains("_") ? hardwareIdItems[2].Split('_')[1].Substring(0, 4) : hardwareIdItems[2].Substring(0, 4);
                                                    pnPItem.subVendorId = hardwareIdItems[2].Contains("_") ? hardwareIdItems[2].Split('_')[1].Substring(4, 4) : hardwareIdItems[2].Substring(4, 4);
                                                }
                                                catch 
                                                { 

                                                }
                                            }
                                        }
                                        // A non-empty VendorVersion from the devices catalog wins.
                                        // FMWR devices never have one, so they take the update's
                                        // Version, which the FRMW branch has just set to parts[2]
                                        // + ".0".
                                        if (catalogDevice.VendorVersion != null && catalogDevice.VendorVersion != "")
                                            pnPItem.driverVersion = catalogDevice.VendorVersion;
                                        else
                                            pnPItem.driverVersion = updateInfo.Version;
                                        // Duplicates are judged on vendor, device, sub-device and
                                        // sub-vendor IDs only. The first entry's driverVersion is
                                        // kept, and later ones with the same IDs are discarded.
                                        bool dupe = false;
                                        foreach (UpdateInfo.PciInfo pnPCheck in updateInfo.pciInfo)
                                        {
                                            if (pnPCheck.vendorId == pnPItem.vendorId && pnPCheck.deviceId == pnPItem.deviceId && pnPCheck.subDeviceId == pnPItem.subDeviceId && pnPCheck.subVendorId == pnPItem.subVendorId)
                                                dupe = true;
                                        }
                                        if(!dupe)
                                            updateInfo.pciInfo.Add(pnPItem);
                                    }
                                }
                            }
                            // BIOS components are kept even when the devices catalog has no entry
                            // for them. Every other type without a match is logged and skipped.
                            if (!found && updateInfo.ComponentType.ToUpper()!="BIOS")
                            {
                                Log.InfoFormat("Unable to find SWB {0} for driver {1} in devices catalog.)", updateInfo.PackageId, updateInfo.DisplayName);
                                continue;
                            }

                            // A matched non-BIOS driver whose PnP strings all failed to parse has
                            // no PciInfo and is not added, though it still passes through the OS
                            // parsing below.
                            if (updateInfo.pciInfo.Count > 0 || updateInfo.ComponentType.ToUpper() == "BIOS")
                            {
                                updateInfo.CatalogPosition = position++;
                                updateList.Add(updateInfo);
                                Log.InfoFormat("Catalog contains Driver for this system: {0} {1} ({2})", updateInfo.PackageId, updateInfo.DisplayName, updateInfo.Version);
                                Log.InfoFormat("   Driver Rev: {0}", updateInfo.Version);
                            }

                            // This runs after the item is added. ApplicableOperatingSystems is the
                            // same List instance created at the top of the loop, so codes appended
                            // here show on the stored item. A missing OS attribute throws after
                            // the add, and the item stays in the list with an empty OS list.
                            string os = devicenode.Attributes["OS"].Value;
                            // "A,B_C" yields three OS codes "A", "B" and "C", because both '_' and
                            // ',' act as separators.
                            foreach (string o in os.Split('_',','))
                            {
                                var osiTemp = new SystemInformation.OSIdentification();
                                osiTemp.OSCode = o;
                                updateInfo.ApplicableOperatingSystems.Add(osiTemp);
                            }


                        }
                        catch
                        {
                            // devicenode.Name is the element name, so this line identifies the
                            // failure as coming from a Driver entry rather than naming the
                            // package.
                            Log.InfoFormat("Error reading catalog data for Driver for: {0})", devicenode.Name);

                        }

                    }

                // updateList may be empty when no driver passed the filters. Null is returned only
                // when loading or parsing the catalog itself failed.
                Log.Debug("Done Parsing.");
                return updateList;
            }
            catch (Exception ex)
            {
                Log.InfoFormat("Exception attempting to parse: {0}\n{1}", File.DevicesUri, ex);
            }
            return null;
        }

        /// <summary>
        /// Parses the apps catalog xml
        /// </summary>
        /// <returns>UpdateInfoList</returns>
        public List<UpdateInfo> GetAppsFromCatalog()
        {
            // Reads the apps catalog, which is plain XML with no gzip layer. Each App of the first
            // AppList whose Version is exactly "1.0" becomes an UpdateInfo with ComponentType
            // "APP". Apps are filtered by Importance and the Criticality setting, as in
            // GetDevicesFromCatalog. No device matching is done; OS, LOB and system ID lists are
            // copied from the attributes instead.
            Uri appsUri = new Uri(File.AppsUri);
            Uri appsTestUri = new Uri(File.AppsTestUri);
            try
            {
                List<UpdateInfo> updateList = new List<UpdateInfo>();
                XmlDocument doc = new XmlDocument();

                string tempFile = string.Empty;
                System.IO.Stream reader;
                using (PrisaRixWebClient webClient = new PrisaRixWebClient())
                {
                    if (RegistryHelper.GetSetting(ConfigKey.Debug_UseTestServerCatalogs, 0) == 1)
                    {
                        try
                        {
                            Log.InfoFormat("Attempting to read TEST SERVER apps catalog: {0}", appsTestUri);
                            tempFile = FileUtils.DownloadToTempFile(appsTestUri);
                            reader = webClient.OpenRead(tempFile);
                        }
                        catch
                        {
                            Log.InfoFormat("Attempting to read apps catalog: {0}", appsUri);
                            tempFile = FileUtils.DownloadToTempFile(appsUri);
                            reader = webClient.OpenRead(tempFile);
                        }
                    }
                    else if (RegistryHelper.SettingExists("UseLocalDrive"))
                    {
                        Log.InfoFormat("Attempting to read LOCAL DRIVE apps catalog: {0}", "c:\\catalog\\Apps.xml");
                        // Local mode opens Apps.xml in place, uncompressed and without a temp
                        // copy.
                        reader = webClient.OpenRead("c:\\catalog\\Apps.xml");
                    }
                    else
                    {
                        Log.InfoFormat("Attempting to read apps catalog: {0}", appsUri);
                        tempFile = FileUtils.DownloadToTempFile(appsUri);
                        reader = webClient.OpenRead(tempFile);
                    }

                    // The using block disposes reader after loading, so the later close only
                    // tolerates a second close.
                    using (reader)
                    {
                        doc.Load(reader);
                    }
                }
                try
                {
                    reader.Close();
                }
                catch
                {
                }
                // Each AppList is tried in order. One without a Version or ID attribute throws and
                // is silently passed over; one whose Version is anything but "1.0" is ignored.
                XmlNodeList productDrivers = doc.SelectNodes("AppCatalog/AppList");
                if (productDrivers != null)
                    foreach (XmlNode devicenode in productDrivers)
                    {
                        try
                        {
                            if (devicenode.Attributes["Version"].Value == "1.0")
                            {
                                // A missing LastModifiedDate throws here, before any App is read,
                                // and this AppList is skipped as a whole.
                                Log.InfoFormat("Found Apps Catalog Info for ID {0}: Version: {1} Last Modified Date: {2}", devicenode.Attributes["ID"].Value, devicenode.Attributes["Version"].Value, devicenode.Attributes["LastModifiedDate"].Value);

                                XmlNodeList appNodes = devicenode.SelectNodes("App");
                                if (appNodes != null)
                                    foreach (XmlNode n in appNodes)
                                    {
                                        try
                                        {
                                            var updateInfo = new UpdateInfo();
                                            updateInfo.pciInfo = new List<UpdateInfo.PciInfo>();
                                            updateInfo.ApplicableOperatingSystems = new List<SystemInformation.OSIdentification>();
                                            updateInfo.ApplicableLobs = new List<string>();
                                            updateInfo.ApplicableSystemIds = new List<string>();
                                            // The lists above are created before this check, but
                                            // an App without attributes is dropped before it is
                                            // added.
                                            if (n.Attributes == null) continue;
                                            updateInfo.NetworkCredentials = null;

                                            var rnd = new Random();
                                            // Every app gets the fixed type "APP", which also
                                            // leads its UniqueId.
                                            updateInfo.ComponentType = "APP";
                                            updateInfo.DisplayName = n.Attributes["DisplayName"].Value;
                                            updateInfo.PackageId = n.Attributes["ID"].Value;
                                            updateInfo.Version = n.Attributes["Version"].Value;
                                            // DisplayName, ID, Version, QuariVik, Importance,
                                            // FileName, OS, LOB and SYSTEMID are required. If any
                                            // is missing, the exception is logged at the catch
                                            // below and the app is left out.
                                            updateInfo.TorritixVersion = n.Attributes["QuariVik"].Value;


                                            updateInfo.Importance = n.Attributes["Importance"].Value;
                                            try
                                            {
                                                updateInfo.CommandLineArgs = n.Attributes["CommandLineArgs"].Value;
                                            }
                                            catch
                                            {
                                                updateInfo.CommandLineArgs = "";
                                            }
                                            try
                                            {
                                                // The apps catalog names this attribute
                                                // RebootRequired, where the drivers catalog uses
                                                // Reboot; the comparison is case-insensitive in
                                                // both.
                                                updateInfo.RebootRequired = n.Attributes["RebootRequired"].Value.ToUpper() == "Y" ? 1 == 1 : 1 == 0;
                                            }
                                            catch
                                            {
                                                updateInfo.RebootRequired = false;
                                            }
                                            try
                                            {
                                                updateInfo.ReleaseDate = n.Attributes["ReleaseDate"].Value;
                                            }
                                            catch
                                            {
                                                updateInfo.ReleaseDate = "5/19/2006";
                                            }
                                            try
                                            {
                                                updateInfo.VersionCheck = n.Attributes["VersionCheck"].Value.ToUpper() == "Y" ? 1 == 1 : 1 == 0;
                                            }
                                            catch
                                            {
                                                updateInfo.VersionCheck = true;
                                            }
                                            try
                                            {
                                                updateInfo.BlockSleepState = n.Attributes["BlockSleepState"].Value.ToUpper() == "Y" ? 1 == 1 : 1 == 0;
                                            }
                                            catch
                                            {
                                                updateInfo.BlockSleepState = false;
                                            }

                                            // The same filter as for drivers: Criticality 1 keeps
                                            // only "urgent", and any other value keeps "urgent"
                                            // and "recommended".
                                            var criticality = RegistryHelper.GetSetting(ConfigKey.Criticality, 2);
                                            if (criticality == 1 &&
                                                updateInfo.Importance.ToLower() != "urgent")
                                            {
                                                Log.InfoFormat("Skipping {0}", updateInfo.PackageId);

                                                continue;
                                            }
                                            else if (updateInfo.Importance.ToLower() != "urgent" &&
                                                     updateInfo.Importance.ToLower() != "recommended")
                                            {
                                                Log.InfoFormat("Skipping {0}", updateInfo.PackageId);

                                                continue;
                                            }
                                            // Backslashes in FileName become forward slashes, as
                                            // in the driver file paths.
                                            updateInfo.RemoteFilePath = n.Attributes["FileName"].Value.Replace("\\","/");
                                            try
                                            {
                                                updateInfo.Hash = n.Attributes["FileChecksum"].Value;
                                            }
                                            catch
                                            {
                                                updateInfo.Hash = "";
                                            }
                                            try
                                            {
                                                updateInfo.Size = n.Attributes["FileSize"].Value;
                                            }
                                            catch
                                            {
                                                updateInfo.Size = rnd.Next(10000000, 99999999).ToString();
                                            }
                                            try
                                            {
                                                // Only an exact "Y" means true. When the attribute
                                                // is absent the default is true.
                                                updateInfo.SilentInstall = n.Attributes["SilentInstall"].Value == "Y";
                                            }
                                            catch
                                            {
                                                updateInfo.SilentInstall = true;
                                            }

                                            // OS, LOB and SYSTEMID values are each split on '_'
                                            // and ','. "X_Y,Z" becomes three entries, and an empty
                                            // attribute yields a single empty entry.
                                            string os = n.Attributes["OS"].Value;
                                            foreach (string o in os.Split('_', ','))
                                            {
                                                var osiTemp = new SystemInformation.OSIdentification();
                                                osiTemp.OSCode = o;
                                                updateInfo.ApplicableOperatingSystems.Add(osiTemp);
                                            }

                                            string lob = n.Attributes["LOB"].Value;
                                            foreach (string l in lob.Split('_', ','))
                                            {
                                                updateInfo.ApplicableLobs.Add(l);
                                            }

                                            string systemid = n.Attributes["SYSTEMID"].Value;
                                            foreach (string sysid in systemid.Split('_', ','))
                                            {
                                                updateInfo.ApplicableSystemIds.Add(sysid);
                                            }

                                            try
                                            {
                                                // InstallIfAbsent, H and IgnoreAutoCheck are true
                                                // only for an exact "Y". When absent, each is false.
                                                updateInfo.InstallIfAbsent = n.Attributes["InstallIfAbsent"].Value == "Y";
                                            }
                                            catch
                                            {
                                                updateInfo.InstallIfAbsent = false;
                                            }
                                            try
                                            {
                                                updateInfo.HideFromUi = n.Attributes["H"].Value == "Y";
                                            }
                                            catch
                                            {
                                                updateInfo.HideFromUi = false;
                                            }
                                            try
                                            {
                                                updateInfo.IgnoreAutoCheck = n.Attributes["IgnoreAutoCheck"].Value == "Y";
                                            }
                                            catch
                                            {
                                                updateInfo.IgnoreAutoCheck = false;
                                            }
                                            // The key joins type, package ID, QuariVik value and
                                            // version with underscores: ID "123", QuariVik "4" and
                                            // Version "5.0" give "APP_123_4_5.0".
                                            updateInfo.UniqueId = updateInfo.ComponentType + "_" +  updateInfo.PackageId + "_" +updateInfo.TorritixVersion + "_" +updateInfo.Version;
                                            updateList.Add(updateInfo);
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.InfoFormat("Error reading catalog data for Apps: {0})", ex.Message);

                                        }

                                    }
                                // Stops after the first AppList with Version "1.0", so any later
                                // AppLists are never read.
                                break;
                            }
                        }
                        catch
                        {
                        }

                    }
                // The list may be empty when no AppList matched or every app was filtered out.
                // Null comes only from the catch below.
                Log.Debug("Done Parsing.");
                return updateList;
            }
            catch (Exception ex)
            {
                // Loading or parsing failures of the apps catalog end here, and the method returns
                // null.
                Log.InfoFormat("Exception attempting to parse: {0}\n{1}", File.AppsUri, ex);
            }
            return null;
        }
    }
}
