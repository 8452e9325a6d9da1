/*
 * Builds one list of pending updates for this machine by running four independent checks in a
 * fixed order: device drivers against the platform catalog, applications, plugin-supplied updates,
 * and BIOS. The driver check scans the system, picks a catalog from the product name and compares
 * the two. The BIOS check reuses that scan and the parsed catalog, so it must run after the driver
 * step. Each check has its own try/catch, so a failure in one is logged and the others still run.
 * A plugin that requests a silent update can be downloaded and installed immediately instead of
 * being listed, and this ends the plugin loop.
 */
using PrisaRix.Core.Drivers.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.IO;
using System.Diagnostics;
using PrisaRix.WindowsService.Drivers.RemoteServices;
using log4net;
using PrisaRix.Core;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;
using PrisaRix.WindowsService.Scanning;
using PrisaRix.ExtApi;
using PrisaRix.WindowsService.Plugin;
using static PrisaRix.Core.k;

namespace PrisaRix.WindowsService
{
    /// <summary>
    /// Gets product drivers that needs to be updated
    /// </summary>
    public class ProductDrivers : AbstractProductDrivers
    {
        /// <summary>
        /// One static logger is shared by every instance; all sections below write their progress
        /// and failures here.
        /// </summary>
        private static readonly ILog Log = Logging.GetWinServiceLogger();
        
        /// <summary>
        /// List of plug in adaptors from dup
        /// </summary>
        List<PluginAdaptor> plugInList = new List<PluginAdaptor>();

        /// <summary>
        /// Constructor with the list of plug in adaptors
        /// </summary>
        /// <param name="pluginList">Plug in adaptors to check for updates.</param>
        public ProductDrivers(List<PluginAdaptor> pluginList)
        {
            // The caller's list object is kept as given, so plugins the caller adds or removes
            // later are seen by GetApplicableUpdates; a null list makes the Count check throw
            // inside the plugin section's try, which is caught and logged.
            plugInList = pluginList;
        }
        
