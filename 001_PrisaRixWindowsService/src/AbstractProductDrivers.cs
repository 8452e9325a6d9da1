/*
 * Selects which catalog BIOS, application and driver packages this machine should receive, through
 * three protected entry points that subclasses call. Each entry point compares catalog entries
 * with scanned system data: the installed BIOS version, OS identification, platform id, line of
 * business, PnP device ids and registry uninstall entries. Surviving entries are then resolved to
 * a download URL by GetAbsoluteDupFileLocation, and any entry that DUPAlreadyInstalled flags as
 * not to retry is dropped. For drivers, each catalog-to-device id match gets a score, and
 * GetUpdate and CheckIfUpdateNeeded use those scores to pick one candidate per scanned device.
 * Lasting state comes only from registry settings and State.Default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrisaRix.Catalog;
using PrisaRix.Core;
using PrisaRix.Core.Drivers.Models;
using static PrisaRix.Core.k;
using PrisaRix.WindowsService.Scanning;
using log4net;
using Microsoft.Win32;
using File = PrisaRix.Core.k.File;
using Version = PrisaRix.WindowsService.Scanning.Version;

namespace PrisaRix.WindowsService
{
    /// <summary>
    /// Holds no per-instance data. Every method works only on its arguments, the shared logger,
    /// registry settings, platform lookups and State.Default.
    /// </summary>
    public abstract class AbstractProductDrivers
    {
        
        /// <summary>
        /// A single static logger shared by every subclass instance. Selection decisions and
        /// skipped candidates are reported through it.
        /// </summary>
        private static readonly ILog Log = Logging.GetWinServiceLogger();
        
        /// <summary>
        /// Returns at most one BIOS catalog entry to install, or null. The first loop collects BIOS
        /// entries, with ComponentType compared case-insensitively, that pass a running bound and
        /// are newer than the installed version. The second loop walks the collected entries in
        /// order and returns the first whose file can be located and which is not on the
        /// do-not-retry list.
        /// </summary>
        protected SystemUpdateInfo.UpdateInfo GetBiosToUpdate(SystemUpdateInfo scannedDrivers, List<SystemUpdateInfo.UpdateInfo> catalogDrivers)
        {
            // Starting bound for the candidate scan. It is picked by whether the installed version
            // string contains a dot, which is when Split yields more than one part. Each accepted
            // candidate later replaces it.
            var currentBiosVersion = new BiosVersion("A99");
            //find the highest rev of bios that passes the criteria 
            if(scannedDrivers.biosInformation.version.Split('.').Count() > 1)
                currentBiosVersion = new BiosVersion("1000.1000.1000");  // new format 
            // Receives accepted BIOS entries in catalog order, so it is ordered by when each entry
            // was accepted.
            var filterList = new List<SystemUpdateInfo.UpdateInfo>();
            foreach (var driver in catalogDrivers)
            {
                if (driver.ComponentType.ToUpper() == "BIOS")
                {
                    var candidateVersion = new BiosVersion(driver.Version);
                    // A candidate must first compare to the running bound with a result of 2 or 0,
                    // as BiosVersion.CompareTo defines those codes. It must then compare to the
                    // installed version with a result of 1. Accepting a candidate moves the bound
                    // to it, so later catalog entries are judged against the last one accepted,
                    // not against the starting value.
                    if (candidateVersion.CompareTo(currentBiosVersion) == 2 || candidateVersion.CompareTo(currentBiosVersion) == 0)
                    {
                        // The installed version is parsed again for every candidate, although it
                        // does not change between iterations.
                        var installedBiosVersion = new BiosVersion(scannedDrivers.biosInformation.version);
                        if (candidateVersion.CompareTo(installedBiosVersion) == 1)
                        {
                            filterList.Add(driver);
                            currentBiosVersion = candidateVersion;
                        }
                    }
                }
            }
            if (filterList.Count > 0)
            {
                // Entries are tried in the order they were accepted, so the earliest accepted
                // entry that passes the checks below is returned, not necessarily the last one
                // added.
                foreach (var driver in filterList)
                {
                    // The attempt counter and the last attempted revision are read from the
                    // registry on every iteration. When nothing is stored, the defaults 0 and the
                    // default revision string apply.
                    var biosAttempts = RegistryHelper.GetSetting(ConfigKey.BiosInstallAttempts, 0);
                    var lastAttemptedRev = RegistryHelper.GetSetting(ConfigKey.LastBiosRevInstalled, "A00");
                    // When the entry matches the last attempted revision and more than two
                    // attempts are recorded, the whole method returns null, so later entries in
                    // filterList are not tried. Example: LastBiosRevInstalled equal to this
                    // Version with BiosInstallAttempts 3 ends the search; with 2 the search
                    // continues.
                    if (driver.Version == lastAttemptedRev && biosAttempts > 2)
                    {
                        Log.InfoFormat("Skipping BIOS install for rev {0} because already attempted to install twice.", driver.Version);
                        return null;
                    }

                    // DownloadUrl is written onto the list element itself, which is a reference
                    // type since the method can return null for it. The caller's catalog entry
                    // therefore carries the URL even if it is then rejected.
                    driver.DownloadUrl = GetAbsoluteDupFileLocation(driver.RemoteFilePath);
                    // An empty string means neither download location answered. Such an entry is
                    // passed over and the next one is tried.
                    if (driver.DownloadUrl != string.Empty && !DUPAlreadyInstalled(driver.RemoteFilePath))
                        return driver;
                }
            }

            return null;
        }
        /// <summary>
        /// Returns the catalog applications that should be installed or updated. They pass, in
        /// order, an OS code filter, a system id filter, a line-of-business filter and an
        /// installed-version check, then URL resolution and the do-not-retry check. A null or empty
        /// catalogApps yields an empty list. Entries are never removed from catalogApps itself, but
        /// DownloadUrl is set on every entry that reaches URL resolution.
        /// </summary>
        protected List<SystemUpdateInfo.UpdateInfo> GetAppsToUpdate(List<SystemUpdateInfo.UpdateInfo> catalogApps)
        {
            var appsToUpdate = new List<SystemUpdateInfo.UpdateInfo>();
            var osMatchingApps = new List<SystemUpdateInfo.UpdateInfo>();
            // Guards against a null catalog, since the loops below would otherwise dereference it.
            if (catalogApps != null && catalogApps.Count > 0)
            {
                // OS code for this machine. A catalog app is kept when any of its
                // ApplicableOperatingSystems has an OSCode that contains this value as a
                // case-sensitive substring.
                var myOs = MiscUtils.GetTorritixOsVersion();
                bool foundOSMatch = false;
                SystemUpdateInfo.UpdateInfo app;
                //Filter by Operating System
                foreach (var currApp in catalogApps)
                {
                    app = currApp;
                    foundOSMatch = false;
                    foreach (var supOs in app.ApplicableOperatingSystems)
                    {
                        if (supOs.OSCode.Contains(myOs))
                        {
                            osMatchingApps.Add(app);
                            foundOSMatch = true;
                            break;
                        }
                    }
                    // foundOSMatch is reset for each app, so this message is logged once per app
                    // that matched no OS entry.
                    if (!foundOSMatch) Log.InfoFormat("App: {0} not valid for this OS Version: {1}", app.DisplayName, myOs);
                }
                //Filter by System ID
                var systemIdMatchingApps = new List<SystemUpdateInfo.UpdateInfo>(FilterAppListForSystemID(osMatchingApps));
                //Filter by LOB
                var lobFilteredApps = new List<SystemUpdateInfo.UpdateInfo>(FilterAppListForLOB(systemIdMatchingApps));
                // The filter helpers consume the list passed to them while grouping, so
                // osMatchingApps and systemIdMatchingApps end up empty. Only lobFilteredApps is
                // read from here on.
                foreach (var currApp in lobFilteredApps)
                {
                    // An entry with VersionCheck false skips the registry lookup and always goes
                    // on to URL resolution. Otherwise AppNeedsToBeInstalled decides, using the
                    // uninstall registry entries and InstallIfAbsent.
                    app = currApp;
                    //Compare version
                    if (!app.VersionCheck || AppNeedsToBeInstalled(app.DisplayName, app.Version, app.InstallIfAbsent))
                    {
                        // An empty DownloadUrl drops the app without a message here, because
                        // GetAbsoluteDupFileLocation has already logged the miss. A do-not-retry
                        // hit is logged together with the file name.
                        app.DownloadUrl = GetAbsoluteDupFileLocation(app.RemoteFilePath);
                        if (app.DownloadUrl != string.Empty)
                        {
                            if (!DUPAlreadyInstalled(app.RemoteFilePath))
                            {
                                appsToUpdate.Add(app);
                                Log.InfoFormat("App '{0}' may need to be updated/installed.",app.DisplayName);
                            }
                            else
                                Log.InfoFormat("App '{0}' requires update/installation, but was previously installed from file {1}.  It will be skipped.", app.DisplayName, app.RemoteFilePath); 
                        }
                    }
                }
            }
            return appsToUpdate;
        }
        
        

        /// <summary>
        /// Groups entries that share an exact, case-sensitive DisplayName and reduces each group to
        /// one entry suited to this machine's platform id. It then removes entries that do not
        /// apply to the platform. The input list is consumed: each pass moves its first element,
        /// plus every later element with the same DisplayName, out of the list until the list is
        /// empty. Output order follows the first appearance of each name.
        /// </summary>
        private List<SystemUpdateInfo.UpdateInfo> FilterAppListForSystemID(List<SystemUpdateInfo.UpdateInfo> appList)
        {
            var filteredAppList = new List<SystemUpdateInfo.UpdateInfo>();
            
            // The platform id with leading zeros stripped by MiscUtils. Each later comparison
            // upper-cases both sides and tests whether a catalog system-id string contains this
            // value.
            var sysId = MiscUtils.stripLeadingZeros(WMIUtils.GetPlatformId());
            SystemUpdateInfo.UpdateInfo app;
            while(appList.Count > 0)
            {
                var concurrentList = new List<SystemUpdateInfo.UpdateInfo>();
                // tempList is a snapshot taken before any removal, so the index loop below can
                // walk the original positions while matching entries are removed from appList.
                var tempList = new List<SystemUpdateInfo.UpdateInfo>(appList);
                concurrentList.Add(appList[0]);
                appList.Remove(appList[0]);
                for (var i = 1; i < tempList.Count; i++)
                {
                    // tempList[0] is the element just moved into concurrentList, and every later
                    // entry with the identical name joins its group. Example: names [A, B, A] form
                    // the group [A, A] on this pass and [B] on the next.
                    if (tempList[0].DisplayName == tempList[i].DisplayName)
                    {
                        concurrentList.Add(tempList[i]);
                        appList.Remove(tempList[i]);
                    }
                }
                //if more than one file, then compare system ids
                if (concurrentList.Count > 1)
                {
                    // Collects the group members that name this platform. An app can be added at
                    // most once because of the break below.
                    var tempAppList = new List<SystemUpdateInfo.UpdateInfo>();

                    //add all applications that can run on our system id ignoring case
                    foreach (var currApp in concurrentList)
                    {
                        app = currApp;
                        // An app qualifies when any one of its ApplicableSystemIds strings
                        // contains the platform id, so a single string may list several ids.
                        foreach (var s in app.ApplicableSystemIds)
                        {
                            var supportedDevices = s;
                            if (supportedDevices.ToUpper().Contains(sysId.ToUpper()))
                            {
                                tempAppList.Add(app);
                                break;
                            }
                        }                        
                    }

                    //if we did not find application with our system id then find the generic (All system Id) application
                    if (tempAppList.Count == 0)
                    {
                        foreach (var currApp in concurrentList)
                        {
                            app = currApp;
                            // Only the first ApplicableSystemIds entry is checked for ALL, and the
                            // search stops at the first such app, so at most one generic entry is
                            // chosen. Every grouped app must have at least one system id for this
                            // index to succeed.
                            if(app.ApplicableSystemIds[0].ToUpper().Contains("ALL"))
                            {
                                tempAppList.Add(app);
                                break;
                            }
                        }
                    }

                    //if we found one system specific (or one generic) application then add it to the filtered list
                    if (tempAppList.Count == 1)
                    {
                        // Exactly one candidate, either platform-specific or generic, is kept
                        // without any version comparison.
                        filteredAppList.Add(tempAppList[0]);
                    }

                        //if more than one application with the same system id, then filter by newest revision available
                    else if(tempAppList.Count > 1)
                    {
                        // When several platform-specific entries share the name, the one
                        // getLatestRev reports as newest is kept.
                        filteredAppList.Add(getLatestRev(tempAppList));
                    }

                        //if we did not find any applications with a system id match, then filter by newest revision available
                    else
                    {
                        // With no specific or generic match, the newest entry of the whole group
                        // is still kept. No member contains the platform id, and no member's first
                        // id contains ALL. The pass below therefore keeps this entry only if one
                        // of its later system-id strings contains ALL.
                        filteredAppList.Add(getLatestRev(concurrentList));
                    }
                }
                else //add Single entry
                {
                    // A name with a single entry is kept as it is here. Its applicability is
                    // checked only by the pass below.
                    filteredAppList.Add(concurrentList[0]);
                }
            }

            //remove apps which are not supported on the current system
            var tempSysIdApps = new List<SystemUpdateInfo.UpdateInfo>(filteredAppList);
            // Iterates over a copy because entries are removed from filteredAppList inside the
            // loop. An app stays when any of its system-id strings contains ALL or the platform
            // id, ignoring case.
            foreach (var app2 in tempSysIdApps)
            {
                var containsSys = false;

                //check to see if the application is applicable for all system ids (applications that are generic)
                foreach (var s in app2.ApplicableSystemIds)
                {
                    var systemIds = s;
                    if (systemIds.ToUpper().Contains("ALL") || systemIds.ToUpper().Contains(sysId.ToUpper()))
                    {
                        containsSys = true;
                        break;
                    }
                }

                //if this application is not generic and not supported on this system id then remove it from list
                if (!containsSys)
                {
                    filteredAppList.Remove(app2);
                }
                    
            }
            return filteredAppList;
        }

        /// <summary>
        /// Uses the same grouping and selection as FilterAppListForSystemID, but compares the
        /// machine's line of business from MiscUtils.GetTorritixLob with each app's ApplicableLobs.
        /// The containment test runs the other way: an app matches when the system LOB string
        /// contains one of the app's LOB strings. This method also consumes its input list.
        /// </summary>
        private List<SystemUpdateInfo.UpdateInfo> FilterAppListForLOB(List<SystemUpdateInfo.UpdateInfo> appList)
        {
            var filteredAppList = new List<SystemUpdateInfo.UpdateInfo>();

            // Upper-cased at every comparison below, so matching against it ignores case.
            var sysLob = MiscUtils.GetTorritixLob();
            SystemUpdateInfo.UpdateInfo app;
            while (appList.Count > 0)
            {
                var concurrentList = new List<SystemUpdateInfo.UpdateInfo>();
                var tempList = new List<SystemUpdateInfo.UpdateInfo>(appList);
                concurrentList.Add(appList[0]);
                appList.Remove(appList[0]);
                for (var i = 1; i < tempList.Count; i++)
                {
                    if (tempList[0].DisplayName == tempList[i].DisplayName)
                    {
                        concurrentList.Add(tempList[i]);
                        appList.Remove(tempList[i]);
                    }
                }
                //if more than one file, then compare system ids
                if (concurrentList.Count > 1)
                {
                    var tempAppList = new List<SystemUpdateInfo.UpdateInfo>();

                    //add all applications that have an lob that matches our system lob ignoring case
                    foreach (var currApp in concurrentList)
                    {
                        app = currApp;
                        foreach (var l in app.ApplicableLobs)
                        {
                            var applicableLobs = l;
                            // Example: a system LOB "ALPHA BETA" matches an app LOB "beta",
                            // because both sides are upper-cased and the system value contains
                            // "BETA". A short catalog LOB therefore matches any longer system
                            // value that includes it.
                            if (sysLob.ToUpper().Contains(applicableLobs.ToUpper()))
                            {
                                tempAppList.Add(app);
                                break;
                            }
                        }
                    }

                    //if we did not find application with our lob then find the generic (All lob) application
                    if (tempAppList.Count == 0)
                    {
                        foreach (var currApp in concurrentList)
                        {
                            app = currApp;
                            // Only the first ApplicableLobs entry is checked for ALL, so each
                            // grouped app must have at least one LOB. At most one generic entry is
                            // taken.
                            if (app.ApplicableLobs[0].ToUpper().Contains("ALL"))
                            {
                                tempAppList.Add(app);
                                break;
                            }
                        }
                    }

                    //if we found one lob specific (or one generic) application then add it to the filtered list
                    if (tempAppList.Count == 1)
                    {
                        filteredAppList.Add(tempAppList[0]);
                    }

                        //if more than one application with the same lob, then filter by newest revision available
                    else if (tempAppList.Count > 1)
                    {
                        filteredAppList.Add(getLatestRev(tempAppList));
                    }

                        //if we did not find any applications with a lob match, then filter by newest revision available
                    else
                    {
                        // With no LOB-specific or generic match, the newest entry of the group is
                        // kept for now. The pass below removes it unless one of its LOB strings
                        // contains ALL or is contained in the system LOB.
                        filteredAppList.Add(getLatestRev(concurrentList));
                    }
                }
                else //add Single entry
                {
                    filteredAppList.Add(concurrentList[0]);
                }
            }

            //remove apps which are not for our lob
            var tempLobApps = new List<SystemUpdateInfo.UpdateInfo>(filteredAppList);
            // Iterates over a copy because entries are removed from the live list. An app survives
            // when any LOB string contains ALL or is a substring of the system LOB.
            foreach (var app2 in tempLobApps)
            {
                var containsLob = false;

                //check to see if the application is applicable for all lobs (applications that are generic)
                foreach (var l in app2.ApplicableLobs)
                {
                    var lobs = l;
                    if (lobs.ToUpper().Contains("ALL") || sysLob.ToUpper().Contains(lobs.ToUpper()))
                    {
                        containsLob = true;
                        break;
                    }
                }

                //if this application is not generic and not applicable on this lob then remove it from list
                if (!containsLob)
                {
                    filteredAppList.Remove(app2);
                }

            }
            return filteredAppList;
        }
        /// <summary>
        /// Returns the entry with the highest Version according to AppVersionInfo.IsLessThan,
        /// scanning from left to right. An entry replaces the current one only when it is strictly
        /// newer, so the earlier of equal versions wins. The list must not be empty.
        /// </summary>
        private SystemUpdateInfo.UpdateInfo getLatestRev(List<SystemUpdateInfo.UpdateInfo> appList)
        {
            // The starting candidate is a new UpdateInfo constructed from the first entry. If no
            // later entry is newer, the caller gets this constructed object; a later winner is
            // returned as the list element itself.
            var currVers = new SystemUpdateInfo.UpdateInfo(appList[0]);
            for (int i = 1; i < appList.Count; i++ )
            {
                if (new AppVersionInfo(currVers.Version).IsLessThan(appList[i].Version))
                {
                    currVers = appList[i];
                }
                
            }
            return currVers;
        }
        /// <summary>
        /// Returns at most one catalog driver per scanned PnP device, without repeating a
        /// PackageId, ordered by CatalogPosition. It first narrows the catalog to non-APP, non-BIOS
        /// entries for this OS. Then, for each scanned device, it records every matching catalog id
        /// as a scored ProductDevice and lets GetUpdate choose among them.
        /// </summary>
        protected List<SystemUpdateInfo.UpdateInfo> GetDriversToUpdate(SystemUpdateInfo scannedDrivers, List<SystemUpdateInfo.UpdateInfo> allCatalogDrivers)
        {
            Log.InfoFormat("Matching {0} drivers in catalog to {1} drivers on system.", allCatalogDrivers.Count, scannedDrivers.pnpDevices.Count);
            var osFilteredCatalogDrivers = new List<SystemUpdateInfo.UpdateInfo>();

            var filteredCatalogDrivers = new List<SystemUpdateInfo.UpdateInfo>();
            // Scratch list of scored matches for one device. It is cleared at the end of every
            // device's iteration, so each device starts with it empty.
            var matchedProductDevices = new List<ProductDevice>();

            //determine the OS Version of this machine (fixes some OS incompatibilities)
            var CurOS = OperatingSystemsMap.OperatingSystems.FirstOrDefault(os =>
                os.Architecture.ToLower() == scannedDrivers.systemInformation.osIdentification.architecture.ToLower() &&
                os.MajorVersion == scannedDrivers.systemInformation.osIdentification.majorVersion &&
                os.MinorVersion == scannedDrivers.systemInformation.osIdentification.minorVersion);
            
            // Check to see if we found a valid OS COde
            if (CurOS != null)
            {
                // If no OS entry matches the architecture (ignoring case) and the major and minor
                // version, or if OSCode is empty, nothing is matched and the empty list goes
                // straight to the reordering step.
                if (!string.IsNullOrEmpty(CurOS.OSCode))
                {

                    Log.InfoFormat("Searching for drivers matching OS version: {0}", CurOS.OSCode);

                    //build catalog list containing only drivers for our OS
                    foreach (var driverx in allCatalogDrivers)
                    {
                        var driver = driverx;   //copy the driver
                        // ComponentType is upper-cased before comparing, so entries written as
                        // "app" or "Bios" are skipped too. GetAppsToUpdate and GetBiosToUpdate
                        // handle those types.
                        if (driver.ComponentType.ToUpper() == "APP")
                            continue; //skip apps
                        if (driver.ComponentType.ToUpper() == "BIOS")
                            continue; //skip bios

                        bool foundOSMatch = false;
                        foreach (SystemUpdateInfo.SystemInformation.OSIdentification catalogOS in driver.ApplicableOperatingSystems)
                        {
                            // Substring test: the catalog OSCode must contain the machine's
                            // OSCode, so one catalog string can carry several codes.
                            if (catalogOS.OSCode.Contains(CurOS.OSCode))
                            {
                                osFilteredCatalogDrivers.Add(driver);
                                foundOSMatch = true;
                                break;
                            }
                        }
                        if (!foundOSMatch)
                            Log.InfoFormat("Unable to find correct OS version for driver {0}", driver.DisplayName);
                    }

                    if (osFilteredCatalogDrivers.Count == 0)
                    {
                        // Returned before arrangeDriversInCatalogPosition, which would change
                        // nothing for an empty list.
                        return filteredCatalogDrivers;
                    }

                    foreach (var tempDevice in scannedDrivers.pnpDevices)
                    {
                        // Reads pciInfo[0] outside any try block, so every scanned device must
                        // have at least one PCI id entry or the whole method throws.
                        Log.DebugFormat("Scanned PnPID: {0} {1} {2} {3} {4}", tempDevice.pciInfo[0].vendorId, tempDevice.pciInfo[0].deviceId,
                            tempDevice.pciInfo[0].subDeviceId, tempDevice.pciInfo[0].subVendorId, tempDevice.Version);
                            


                        foreach (var driverx in osFilteredCatalogDrivers)
                        {
                            var driver = driverx;   //copy it
                            //find driver that matches pnpdevice

                            //find exact match
                            foreach (var catalogPnpId in driver.pciInfo)
                            {
                                //find matching PnPID
                                try
                                {
                        
                                    foreach (var pnpId in tempDevice.pciInfo)
                                    {
                                        // Wildcard branch: both the scanned and the catalog
                                        // vendorId must start with '*' or "ACPI" (ignoring case),
                                        // and the whole vendorId strings must then be equal
                                        // ignoring case. Such a match scores 4, the top tier in
                                        // GetUpdate. A pair where only one side is a wildcard or
                                        // ACPI id falls to the else branch. An empty vendorId
                                        // makes the [0] index throw; the outer catch logs it, and
                                        // the remaining scanned ids for this catalog id are
                                        // skipped.
                                        if ((pnpId.vendorId[0] == '*' || pnpId.vendorId.ToUpper().StartsWith("ACPI")) && (catalogPnpId.vendorId[0] == '*' || catalogPnpId.vendorId.ToUpper().StartsWith("ACPI")))  //handle wildcards or acpi devices
                                        {
                                            if (catalogPnpId.vendorId.ToUpper() == pnpId.vendorId.ToUpper())
                                            {
                                                // Each match gets a new UpdateInfo built from the
                                                // catalog driver. Its Version is then set to the
                                                // driver version recorded for this particular
                                                // catalog id, so later comparisons use the per-id
                                                // version rather than the package's.
                                                var tempInfo = new ProductDevice
                                                {
                                                    numPnpIdPartMatches = 4, 
                                                    PnpDevice = new SystemUpdateInfo.UpdateInfo(driver),
                                                    scannedVersion = tempDevice.Version,
                                                    ScannedPnpDevice = tempDevice
                                                };
                                                // Records which catalog id matched, as
                                                // vendor.device.subDevice.subVendor joined with
                                                // dots. Null parts become empty strings in the
                                                // concatenation.
                                                tempInfo.PnpDevice.matchedPnPIdFromCatalog = catalogPnpId.vendorId + "." + catalogPnpId.deviceId + "." + catalogPnpId.subDeviceId + "." + catalogPnpId.subVendorId;
                                                tempInfo.PnpDevice.Version = catalogPnpId.driverVersion;
                                                Log.InfoFormat("Found matching PnPIDs: {0}  for driver: {1}", pnpId.vendorId, tempDevice.DisplayName);
                                                matchedProductDevices.Add(tempInfo);
                                            }
                                        }
                                        else
                                        {
                                            // A null vendor or device id on either side cannot be
                                            // scored, so that pair is skipped.
                                            if (pnpId.deviceId == null || pnpId.vendorId == null)
                                                continue;
                                            if (catalogPnpId.deviceId == null || catalogPnpId.vendorId == null)
                                                continue;

                                            // A base match scores 2 and requires the catalog
                                            // device and vendor ids to contain the scanned ones as
                                            // case-sensitive substrings. Each of subDevice and
                                            // subVendor that also matches adds 1, so scores run
                                            // from 2 to 4. Example: vendor and device match,
                                            // subDevice matches and subVendor differs, giving a
                                            // score of 3.
                                            if (catalogPnpId.deviceId.Contains(pnpId.deviceId) && catalogPnpId.vendorId.Contains(pnpId.vendorId))  //at a minimum these must match
                                            {
                                                ProductDevice tempInfo = new ProductDevice()
                                                {
                                                    numPnpIdPartMatches = 2,
                                                    PnpDevice = new SystemUpdateInfo.UpdateInfo(driver),
                                                    scannedVersion = tempDevice.Version,
                                                    ScannedPnpDevice = tempDevice
                                                };
                                                tempInfo.PnpDevice.matchedPnPIdFromCatalog = catalogPnpId.vendorId + "." + catalogPnpId.deviceId + "." + catalogPnpId.subDeviceId + "." + catalogPnpId.subVendorId;
                                                tempInfo.PnpDevice.Version = catalogPnpId.driverVersion;
                                                // Each sub-id check has its own try. A failure in
                                                // one still lets the other add its point, and the
                                                // match is recorded either way.
                                                try
                                                {
                                                    if (catalogPnpId.subDeviceId != null && pnpId.subDeviceId != null)
                                                    {
                                                        if (catalogPnpId.subDeviceId.Contains(pnpId.subDeviceId))
                                                            tempInfo.numPnpIdPartMatches++;
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.Debug("Exception matching device to driver (1): " + e.Message);
                                                }
                                                try
                                                {
                                                    if (catalogPnpId.subVendorId != null && pnpId.subVendorId != null)
                                                    {
                                                        if (catalogPnpId.subVendorId.Contains(pnpId.subVendorId))
                                                            tempInfo.numPnpIdPartMatches++;
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.Debug("Exception matching device to driver (2): " + e.Message);
                                                }
                                                matchedProductDevices.Add(tempInfo);
                                                Log.DebugFormat("Matched PnPIds for {0}", tempInfo.PnpDevice.DisplayName);
                                                Log.DebugFormat("   Catalog PnPID: {0} {1} {2} {3}", catalogPnpId.vendorId, catalogPnpId.deviceId, catalogPnpId.subDeviceId, catalogPnpId.subVendorId);
                                                Log.DebugFormat("   Scanned PnPID: {0} {1} {2} {3}", pnpId.vendorId, pnpId.deviceId,
                                                pnpId.subDeviceId, pnpId.subVendorId);
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.Debug("Exception matching device to driver (3): " + e.Message);        
                                }

                            }
                        }

                        // No candidate was found for this device. The list is already empty, so
                        // nothing needs clearing.
                        if (matchedProductDevices.Count == 0)
                            continue;

                        // GetUpdate returns the chosen candidate's UpdateInfo only when the
                        // version check says the installed driver should be replaced; otherwise it
                        // returns null.
                        var tempDriver = GetUpdate(matchedProductDevices);

                        if (tempDriver != null)
                        {

                            var driverAlreadyAdded = false;
                            // A package already chosen for an earlier device is not added again. A
                            // package that covers several devices therefore appears once, tagged
                            // with the first device's id and version.
                            foreach (var currDriver in filteredCatalogDrivers)
                            {
                                if (currDriver.PackageId == tempDriver.PackageId)
                                    driverAlreadyAdded = true;
                            }

                            if (!driverAlreadyAdded)
                            {
                                // Every exit path below clears matchedProductDevices before
                                // continuing, so the next device starts with an empty list.
                                tempDriver.DownloadUrl = GetAbsoluteDupFileLocation(tempDriver.RemoteFilePath);
                                if (tempDriver.DownloadUrl == string.Empty)
                                {
                                    Log.InfoFormat("Using DUP: {0}", tempDriver.DownloadUrl);
                                    matchedProductDevices.Clear();
                                    continue;
                                }
                                if (DUPAlreadyInstalled(tempDriver.RemoteFilePath))
                                {
                                    Log.Info("DUP already installed - skipping.");
                                    matchedProductDevices.Clear();
                                    continue;
                                }
                                // UniqueId is built from the scanned device's first PCI id, not
                                // from the catalog id that matched.
                                tempDriver.UniqueId = tempDevice.pciInfo[0].vendorId + "." + tempDevice.pciInfo[0].deviceId + "." + tempDevice.pciInfo[0].subDeviceId + "." + tempDevice.pciInfo[0].subVendorId;
                                tempDriver.ScannedVersion = tempDevice.Version;
                                filteredCatalogDrivers.Add(tempDriver);
                                Log.InfoFormat("{0} driver needs to be updated.", tempDriver.DisplayName);
                                Log.InfoFormat("   Scanned driver version: {0}", tempDevice.Version);
                                Log.InfoFormat("   Catalog driver version: {0}", tempDriver.Version);
                                Log.InfoFormat("   PackageId: {0}", tempDriver.PackageId);
                                Log.InfoFormat("   Remote Path (relative): {0}", tempDriver.RemoteFilePath);
                                Log.InfoFormat("   Scanned PnPID: {0} {1} {2} {3}", tempDevice.pciInfo[0].vendorId, tempDevice.pciInfo[0].deviceId,
                                    tempDevice.pciInfo[0].subDeviceId, tempDevice.pciInfo[0].subVendorId);
                                Log.InfoFormat("   Size: {0}", tempDriver.Size);
                                Log.InfoFormat("   Hash: {0}", tempDriver.Hash);
                                Log.InfoFormat("   ComponentType: {0}", tempDriver.ComponentType);
                                Log.InfoFormat("   Importance: {0}", tempDriver.Importance);
                                Log.InfoFormat("   DateTime: {0}", tempDriver.dateTime);
                                Log.InfoFormat("   Scanned ReleaseDate: {0}", tempDevice.ReleaseDate);
                                Log.InfoFormat("   Catalog ReleaseDate: {0}", tempDriver.ReleaseDate);
                                Log.InfoFormat("   TorritixVersion: {0}", tempDriver.TorritixVersion);
                                Log.InfoFormat("   SilentInstall: {0}", tempDriver.SilentInstall);
                            }
                        }
                        matchedProductDevices.Clear();
                    }
                }
            }
            // Reorders the result so drivers appear in ascending CatalogPosition.
            filteredCatalogDrivers = arrangeDriversInCatalogPosition(filteredCatalogDrivers);
            return filteredCatalogDrivers;
        }

        /// <summary>
        /// Picks the update from the strongest tier present: score 4 first, then 3, then 2. Only
        /// the first non-empty tier is checked. Example: with one score-4 match and two score-3
        /// matches, only the score-4 match is evaluated, and if it needs no update the result is
        /// null. Only the score-2 tier asks CheckIfUpdateNeeded to reject catalog versions whose
        /// major number is far from the scanned one.
        /// </summary>
        private SystemUpdateInfo.UpdateInfo GetUpdate(List<ProductDevice> matches)
        {
            var ret = new ProductDevice();

            // The number of id parts (vendor, device, subDevice, subVendor). The lower tiers are
            // written as offsets from it.
            const int numSigFigures = 4;
            var fullMatchDrivers = new List<ProductDevice>();
            foreach (var driver in matches)
            {
                if (driver.numPnpIdPartMatches == numSigFigures)
                {
                    fullMatchDrivers.Add(driver);
                }
            }

            if (fullMatchDrivers.Count > 0)
            {
                ret = CheckIfUpdateNeeded(fullMatchDrivers, false);
                return ret != null ? ret.PnpDevice : null; //return the driver with the correct pnpid that needs updating
            }

            var pnpId2Drivers = new List<ProductDevice>();
            foreach (var driver in matches)
            {
                if (driver.numPnpIdPartMatches == numSigFigures-1)
                {
                    pnpId2Drivers.Add(driver);
                }
            }


            if (pnpId2Drivers.Count > 0)
            {
                ret = CheckIfUpdateNeeded(pnpId2Drivers, false);
                return ret != null ? ret.PnpDevice : null; //return the driver with the correct pnpid that needs updating
            }

            var pnpId3Drivers = new List<ProductDevice>();
            foreach (var driver in matches)
            {
                if (driver.numPnpIdPartMatches == numSigFigures-2)
                {
                    pnpId3Drivers.Add(driver);
                }
            }
            if (pnpId3Drivers.Count > 0)
            {
                ret = CheckIfUpdateNeeded(pnpId3Drivers, true);
                return ret != null ? ret.PnpDevice : null; //return the driver with the correct pnpid that needs updating
            }
            return null;
        }
   
        /// <summary>
        /// Turns a relative package path into an absolute URL by probing two bases in order,
        /// File.DUPsUri and then File.DUPsDlUri, each joined to the path by plain string
        /// concatenation. Existence is tested by opening a read stream and closing it at once. Any
        /// exception from the first probe moves on to the second, and a failure there returns
        /// String.Empty, which every caller treats as not available. Each call makes one or two
        /// network requests.
        /// </summary>
        private string GetAbsoluteDupFileLocation(string remoteUrlRelative)
        {
            Log.InfoFormat("Relative Remote Path: {0}", remoteUrlRelative);
            Stream stream;
            using (var web = new PrisaRixWebClient(null))
            {
                try
                {
                    var fullRemotePath = File.DUPsUri + remoteUrlRelative;
                    Log.DebugFormat("Attempting to verify existence of remote file: {0}", fullRemotePath);
                    // Only whether the open succeeds matters; nothing is read from the stream.
                    stream = web.OpenRead(fullRemotePath);
                    stream.Close();
                    Log.DebugFormat("Full Remote URL: {0}", fullRemotePath);
                    return fullRemotePath;
                }
                catch
                {
                    try
                    {
                        Log.Info("\tfile NOT found; defaulting to dupfiles.example");
                        var fullRemotePath = File.DUPsDlUri + remoteUrlRelative;
                        stream = web.OpenRead(fullRemotePath);
                        stream.Close();
                        Log.DebugFormat("Full Remote URL: {0}", fullRemotePath);
                        return fullRemotePath;
                    }
                    catch
                    {
                        Log.ErrorFormat("Unable to find file: {0}", File.DUPsDlUri+remoteUrlRelative);
                        return String.Empty;
                    }
                }
            }
            
        }

        /// <summary>
        /// Reports whether a package must not be retried, using the FailedInstalls entries in
        /// State.Default.SuccessfulDUPInstalls matched by exact file name. When the SystemRestarted
        /// setting is 1, a matching entry blocks only after more than two attempts; otherwise any
        /// matching entry blocks. Example: restarted 1 with NumAttempts 2 gives false and with 3
        /// gives true; restarted 0 gives true regardless. A null state object means nothing is
        /// blocked.
        /// </summary>
        private bool DUPAlreadyInstalled(string remoteUrlRelative)
        {
            if (State.Default.SuccessfulDUPInstalls != null)
            {
                foreach (var fail in State.Default.SuccessfulDUPInstalls.FailedInstalls)
                {
                    Log.InfoFormat("Checking DNR list for DUP: {0}", remoteUrlRelative);
                    if (fail.FileName == remoteUrlRelative)
                    {
                        // The registry setting is read again for each matching entry. After a
                        // restart, a matching entry with too few attempts does not end the scan,
                        // so a later entry with the same file name can still block.
                        if (RegistryHelper.GetSetting(ConfigKey.SystemRestarted, 0) == 1)
                        {
                            if (fail.NumAttempts > 2)
                            {
                                Log.InfoFormat("DUP exists in DNR list: {0}", remoteUrlRelative);
                                return true;
                            }
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Chooses the candidate with the highest valid catalog version and returns it when the
        /// installed driver is older; otherwise returns null. Versions are normalised by
        /// MiscUtils.removeCharactersInRev and must pass ValidateDriverVersion on both the catalog
        /// and the scanned side, or that candidate is skipped. If the chosen entry has VersionCheck
        /// false, it is returned without any comparison.
        /// </summary>
        private ProductDevice CheckIfUpdateNeeded(List<ProductDevice> devices, bool validateVersions)
        {
            bool releaseDateCheck = false;
            //first check rev #
            string currScannedVersion = "";
            var currScannedRev = new Version("0.0.0.0");
            var newestDriver = new ProductDevice();
            ProductDevice currDriver;
            var newestRelease = new Version("0.0.0.0");
            foreach (var dev in devices)
            {
                currDriver = dev;
                string currPnPVersion = MiscUtils.removeCharactersInRev(currDriver.PnpDevice.Version);
                if (!MiscUtils.ValidateDriverVersion(currPnPVersion))
                {
                    Log.InfoFormat("Found bad catalog rev number: {0}", currPnPVersion);
                    continue;
                }
                currScannedVersion = MiscUtils.removeCharactersInRev(currDriver.scannedVersion);
                if (!MiscUtils.ValidateDriverVersion(currScannedVersion))
                {
                    Log.InfoFormat("Found bad scanned rev number: {0}", currScannedVersion);
                    continue;
                }
                // currScannedRev and currScannedVersion are overwritten by every candidate that
                // passes both checks. After the loop they hold the last such candidate's scanned
                // version, and that is what the later comparisons read.
                currScannedRev = new Version(currScannedVersion);
                var tempRevNumber = new Version(currPnPVersion);
                if (newestRelease.CompareTo(tempRevNumber) < 0)
                {
                    //filter out known bad catalog versions
                    if (validateVersions && Math.Abs(tempRevNumber.Major - currScannedRev.Major) >= 10)
                    {
                        // Applies only in the score-2 tier: a catalog major version 10 or more
                        // away from the scanned major is skipped. Example: scanned 8 with catalog
                        // 20 (difference 12) is dropped; scanned 8 with catalog 17 (difference 9)
                        // is kept.
                        continue;
                    }
                    newestRelease = tempRevNumber;
                    newestDriver = currDriver;
                }
            }
            // No candidate survived validation, so newestDriver is still the blank ProductDevice
            // created above.
            if (newestDriver.PnpDevice == null)
                return null;
            if (!newestDriver.PnpDevice.VersionCheck)
                return newestDriver;
            //if the rev number is 0.0.0.0 then fall back on the release date
            if (newestRelease.CompareTo(new Version("0.0.0.0")) == 0)  //if we find a 0.0.0.0 rev then compare release dates
            {
                // Switches to comparing release dates instead of version numbers.
                Log.Info("no valid rev number - try to use version dates");
                releaseDateCheck = true;
            }
            if (!releaseDateCheck)
            {
                // If the scanned version contains any string in IsMSDefaultDriver's list, the
                // catalog driver is returned without comparing versions.
                if (IsMSDefaultDriver(currScannedVersion))
                {
                    Log.InfoFormat("Found system driver {0}, force install of driver", newestDriver.scannedVersion);
                    return newestDriver;
                }
                Log.InfoFormat("Checking scanned rev number: {0} against catalog rev number: {1} for driver: {2}", newestDriver.scannedVersion,
                    newestRelease, newestDriver.PnpDevice.DisplayName);
                int intResult = -1; 
                intResult = currScannedRev.CompareTo(newestRelease); // if number is < 0 then driver on system is older than catalog driver
                if (intResult < 0)
                    return newestDriver;
            }
            else //need to perform release date comparison
            {
                try
                {
                    // The release-date path considers only catalog dates later than a fixed cutoff
                    // and picks the candidate with the latest catalog ReleaseDate. Because the
                    // comparison is strict, ties keep the first candidate.
                    var currDate = Convert.ToDateTime("6/21/2010 12:00:00 AM");
                    var newestDevice = new ProductDevice();
                    foreach (var dev in devices)
                    {
                        currDriver = dev;
                        var tempDate = Convert.ToDateTime(currDriver.PnpDevice.ReleaseDate);
                        if (tempDate > currDate)
                        {
                            currDate = tempDate;
                            newestDevice = currDriver;
                        }
                    }
                      if (newestDevice != null)
                      {
                           // The scanned date must be a WMI DMTF datetime string, since it is
                           // parsed by ManagementDateTimeConverter, while catalog dates go through
                           // Convert.ToDateTime with the current culture. If no candidate beat the
                           // cutoff, newestDevice is the blank ProductDevice, and this line throws
                           // into the catch, giving null.
                           DateTime dScannedDate = System.Management.ManagementDateTimeConverter.ToDateTime(newestDevice.ScannedPnpDevice.ReleaseDate);
                           DateTime dAvailableDate = Convert.ToDateTime(newestDevice.PnpDevice.ReleaseDate);
                           Log.InfoFormat("Possible problem with rev numbers - scanned rev: {0}, catalog rev: {1}", newestDevice.scannedVersion, newestDevice.PnpDevice.Version);
                           Log.InfoFormat("   Checking release dates - scanned rel date: {0}, catalog rel date: {1}", dScannedDate.ToLongDateString(), dAvailableDate.ToLongDateString());
                            var badDate = Convert.ToDateTime("6/21/2010 12:00:00 AM");
                            // Both dates must be after the cutoff, and the catalog date must be
                            // strictly later than the scanned one, for the device to be returned.
                            if (dScannedDate > badDate && dAvailableDate > badDate) //filter out really old catalog drivers
                           {
                               if (dAvailableDate > dScannedDate)
                                   return newestDevice;
                           }
                       } 
                }
                catch
                {
                    // Any parse failure ends here, and the method returns null, so the device is
                    // treated as not needing an update.
                    Log.InfoFormat("Failure checking release dates - scanned rel date: {0}, catalog rel date: {1}", newestDriver.ScannedPnpDevice.ReleaseDate, newestDriver.PnpDevice.ReleaseDate);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true when the scanned version contains any string from a fixed list as a
        /// substring. An empty scanned version never matches.
        /// </summary>
        private bool IsMSDefaultDriver(string scannedVersion)
        {
            var bad = new[] { "10.0.10586", "6.3.9600", "6.2.9200", "6.1.7600", "6.1.7601" };
            foreach (var b in bad)
            {
                if (scannedVersion.Contains(b))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sorts by CatalogPosition in ascending order using repeated maximum selection: each pass
        /// finds the largest remaining position and inserts it at the front. Example: positions 3,
        /// 1, 2 give [3], then [2, 3], then [1, 2, 3]. Equal positions come out in reverse input
        /// order. The input list is emptied, so callers must use the return value; an empty input
        /// is returned as it is.
        /// </summary>
        private List<SystemUpdateInfo.UpdateInfo> arrangeDriversInCatalogPosition(List<SystemUpdateInfo.UpdateInfo> driverList)
        {
            var reorderedList = new List<SystemUpdateInfo.UpdateInfo>();
            try
            {
                while (driverList.Count > 0)
                {
                    var currDriver = driverList[0];

                    foreach (var driver in driverList)
                    {
                        if (driver.CatalogPosition > currDriver.CatalogPosition)
                            currDriver = driver;
                    }
                    reorderedList.Insert(0, currDriver);
                    driverList.Remove(currDriver);
                }
                if (reorderedList.Count > 0)
                    driverList = reorderedList;
            }
            catch
            {
            }
            
            return driverList;
        }

        /// <summary>
        /// Decides from the HKLM uninstall registry entries whether an application should be
        /// installed. The 64-bit view is searched first, then the 32-bit view. The first subkey
        /// whose display name contains displayName (a case-insensitive substring match) decides, by
        /// comparing its DisplayVersion with availableAppVersion through AppVersionInfo.IsLessThan.
        /// If no subkey matches in either view, installIfAbsent is the answer.
        /// </summary>
        private static bool AppNeedsToBeInstalled(string displayName, string availableAppVersion, bool installIfAbsent)
        {
            RegistryKey currKey32 = null;
            RegistryKey currKey64 = null;
            RegistryKey activeKey = null;
          
            try
            {
                // Failures when opening a key are swallowed and leave the key null, so that view
                // is skipped in the loop below. If both keys are null, the result is simply
                // installIfAbsent.
                currKey32 = RegistryFake4.GetKeyFromKeyName(@"HKEY_LOCAL_MACHINE\" + ConfigKey.uninstall32RegKey, RegistryFake4.RegistryView.Registry32, false);
            }
            catch
            {
            }
            try
            {
                currKey64 = RegistryFake4.GetKeyFromKeyName(@"HKEY_LOCAL_MACHINE\" + ConfigKey.uninstall32RegKey, RegistryFake4.RegistryView.Registry64, false);
            }
            catch
            {
            }

            // Two passes: pass 0 uses the 64-bit view and pass 1 the 32-bit view. A view whose key
            // could not be opened is skipped.
            for (int loopCounter = 0; loopCounter < 2; loopCounter++)
            {
            
                activeKey = null;
                //check 64 bit configuration first
                if (loopCounter == 0)
                {
                    if (currKey64 != null)
                    {
                        activeKey = currKey64;
                        Log.DebugFormat("Looking in registry (x64) for '{0}'. Available Version: {1}", displayName, availableAppVersion);
                    }
                     
                }
                else
                {
                    if (currKey32 != null)
                    {
                        activeKey = currKey32;
                        Log.DebugFormat("Looking in registry (x86) for '{0}'. Available Version: {1}", displayName, availableAppVersion);
                    }
                }
                if (activeKey == null)
                    continue;
                
                foreach (var subKeyName in activeKey.GetSubKeyNames())
                {
                    string oldAppName = null;
                    string oldAppVersion = null;
                    // OpenSubKey returns null when the subkey cannot be opened. The GetValue call
                    // below then throws, and its catch skips this subkey.
                    RegistryKey currSubKey = activeKey.OpenSubKey(subKeyName);

                    //Check for application name and version match in registry
                    try
                    {
                        // Falls back to the _DisplayName value. A value stored as a non-string
                        // type makes the cast throw, which skips this subkey.
                        oldAppName = (string)(currSubKey.GetValue("DisplayName") ?? currSubKey.GetValue("_DisplayName"));
                    }
                    catch (Exception e)
                    {
                        Log.ErrorFormat("Unable to get display name from uninstall registry key. {0}", e.Message);
                        if (currSubKey != null)
                            currSubKey.Close();
                        continue;
                    }
                    try
                    {
                        oldAppVersion = (string)currSubKey.GetValue("DisplayVersion");
                    }
                    catch (Exception e)
                    {
                        Log.ErrorFormat("Unable to get version from uninstall registry key.{0}", e.Message);
                        currSubKey.Close();
                        continue;
                    }



                    // A subkey missing either the name or the version is ignored, so an entry
                    // without DisplayVersion never counts as installed.
                    if (oldAppName != null && oldAppVersion != null)
                    {
                        // Substring match: "Foo" matches an installed "Foo Tool Suite", so the
                        // first subkey in enumeration order that contains the name decides.
                        // Example: installed 1.0 and available 1.1 return true when IsLessThan
                        // reports 1.0 as below 1.1; installed 1.1 returns false.
                        if (oldAppName.ToUpper().Contains(displayName.ToUpper()))//We found the installed application
                        {
                            Log.DebugFormat("Found installed application '{0}', version {1}", displayName, oldAppVersion);
                            currSubKey.Close();
                            if (currKey32 != null)
                                currKey32.Close();
                            if (currKey64 != null)
                                currKey64.Close();
                            
                            var appInfo = new AppVersionInfo(oldAppVersion);
                            if (appInfo.IsLessThan(availableAppVersion))
                            {
                                Log.InfoFormat("Found update for application '{0}' from version {1} to version {2}", displayName, oldAppVersion, availableAppVersion);
                                return true;
                            }
                            else
                            {
                                Log.InfoFormat("Application update for '{0}' not necessary (installed: {1}; available: {2})", displayName, oldAppVersion, availableAppVersion);
                                return false;
                            }
                        }
                    }
                    currSubKey.Close();
                }
                activeKey .Close();
            }
            // Reached only when neither registry view has a matching entry with both a name and a
            // version.
            if (installIfAbsent)
            {
                Log.InfoFormat("Application '{0}' not found on system, but it is applicable because InstallIfAbsent=Y", displayName);
                return true;
            }
            else
            {
                Log.DebugFormat("Application '{0}' not found on system.", displayName);
                return false;
            }
        }
    }
}