        /// <summary>
        /// Returns applicable driver updates to the EULA accepting source
        /// Based on the veracity of the system booted up on 
        /// </summary>
        /// <returns>Returns applicable updates.</returns>
        public List<SystemUpdateInfo.UpdateInfo> GetApplicableUpdates()
        {
            // Starts empty so the application, plugin and BIOS sections can append to it even when
            // the driver section fails before producing results.
            List<SystemUpdateInfo.UpdateInfo> applicableUpdates = new List<SystemUpdateInfo.UpdateInfo>();
            ProductDevicesDataAdapter productDeviceData = new ProductDevicesDataAdapter();
            // Stays null unless the catalog was parsed; the BIOS section tests this to decide
            // whether it can run at all.
            List<SystemUpdateInfo.UpdateInfo> driverCatalogData = null;

            // A default instance keeps later code from working on a null object if the scanner
            // throws before assigning a result.
            SystemUpdateInfo systemUpdates = new SystemUpdateInfo();

            string productCatalogFile = null;

            //Driver install checks
            try
            {

                Log.Info("-------------------");
                Log.Info("Driver Update Check");
                Log.Info("-------------------");
                Log.Info("Scanning system for drivers.");

                // The scan result supplies the installed PnP devices and the system information
                // used for catalog selection, driver comparison and the BIOS check.
                systemUpdates = DeviceDriversScanner.GetDeviceDrivers();

                Log.InfoFormat("Found {0} drivers on the system.", systemUpdates.pnpDevices.Count);

                // The product name reported by the scan selects which catalog file is read; the
                // result also feeds the change check and the empty-string test below.
                productCatalogFile = productDeviceData.GetProductCandidate(systemUpdates.systemInformation.productName);

                Log.InfoFormat("Product Name: {0}", systemUpdates.systemInformation.productName);
                
                //Logging PlatformCatalogName to Renvovik
                try
                {
                    // This nested try keeps a registry or event-logging error from aborting the
                    // driver search; the catalog name is still used below either way.
                    if (IsPlatformCatalogNameChanged(productCatalogFile))
                    {
                        Log.InfoFormat("Logging PlatformCatologNameChanged event to RENVOVIK");
                        // The new name is saved only after this call returns, so if sending the
                        // event throws, the stored name stays old and the change is detected and
                        // reported again on the next run.
                        LogPlatformCatalogNameToRenvovik(productCatalogFile);
                        //Store latest settings readed from catalog to Registry
                        RegistryHelper.SaveSetting(ConfigKey.PlatformCatalogName, productCatalogFile);
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is logged here and the method continues with the driver
                    // search.
                    Log.ErrorFormat("Error logging PlatformCatalogNameChanged event to RENVOVIK : {0}", ex.Message);
                }


                // An empty catalog name means no catalog matched this product, so the driver
                // comparison is skipped and driverCatalogData stays null, which also disables the
                // BIOS check.
                if (productCatalogFile != "")
                {
                    // A null result means the catalog could not be read for this product; the
                    // driver and BIOS comparisons both depend on it.
                    var localDrivers = productDeviceData.GetDevicesForProduct(productCatalogFile);

                    if (localDrivers != null)
                    {
                        Log.InfoFormat("Found {0} devices in the catalog.", localDrivers.Count);
                        Log.Info("Parsing catalog xml file for drivers.");

                        // The parsed catalog entries are kept in driverCatalogData because the
                        // BIOS check later searches the same data.
                        driverCatalogData = productDeviceData.GetDevicesFromCatalog(productCatalogFile, localDrivers);

                        Log.InfoFormat("Found {0} drivers in the catalog.", driverCatalogData.Count);
                        Log.Info("Searching for driver updates.");

                        // This replaces the empty list created at the start with the driver
                        // results, so it must happen before the application and plugin sections
                        // append to applicableUpdates.
                        applicableUpdates = GetDriversToUpdate(systemUpdates, driverCatalogData);

                        Log.InfoFormat("Found {0} drivers.", applicableUpdates.Count);
                    }
                    else
                    {
                        // Nothing is added here and driverCatalogData stays null, so BIOS is also
                        // skipped.
                        Log.Info("Unable to get devices from catalog.");
                    }
                }
                else
                {
                    // Logged as an error because no driver or BIOS updates can be offered without
                    // a catalog.
                    Log.ErrorFormat("No catalog found for this platform: {0}", systemUpdates.systemInformation.productName);
                }



            }
            catch (Exception e)
            {
                // Any exception ends only the driver section; if it is thrown before the catalog
                // is parsed, the BIOS section later finds no catalog and skips itself.
                Log.Error("Error searching for driver updates.", e);
            }
            //Application install checks
            try
            {
                Log.Info("------------------------");
                Log.Info("Application Update Check");
                Log.Info("------------------------");

                // The application catalog is read independently of the platform catalog, so
                // application updates are still found when no platform catalog matched.
                var appCatalogData = productDeviceData.GetAppsFromCatalog();
                var applicationsToUpdate = GetAppsToUpdate(appCatalogData);

                Log.InfoFormat("Found {0} applications.", applicationsToUpdate.Count);

                // Application updates are appended after any driver updates, so drivers come first
                // in the returned list.
                foreach (SystemUpdateInfo.UpdateInfo update in applicationsToUpdate)
                    applicableUpdates.Add(update);

            }
            catch (Exception e)
            {
                // A failure here loses only application results; the plugin and BIOS sections
                // still run.
                Log.Error("Error searching for application updates.", e);
            }

            // Plugin HU checks

            try
            {
                // Plugins are polled one at a time in list order; an empty list skips the whole
                // section.
                if (plugInList.Count > 0)
                {
                    // A single generator serves every plugin entry built below for the placeholder
                    // package ids and sizes.
                    Random rand = new Random();
                    foreach (var plugIn in plugInList)
                    {
                        var pluginHUToUpdate = new List<SystemUpdateInfo.UpdateInfo>();
                        // Call PlugIn's PreUpdateCheck function for dynamic download location and ref versions of manifest/upgradelist
                        DownloadInfo dwlResponse = plugIn.PreUpdateCheck();

                        // A plugin must return at least one resource from PreUpdateCheck;
                        // otherwise it is treated as having nothing to offer and the next plugin
                        // is checked.
                        if (dwlResponse != null && dwlResponse.listResources != null && dwlResponse.listResources.Count > 0)
                        {
                            // Read in manifest files from downloads
                            var plugInFiles = PlugIn.GetManifestFiles(dwlResponse);

                            // Retrieve UpgradeList from the plugin
                            DownloadInfo plugInUpgradeList = plugIn.DoUpdateCheck(plugInFiles[0], plugInFiles[1]);
                            // The plugin turns its upgrade list into the concrete files to fetch;
                            // a null answer skips this plugin without adding anything.
                            DownloadInfo refreshedDownloadInfo = plugIn.RefreshDownloadList(plugInUpgradeList);
                            if (refreshedDownloadInfo == null)
                                continue;
                           
                            if (refreshedDownloadInfo.options != null)
                            {
                                 //  Check for HU "force silent download/install" flag

                               if (refreshedDownloadInfo.options.ContainsKey("plugin.host.issilent")) 
                               {
                                    // The flag is compared case-insensitively, so "True" or "TRUE"
                                    // also trigger a silent update; any other value takes the
                                    // normal listing path below.
                                    if (refreshedDownloadInfo.options["plugin.host.issilent"].ToLower(System.Globalization.CultureInfo.InvariantCulture) == "true")
                                    {
                                        //  Check for network type, WWAN or WLAN?  We do not want to auto download/install HU Plugins on wwan (azure) connections
                                        //  Also check for wifi hotspot setup on metered connection.....

                                        if (NetworkUtilsApi.IsNetworkConnected() && NetworkUtilsApi.NetworkConnectionIsWwan())
                                        {
                                            // Nothing is installed here; execution falls through
                                            // to the code below, so the plugin's files are listed
                                            // as an ordinary update for the user to accept.
                                            Log.Debug("Plugin HU: metered connection detected.  Skipping Plugin HU and will prompt user for download/install");
                                           
                                        } else
                                        {
                                            // Files are fetched and installed now only when the
                                            // upgrade list holds at least one resource; the break
                                            // below then stops checking every remaining plugin in
                                            // this run.
                                            if ((plugInUpgradeList.listResources != null) && (plugInUpgradeList.listResources.Count > 0))
                                            {
                                                DownloadAndInstallPluginHU(refreshedDownloadInfo, plugIn);
                                            }

                                            //  Skip rest of the updates as they will get installed on reboot 
                                            break;
                                           
                                        }
                                        
                                    }

                                }

                            }
                             
                            //  Check for any files to be downloaded after calling RefreshDownloadList for PlugIn's including any optional onesi
                            if (refreshedDownloadInfo.listResources == null && plugInUpgradeList.listResources != null)
                            {
                                //  Create download list
                                refreshedDownloadInfo = new DownloadInfo();
                                // When the refresh returned no file list but the upgrade list has
                                // entries, only the first upgrade resource is used, in a new
                                // DownloadInfo.
                                refreshedDownloadInfo.listResources = new List<ResourceInfo>(); //ener out list and being using it for download
                                refreshedDownloadInfo.listResources.Add(plugInUpgradeList.listResources[0]);      // If no dependancies, add upgrade exec
                                // The application name and credentials are copied so the update
                                // entries built below carry the display name and network
                                // credentials needed for the download.
                                refreshedDownloadInfo.applicationName = plugInUpgradeList.applicationName;
                                refreshedDownloadInfo.credentials = plugInUpgradeList.credentials;
                            } else if (refreshedDownloadInfo.listResources == null && plugInUpgradeList.listResources == null)
                                continue;

                            // Each listed resource becomes one update entry; a plugin with an
                            // empty list contributes nothing.
                            if (refreshedDownloadInfo != null && refreshedDownloadInfo.listResources != null && refreshedDownloadInfo.listResources.Count > 0)
                            {
                                foreach (var ri in refreshedDownloadInfo.listResources)
                                {
                                    // The downloaded file should always be located in the Downloads folder
                                    if (!IsInDownloadsFolder(ri.absolutePath))
                                    {
                                        // Any resource outside the Downloads folder rejects the
                                        // plugin's whole list, including entries already built for
                                        // earlier resources.
                                        Log.WarnFormat("  PlugIn: Invalid download path {0} for plugin file {1} ", ri.absolutePath, ri.resourceLocation);
                                        // Invoke PlugIn's OnError function
                                        plugIn.OnError(DUPluginError.ERR_DOWNLOADS, dwlResponse);
                                        // Clearing here means the count logged below is zero and
                                        // nothing from this plugin reaches applicableUpdates; the
                                        // remaining plugins are still checked.
                                        pluginHUToUpdate.Clear();
                                        break;
                                    }
                                    SystemUpdateInfo.UpdateInfo plugInUpdate = new SystemUpdateInfo.UpdateInfo();
                                    // The adaptor's failure flag is reset for each accepted
                                    // resource, so it starts false before any download runs.
                                    plugIn.downLoadFailed = false;

                                    // The following attributes are redundant in context of a plugin, 
                                    // but will be required for logging. Except PlugInAdapter object, others
                                    // are just dummy attributes.
                                    plugInUpdate.PlugInAdapter = plugIn;
                                    plugInUpdate.RemoteFilePath = ri.resourceLocation;
                                    plugInUpdate.DownloadUrl = ri.resourceLocation;
                                    plugInUpdate.NetworkCredentials = refreshedDownloadInfo.credentials;
                                    plugInUpdate.DisplayName = refreshedDownloadInfo.applicationName;
                                    // LocalPath holds the folder of the target file, not the file
                                    // path itself.
                                    plugInUpdate.LocalPath = Path.GetDirectoryName(ri.absolutePath);
                                    // A fresh GUID per file keeps entries distinct even when one
                                    // plugin yields several files.
                                    plugInUpdate.UniqueId = Guid.NewGuid().ToString();
                                    plugInUpdate.ComponentType = "plugin";
                                    plugInUpdate.Version = "0.0.0.0";
                                    // Next(1000, 5000) excludes its upper bound, so the id is a
                                    // number from 1000 to 4999, e.g. "3172".
                                    plugInUpdate.PackageId = Convert.ToString(rand.Next(1000, 5000));
                                    // Likewise the size is a number from 10000 to 49999 as a
                                    // string.
                                    plugInUpdate.Size = Convert.ToString(rand.Next(10000, 50000));
                                    plugInUpdate.SilentInstall = true; // This should be true for actual PlugIn updates. Should not apply to DU.
                                    plugInUpdate.InstallIfAbsent = false;
                                    plugInUpdate.RebootRequired = false;
                                    plugInUpdate.HideFromUi = false;
                                    plugInUpdate.ApplicableOperatingSystems = new List<SystemUpdateInfo.SystemInformation.OSIdentification>();
                                    var os = new SystemUpdateInfo.SystemInformation.OSIdentification();
                                    os.OSCode = "WB64"; // Even WINPE has version 10, so this should fly thru a DU DriverUpdatePrecheck.
                                    plugInUpdate.ApplicableOperatingSystems.Add(os);
                                    plugInUpdate.Importance = "urgent";
                                    plugInUpdate.Hash = "";
                                    pluginHUToUpdate.Add(plugInUpdate);

                                }
                                // Logged after the loop, so after a rejected path this reports 0.
                                Log.InfoFormat("Found {0} plugin files to download.", pluginHUToUpdate.Count);

                                // Entries are appended only after all of the plugin's paths passed
                                // the check, so a rejected plugin adds nothing.
                                foreach (SystemUpdateInfo.UpdateInfo update in pluginHUToUpdate)
                                    applicableUpdates.Add(update);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the plugin section for all remaining plugins, but updates
                // already appended from earlier plugins stay in the list.
                Log.Error("Error searching for plugin updates.", e);
            }

            //BIOS checks
            try
            {
                Log.Info("-----------------");
                Log.Info("BIOS Update Check");
                Log.Info("-----------------");

                // The password check comes first, so no catalog search is done when a BIOS
                // password is set.
                if (WMIUtils.IsBiosPasswordSet())
                {
                    Log.Warn("Not checking for BIOS Updates because BIOS password is set.");
                }
                else
                {
                    // Both the scan result and the parsed platform catalog come from the driver
                    // section; without the catalog there is nothing to compare the BIOS against.
                    if (driverCatalogData != null)
                    {
                        Log.Info("Searching for BIOS to be updated.");
                        // At most one BIOS update is returned; null means the installed BIOS needs
                        // no update.
                        SystemUpdateInfo.UpdateInfo biosToUpdate = GetBiosToUpdate(systemUpdates, driverCatalogData);
                        if (biosToUpdate != null)
                        {
                            Log.InfoFormat("Found BIOS that needs to be updated to version: {0}", biosToUpdate.Version);
                            // Added last, so any BIOS entry follows drivers, applications and
                            // plugin files in the returned list.
                            applicableUpdates.Add(biosToUpdate);
                        }

                    }
                }
            }
            catch (Exception e)
            {
                // A failure here leaves the results of the earlier sections intact.
                Log.Error("Error searching for BIOS updates.", e);
            }

            // Never null; it may hold results from only some sections when others failed.
            return applicableUpdates;
        }

        /// <summary>
        /// Download and install plugin HU update immediately
        /// </summary>
        /// <param name="refreshedDownloadInfo"></param>
        /// <param name="plugIn"></param>
        private static void DownloadAndInstallPluginHU(DownloadInfo refreshedDownloadInfo, PluginAdaptor plugIn)
        {
            // Starts true so that an empty or missing file list goes straight to the install step
            // without a download.
            var bContinue = true;

            // Files are fetched only when there is a non-empty list.
            if (refreshedDownloadInfo.listResources != null && refreshedDownloadInfo.listResources.Count > 0)
                bContinue = DownloadPluginsHUFiles(refreshedDownloadInfo);

            // On a failed download the install is skipped and the plugin is notified with its own
            // installInfo, not the PreUpdateCheck response used on the listing path.
            if (bContinue)
                InstallPluginHU(refreshedDownloadInfo, plugIn);
            else
                plugIn.OnError(DUPluginError.ERR_DOWNLOADS, plugIn.installInfo);
        }


        /// <summary>
        /// Download the plugin HU update related plugin files to the local drive
        /// </summary>
        /// <param name="refreshedDownloadInfo"></param>
        /// <returns></returns>
        private static bool DownloadPluginsHUFiles(DownloadInfo refreshedDownloadInfo)
        {
            // Generate a tracking code for RENVOVIK
            var trackingCode = Guid.NewGuid().ToString(); ;

            // Send download attempt for plugin HU to RENVOVIK
            MiscUtils.LogEventToRenvovik(
                new MiviRex.Event
                {
                    EventType = MiviRex.EventType.PluginHUDownloadAttempt,
                    Url = refreshedDownloadInfo.listResources[0].resourceLocation,
                    Filename = Path.GetDirectoryName(refreshedDownloadInfo.listResources[0].absolutePath),
                    FileSize = FileUtils.SafeNullableFileSize(Path.GetDirectoryName(refreshedDownloadInfo.listResources[0].absolutePath)),
                    FileVersion = "1.0.0.0",
                    ItemName = refreshedDownloadInfo.applicationName,
                    AdditionalData1 = "plugin",
                    EventTrackingCode = trackingCode
                }, true);

            // Only the per-file work and the success event are guarded; the attempt event sent
            // before this block is outside it, so an exception there propagates to the caller and
            // ends in the plugin section's catch in GetApplicableUpdates.
            try
            {
                // Go through the download list returned from the plugin
                foreach (var ri in refreshedDownloadInfo.listResources)
                {
                    // Files are handled in list order; a failure on one stops the loop and leaves
                    // files already downloaded in place.
                    Log.DebugFormat("  Plugin HU: Downloading file: '{0}'", ri.resourceLocation);

                    // The downloaded file should always be located in the Downloads folder
                    if (!IsInDownloadsFolder(ri.absolutePath))
                    {
                        // The same Downloads-folder rule used when listing plugin files is applied
                        // again before any file is written.
                        Log.WarnFormat("  PlugIn HU: Invalid download path {0} for plugin file {1} ", ri.absolutePath, ri.resourceLocation);
                        // Returning here sends no failed event; the caller then reports
                        // ERR_DOWNLOADS to the plugin.
                        return false;
                    }

                    // Delete the file in the System\Downloads folder if it already exists
                    if (System.IO.File.Exists(ri.absolutePath))
                    {
                        // An existing file at the target path is removed first so the download
                        // writes a new copy.
                        Log.DebugFormat("  Plugin HU: File: '{0}' already exists - Deleting file.", ri.absolutePath);
                        try
                        {
                            // A failed delete is only logged; the download below then writes to
                            // the same path.
                            System.IO.File.Delete(path: ri.absolutePath);
                        }
                        catch
                        {
                            Log.DebugFormat("  Plugin HU: Unable to delete File: '{0}' ", ri.absolutePath);
                        }
                    }

                    // The target folder is created on demand, so a missing Downloads subfolder
                    // does not stop the download.
                    if (!Directory.Exists(Path.GetDirectoryName(ri.absolutePath)))
                        Directory.CreateDirectory(Path.GetDirectoryName(ri.absolutePath));

                    // Download file to local drive.  Downloaded file will be placed in the
                    // PrisaRix\System\Downloads folder.
                    using (var webClient = new PrisaRixWebClient(nc: refreshedDownloadInfo.credentials))
                    {
                        // The download runs synchronously; any exception ends the loop and goes to
                        // the catch, which sends the failed event and returns false.
                        webClient.DownloadFile(address: ri.resourceLocation, fileName: ri.absolutePath);
                    }
                    Log.Debug("  Plugin HU: Download complete.");

                }

                // Send successful download for plugin HU to RENVOVIK
                MiscUtils.LogEventToRenvovik(
                    new MiviRex.Event
                    {
                        EventType = MiviRex.EventType.PluginHUDownloadSuccessful,
                        Url = refreshedDownloadInfo.listResources[0].resourceLocation,
                        Filename = Path.GetDirectoryName(refreshedDownloadInfo.listResources[0].absolutePath),
                        FileSize = FileUtils.SafeNullableFileSize(Path.GetDirectoryName(refreshedDownloadInfo.listResources[0].absolutePath)),
                        FileVersion = "1.0.0.0",
                        ItemName = refreshedDownloadInfo.applicationName,
                        AdditionalData1 = "plugin",
                        EventTrackingCode = trackingCode
                    }, true);

            }
            catch (Exception e)
            {
                // The full exception, including its stack trace, goes to the log.
                Log.ErrorFormat("  Plugin HU download exception: {0}", e);

                // Send download failed for plugin HU to RENVOVIK
                MiscUtils.LogEventToRenvovik(
                    new MiviRex.Event
                    {
                        EventType = MiviRex.EventType.PluginHUDownloadFailed,
                        Url = refreshedDownloadInfo.listResources[0].resourceLocation,
                        Filename = Path.GetDirectoryName(refreshedDownloadInfo.listResources[0].absolutePath),
                        FileSize = FileUtils.SafeNullableFileSize(Path.GetDirectoryName(refreshedDownloadInfo.listResources[0].absolutePath)),
                        FileVersion = "1.0.0.0",
                        ItemName = refreshedDownloadInfo.applicationName,
                        AdditionalData1 = "plugin",
                        EventTrackingCode = trackingCode
                    }, true);
                // False makes the caller skip the install and call the plugin's OnError.
                return false;
            }

            // True only after every listed file was downloaded and the success event was sent.
            return true;
        }

        /// <summary>
        /// Install a plugin HU update
        /// </summary>
        /// <param name="refreshedDownloadInfo"></param>
        /// <param name="plugIn"></param>
        private static void InstallPluginHU(DownloadInfo refreshedDownloadInfo, PluginAdaptor plugIn)
        {

            // Installation works from the adaptor's own installInfo, not from the file list that
            // was just downloaded.
            Log.DebugFormat("  PlugIn: Calling InitiateUpdate for plugin {0}", plugIn.installInfo.applicationName);

            // Generate a tracking code for RENVOVIK
            var trackingCode = Guid.NewGuid().ToString();

            // Every exception from event logging or the plugin's install is logged at debug level
            // and swallowed, so the caller cannot tell whether the install succeeded.
            try
            {
                // Send install attempt for plugin HU to RENVOVIK
                MiscUtils.LogEventToRenvovik(
                    new MiviRex.Event
                    {
                        EventType = MiviRex.EventType.PluginHUInstallAttempt,
                        Url = refreshedDownloadInfo.listResources[0].resourceLocation,
                        Filename = Path.GetDirectoryName(refreshedDownloadInfo.listResources[0].absolutePath),
                        FileSize = FileUtils.SafeNullableFileSize(Path.GetDirectoryName(refreshedDownloadInfo.listResources[0].absolutePath)),
                        FileVersion = "1.0.0.0",
                        ItemName = refreshedDownloadInfo.applicationName,
                        AdditionalData1 = "plugin",
                        EventTrackingCode = trackingCode
                    }, true);

                // The second argument is passed as null; the plugin reports one result per item it
                // installed.
                var updateResult = plugIn.InitiateUpdate(plugIn.installInfo, null);

                // Log the results of plugin updates.
                foreach (var installResult in updateResult.installResults)
                {
                    // Status is compared to "success" case-insensitively; each result sends its
                    // own event with a new tracking code and ExitCode -1, whether it failed or
                    // succeeded.
                    if (installResult.status.ToLower() != "success")
                        // Send install failed for plugin HU to RENVOVIK
                        MiscUtils.LogEventToRenvovik(
                            new MiviRex.Event
                            {
                                EventType = MiviRex.EventType.PluginHUInstallFailed,
                                Url = refreshedDownloadInfo.listResources[0].resourceLocation,
                                Filename = Path.GetDirectoryName(refreshedDownloadInfo.listResources[0].absolutePath),
                                ExitCode = -1,
                                FileSize = FileUtils.SafeNullableFileSize(Path.GetDirectoryName(refreshedDownloadInfo.listResources[0].absolutePath)),
                                FileVersion = installResult.version,
                                ItemName = installResult.appName,
                                AdditionalData1 = installResult.status,
                                EventTrackingCode = Guid.NewGuid().ToString()
                            }, true);

                    else
                        // Send install succeeded for plugin HU to RENVOVIK
                        MiscUtils.LogEventToRenvovik(
                            new MiviRex.Event
                            {
                                EventType = MiviRex.EventType.PluginHUInstallSuccessful,
                                Url = refreshedDownloadInfo.listResources[0].resourceLocation,
                                Filename = Path.GetDirectoryName(refreshedDownloadInfo.listResources[0].absolutePath),
                                ExitCode = -1,
                                FileSize = FileUtils.SafeNullableFileSize(Path.GetDirectoryName(refreshedDownloadInfo.listResources[0].absolutePath)),
                                FileVersion = installResult.version,
                                ItemName = installResult.appName,
                                AdditionalData1 = installResult.status,
                                EventTrackingCode = Guid.NewGuid().ToString()
                            }, true);
                    // Every result is logged with its log file path, whatever its status.
                    Log.DebugFormat("  PlugIn HU: Plugin update {0} : version {1} returned install status {2}.  Logfiles: {3}",
                                    installResult.appName,
                                    installResult.version,
                                    installResult.status,
                                    installResult.logPath);
                }
                // Reached whenever InitiateUpdate and all events completed without throwing;
                // individual failures are reported only through the per-result events above.
                Log.DebugFormat("  PlugIn HU: Plugin update {0} installed successfully", plugIn.installInfo.applicationName);
            }
            catch (Exception e)
            {
                Log.DebugFormat("  PlugIn HU: Plugin install exception: {0}", e);
            }
        }

        
        /// <summary>
        /// Send the platform catalog name information to RENVOVIK
        /// </summary>
        /// <param name="productCode"></param>
        private static void LogPlatformCatalogNameToRenvovik(string productCode)
        {
            // AdditionalData1 carries the catalog name; AdditionalData2 is filled below with the
            // catalog source.
            var eventToLog = new MiviRex.Event() { EventType = MiviRex.EventType.PlatformCatalogName, AdditionalData1 = productCode };

            // Collect additional event data. Check debug options to determine if event is coming 
            // from a developer and flag accordingly.
            if (RegistryHelper.GetSetting(ConfigKey.Debug_UseTestServerCatalogs, defaultValue: 0) == 1)
            {
                // The test-server debug setting takes precedence over the local-drive setting when
                // both are present.
                eventToLog.AdditionalData2 = "Test Server";
            }
            else if (RegistryHelper.SettingExists(settingName: "UseLocalDrive"))
            {
                // Only the presence of the UseLocalDrive setting is checked, not its value.
                eventToLog.AdditionalData2 = "Local Machine";
            }
            else
            {
                // Used when neither developer setting is present.
                eventToLog.AdditionalData2 = "Production Server";
            }

            // Sent with logInfo set, as in the plugin events above.
            MiscUtils.LogEventToRenvovik(eventToLog, logInfo: true);

        }

        /// <summary>
        /// Checks whether the given path resolves to a location inside the Downloads folder
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static bool IsInDownloadsFolder(string path)
        {
            // An empty or null DownloadsPath falls back to the current directory.
            var baseDir = PrisaRix.Core.k.File.DownloadsPath;
            // Trailing separators are trimmed and one is added back, so a sibling folder whose
            // name begins with the same text is not treated as inside; with base
            // D:\base\Downloads, D:\base\DownloadsX\a.exe fails while D:\base\Downloads\a.exe
            // passes.
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves relative paths and ".." segments before comparing, so
            // D:\base\Downloads\..\a.exe becomes D:\base\a.exe and fails.
            var fullPath = Path.GetFullPath(path);
            // The comparison ignores case, matching Windows path rules; the base folder itself,
            // with no trailing separator, does not pass.
            return fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the selected catalog name with the one stored in the registry; it also seeds
        /// the registry on first use, so it writes even when nothing changed.
        /// </summary>
        private static bool IsPlatformCatalogNameChanged(string procuctCode)
        {
            // On first use the stored value becomes "Not Set", so any real catalog name compares
            // as changed and is reported once.
            string sDefaultValue = "Not Set";
            if (!RegistryHelper.SettingExists(ConfigKey.PlatformCatalogName))
            {

                // Writing the default here means later runs always find a stored value.
                RegistryHelper.SaveSetting(ConfigKey.PlatformCatalogName, sDefaultValue);
            }

            // The same default is passed in case the read finds no value despite the write above.
            string previousProductCode = RegistryHelper.GetSetting(ConfigKey.PlatformCatalogName, sDefaultValue);
            // String inequality is ordinal and case-sensitive, so a change only in letter case
            // also counts as a change; a null name differs from any stored text.
            if (previousProductCode != procuctCode)
            {
                return true;
            }
            return false;
        }



    }//end of class
}//end of namespace
