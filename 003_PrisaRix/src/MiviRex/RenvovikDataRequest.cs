using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PrisaRix.Core;

namespace MiviRex
{
    /// <summary>
    /// Holds only static methods and the shared logger; an instance carries no data of its own.
    /// </summary>
    public class RenvovikDataRequest
    {
        #region Public methods
        public static  void SendRequestedRENVOVIKData()
        {
            
            System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
            // With the resolver cleared, loading the downloaded document does not fetch external
            // DTDs or entities it refers to.
            xDoc.XmlResolver = null;
            // Declared outside the client's using block so it can still be closed after that block
            // ends.
            System.IO.Stream myStream = null;
            string url = string.Empty;

            try
            {


                using (var client = new PrisaRixWebClient())
                {
                    // Source choice: a debug registry setting equal to 1 reads url with one retry;
                    // a UseLocalDrive value that merely exists, whatever it holds, reads a fixed
                    // local file; otherwise url is read once.
                    if (RegistryHelper.GetSetting(k.ConfigKey.Debug_UseTestServerCatalogs, 0) == 1)
                    {
                        try
                        {
                            myStream = client.OpenRead(url);
                        }
                        catch
                        {
                            // The same read is tried exactly once more; a second failure
                            // propagates to the outer catch and is logged.
                            myStream = client.OpenRead(url);
                        }
                    }
                    else if (RegistryHelper.SettingExists("UseLocalDrive"))
                    {
                        // The same client is used for a local path, so one Load call serves both
                        // the file and the network sources.
                        myStream = client.OpenRead(@"c:\catalog\RENVOVIKRequst.xml");
                    }
                    else
                    {
                        myStream = client.OpenRead(url);
                    }
                    // Runs while the client is still alive; malformed XML throws here and control
                    // jumps to the outer catch.
                    xDoc.Load(myStream);
                }
                try
                {
                    // A failure while closing is swallowed so the already loaded document is still
                    // processed.
                    myStream.Close();
                }
                catch (Exception)
                {
                }

                // The XPath is relative to the document node, so it can match only the root
                // element, and only when that root is named RENVOVIKData; the loop below therefore
                // runs at most once.
                System.Xml.XmlNodeList nodeList = xDoc.SelectNodes("RENVOVIKData");
                if (nodeList != null)
                {
                    bool foundAppliableRequest = false;
                    string renvovikDataUpgradeUrl = "";
                    string renvovikDataUpgradeHash = "";
                    string renvovikDataClientVersion = "";
                    // Starts at 0.0 so that any element whose FormatVersion compares above it
                    // copies its upgrade attributes.
                    string foundFormatVersion = "0.0";

                    foreach (System.Xml.XmlNode node in nodeList)
                    {
                        try
                        {
                            // Attribute names must match the XML exactly as written here,
                            // including UgradeURL and UgradeHash. A missing attribute throws
                            // NullReferenceException, which the catch below logs before the
                            // element is skipped.
                            if (new AppVersionInfo(foundFormatVersion).IsLessThan(node.Attributes["FormatVersion"].Value))
                            {
                                foundFormatVersion = node.Attributes["FormatVersion"].Value;
                                renvovikDataUpgradeUrl = node.Attributes["UgradeURL"].Value;
                                renvovikDataUpgradeHash = node.Attributes["UgradeHash"].Value;
                                renvovikDataClientVersion = node.Attributes["ClientVersion"].Value;
                                
                            }
                            if (new AppVersionInfo("1.0.0.0").IsEqual(node.Attributes["FormatVersion"].Value))
                            {
                                foundAppliableRequest = true;
                                Log.InfoFormat("Found RENVOVIKRequest for: Format Version: {0} Client Version: {1}",
                                    node.Attributes["FormatVersion"].Value,
                                    node.Attributes["ClientVersion"].Value);
                                // Each selected child goes to logEventApplies; an exception from
                                // one child is ignored so the remaining children are still
                                // checked.
                                System.Xml.XmlNodeList subnodeList = node.SelectNodes("LogEvent ");
                                if (subnodeList != null)
                                {
                                    foreach (System.Xml.XmlNode subnode in subnodeList)
                                    {
                                        try
                                        {
                                            logEventApplies(subnode);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            // Covers per-element failures such as a missing attribute; the loop
                            // then moves on.
                            Log.InfoFormat("Error reading catalog data for Apps: {0})", exc.Message);
                        }

                    }
                    if (!foundAppliableRequest)
                    {
                        // Example: an element with FormatVersion 2.0 and ClientVersion 3.1 builds
                        // an AppConfig whose AvailableVersion is 3.1. If nothing raised
                        // foundFormatVersion, the client version is still empty, so new Version
                        // throws ArgumentException before UpgradeClient is called and the outer
                        // catch logs it.
                        AppConfigUtil.UpgradeClient(
                            new AppConfig
                            {
                                AppHash = renvovikDataUpgradeHash,
                                AppUrl = renvovikDataUpgradeUrl,
                                AvailableVersion = new Version(renvovikDataClientVersion)
                            }
                        );
                    }

                }
            }
            catch (Exception exc)
            {
                // Catches download, parse and upgrade errors alike, logging k.File.AppsUri
                // together with the full exception text.
                Log.InfoFormat("Exception attempting to parse: {0}\n{1}", k.File.AppsUri, exc);
            }

        }
        #endregion //Public methods

   
            #region Filter Apply
        /// <summary>
        /// One filter taken from a FilterParams child: the child's node name, its optional
        /// qualifier attribute and its inner text.
        /// </summary>
        private struct FilterParam
        {
            /// <summary>
            /// The node name, matched case-insensitively against the switch in logEventApplies.
            /// </summary>
            public string FilterType;
            /// <summary>
            /// The comparison word for range checks. It stays null when the attribute is absent,
            /// and null matches no qualifier branch, so a range check without it returns false.
            /// </summary>
            public string Qualifier;
            /// <summary>
            /// Inner text of the child node; each check interprets it in its own way (substring,
            /// version, number or date).
            /// </summary>
            public string Parameter;
        }
        /// <summary>
        /// Gathers every child of each FilterParams node under the event and requires all of them
        /// to pass; with none it returns true. Evaluation stops at the first failing filter. Filter
        /// types not in the switch are logged and treated as passing.
        /// </summary>
        private static bool logEventApplies(System.Xml.XmlNode RENVOVIKDataNode)
        {
            // Starts true so that an all-unknown filter list passes; if the outer catch fires, the
            // value reached so far is returned.
            bool allEventsApply = true;
            try
            {
                List<FilterParam> filterData = new List<FilterParam>();
                // Because the node list is under a node that is already "for each'ed" we need to call "SelectNodes" instead of "SelectionNode 
                System.Xml.XmlNodeList nodeList = RENVOVIKDataNode.SelectNodes("FilterParams");

                if (nodeList != null)
                {
                    foreach (System.Xml.XmlNode node in nodeList)
                    {
                        try
                        {
                            // ChildNodes also yields non-element nodes, so text or comment
                            // children become filters named #text or #comment, which land in the
                            // default case.
                            foreach (System.Xml.XmlNode childNode in node.ChildNodes)
                            {
                                FilterParam fParam = new FilterParam();
                                fParam.FilterType = childNode.Name;
                                try
                                {
                                    // A missing attribute, or a node without attributes, throws
                                    // here; the exception is swallowed and the filter is still
                                    // added with a null Qualifier.
                                    fParam.Qualifier = childNode.Attributes["qualifier"].Value;
                                }
                                catch
                                {
                                }
                                fParam.Parameter = childNode.InnerText;

                                filterData.Add(fParam);

                            }
                        }
                        catch
                        {
                        }
                    }


                }
                if (filterData.Count == 0)
                    return true; // if no filters then there are no restrictions for it to apply to...
                foreach (FilterParam filter in filterData)
                {
                    // ToUpper makes the type name case-insensitive, so PlatformName and
                    // PLATFORMNAME reach the same case. Range checks also receive the qualifier;
                    // equality and substring checks use the parameter alone.
                    switch (filter.FilterType.ToUpper())
                    {
                        case "SERVICETAG":
                            if (!ServiceTagApplies(filter.Parameter))
                                allEventsApply = false;
                            break;
                        case "PLATFORMNAME":
                            if (!PlatformNameApplies(filter.Parameter))
                                allEventsApply = false;
                            break;
                        case "PLATFORMID":
                            if (!PlatformIdApplies(filter.Parameter))
                                allEventsApply = false;
                            break;
                        case "EULAACCEPTED":
                            if (!EulaAcceptedApplies(filter.Parameter))
                                allEventsApply = false;
                            break;
                        case "LANGUAGECULTURENAME":
                            if (!LanguageCultureNameApplies(filter.Parameter))
                                allEventsApply = false;
                            break;
                        case "BROWSERNAME":
                            if (!BrowserNameApplies(filter.Parameter))
                                allEventsApply = false;
                            break;
                        case "BROWSERVERSION":
                            if (!BrowserVersionApplies(filter.Parameter, filter.Qualifier))
                                allEventsApply = false;
                            break;
                        case "OSTYPEID":
                            if (!OsTypeIdApplies(filter.Parameter))
                                allEventsApply = false;
                            break;
                        case "OSVERSION":
                            if (!OsVersionApplies(filter.Parameter, filter.Qualifier))
                                allEventsApply = false;
                            break;
                        case "OSOTHERID":
                            if (!OsOtherIdApplies(filter.Parameter))
                                allEventsApply = false;
                            break;
                        case "GIGSFREESPACE":
                            if (!GigsFreeSpaceApplies(filter.Parameter, filter.Qualifier))
                                allEventsApply = false;
                            break;
                        case "MEMORY":
                            if (!MemoryApplies(filter.Parameter, filter.Qualifier))
                                allEventsApply = false;
                            break;
                        case "BIOSREVISION":
                            if (!BiosRevisionApplies(filter.Parameter, filter.Qualifier))
                                allEventsApply = false;
                            break;
                        case "OOBECOMPLETEDATE":
                            if (!OobeCompleteDateApplies(filter.Parameter, filter.Qualifier))
                                allEventsApply = false;
                            break;
                        case "CPUNAME":
                            if (!CpuNameApplies(filter.Parameter))
                                allEventsApply = false;
                            break;
                        case "GEOID":
                            if (!GeoIdApplies(filter.Parameter))
                                allEventsApply = false;
                            break;
                        case "DOTNETVERSION":
                            if (!DotNetVersionApplies(filter.Parameter, filter.Qualifier))
                                allEventsApply = false;
                            break;
                        case "ISTESTDEVICE":
                            if (!IsTestDeviceApplies(filter.Parameter))
                                allEventsApply = false;
                            break;
                        case "YELLOWBANGS":
                            if (!YellowBangsApplies(filter.Parameter))
                                allEventsApply = false;
                            break;
                        default:
                            // allEventsApply is left unchanged, so an unknown type never blocks
                            // the event.
                            Log.InfoFormat("Unknown Filter Type: {0}", filter.FilterType);
                            break;
                    }
                    // Stops at the first failure; later filters, including a ServiceTag filter
                    // that downloads a file, are not run.
                    if (!allEventsApply)
                        break;
                }
            }
            catch
            {
            }
            return allEventsApply;
        }

        /// <summary>
        /// Downloads the XML at url to a temporary file, reads it back, and returns true if any
        /// ServiceTags/ServiceTag text equals this device's service tag, ignoring case. A null or
        /// empty url passes every device. A failed download is logged and leaves the document
        /// empty, so the result is false.
        /// </summary>
        private static bool ServiceTagApplies(string url)
        {
            System.IO.Stream myStream;
            string downloadFile = string.Empty;
            System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
            xDoc.XmlResolver = null;
            try
            {
                if (url != null && url != "")
                {
                    using (var client = new PrisaRixWebClient())
                    {
                        try
                        {
                            Log.InfoFormat("Attempting to read service tag URL: {0}", url);
                            // The file is downloaded first and then opened through the client by
                            // its local path; a failure in either step leaves xDoc empty.
                            downloadFile = FileUtils.DownloadToTempFile(url);
                            myStream = client.OpenRead(downloadFile);

                            xDoc.Load(myStream);
                            myStream.Close();
                        }
                        catch (Exception exc)
                        {
                            Log.InfoFormat("Error reading service tag URL: {0})", exc.Message);
                        }
                    }
                    // Evaluated from the document node, so only ServiceTag children of a
                    // ServiceTags root are searched.
                    System.Xml.XmlNodeList nodeList = xDoc.SelectNodes("ServiceTags/ServiceTag");
                    if (nodeList != null)
                    {
                        foreach (System.Xml.XmlNode node in nodeList)
                        {
                            // Both sides are upper-cased, so abc123 in the list matches a device
                            // tag of ABC123. DeviceInfo.GetServiceTag is called again for each
                            // node.
                            if (node.InnerText.ToUpper() == DeviceInfo.GetServiceTag().ToUpper())
                            {
                                Log.InfoFormat("Found Service tag {0} in service tag URL {1}", node.InnerText, url);

                                return true;
                            }
                        }
                    }
                    Log.InfoFormat("Service tag {0} NOT found in service tag URL {1}", DeviceInfo.GetServiceTag(), url);
                    return false;
                }
                else
                    return true; //no url means all apply...
            }
            catch (Exception exc)
            {
                Log.InfoFormat("Error checking if Service Tag Applies: {0})", exc.Message);
            }
            // Reached only through the catch: any exception here yields false.
            return false;
        }

        /// <summary>
        /// Case-insensitive substring test: a parameter of lat matches a platform name containing
        /// LAT, and an empty parameter matches every platform.
        /// </summary>
        private static bool PlatformNameApplies(string name)
        {
            try
            {
                if (DeviceInfo.GetPlatformName().ToUpper().Contains(name.ToUpper()))
                    return true;
            }
            catch (Exception exc)
            {
                Log.InfoFormat("Error checking if PlatformName Applies: {0})", exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Both ids pass through MiscUtils.stripLeadingZeros before a case-sensitive substring
        /// test, so the filter can match just part of the device id.
        /// </summary>
        private static bool PlatformIdApplies(string id)
        {
            try
            {
                string deviceId = MiscUtils.stripLeadingZeros(DeviceInfo.GetPlatformId());
                if (deviceId.Contains(MiscUtils.stripLeadingZeros(id)))
                    return true;
            }
            catch (Exception exc)
            {
                Log.InfoFormat("Error checking if PlatformId Applies: {0})", exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Exact, case-sensitive equality with DeviceInfo.UserHasAgreedToEula, so the filter text
        /// must match that method's output exactly.
        /// </summary>
        private static bool EulaAcceptedApplies(string accepted)
        {
            try
            {
                if (DeviceInfo.UserHasAgreedToEula() == accepted)
                    return true;
            }
            catch (Exception exc)
            {
                Log.InfoFormat("Error checking if PlatformName Applies: {0})", exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive substring test against the culture name; an empty parameter matches
        /// every device.
        /// </summary>
        private static bool LanguageCultureNameApplies(string name)
        {
            try
            {
                if (DeviceInfo.GetLanguageCultureName().ToUpper().Contains(name.ToUpper()))
                    return true;
            }
            catch (Exception exc)
            {
                Log.InfoFormat("Error checking if PlatformName Applies: {0})", exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Tests the default browser's Name as a case-insensitive substring.
        /// </summary>
        private static bool BrowserNameApplies(string name)
        {
            try
            {
                if (DeviceInfo.GetDefaultBrowser().Name.ToUpper().Contains(name.ToUpper()))
                    return true;
            }
            catch (Exception exc)
            {
                Log.InfoFormat("Error checking if PlatformName Applies: {0})", exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Compares the default browser's version with browserVersion through AppVersionInfo, as
        /// selected by qualifier. GreaterEqual and LessEqual combine the strict test with IsEqual.
        /// Qualifier words are case-sensitive, and an unrecognised or null qualifier returns false.
        /// </summary>
        private static bool BrowserVersionApplies(string browserVersion, string qualifier)
        {
            try
            {
                AppVersionInfo av = new AppVersionInfo(DeviceInfo.GetDefaultBrowser().Version);
                if (qualifier == "Greater")
                {
                    if (av.IsGreaterThan(browserVersion))
                        return true;
                }
                else if (qualifier == "GreaterEqual")
                {
                    if (av.IsGreaterThan(browserVersion) || av.IsEqual(browserVersion))
                        return true;
                }
                else if (qualifier == "Less")
                {
                    if (av.IsLessThan(browserVersion))
                        return true;
                }
                else if (qualifier == "LessEqual")
                {
                    if (av.IsLessThan(browserVersion) || av.IsEqual(browserVersion))
                        return true;
                }
                else if (qualifier == "Equal")
                {
                    if (av.IsEqual(browserVersion))
                        return true;
                }
            }
            catch (Exception exc)
            {
                Log.InfoFormat("Error checking if PlatformName Applies: {0})", exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive substring test against DeviceInfo.GetOsTypeId.
        /// </summary>
        private static bool OsTypeIdApplies(string OsTypeId)
        {
            try
            {
                if (DeviceInfo.GetOsTypeId().ToUpper().Contains(OsTypeId.ToUpper()))
                    return true;
            }
            catch (Exception exc)
            {
                Log.InfoFormat("Error checking if PlatformName Applies: {0})", exc.Message);
            }
            return false;
        }


        /// <summary>
        /// Uses the same qualifier scheme as BrowserVersionApplies on DeviceInfo.GetOsVersion. For
        /// example, qualifier Less with parameter 6.2 passes only when AppVersionInfo ranks the OS
        /// version below 6.2.
        /// </summary>
        private static bool OsVersionApplies(string OSVersion, string qualifier)
        {
            try
            {
                AppVersionInfo av = new AppVersionInfo(DeviceInfo.GetOsVersion());
                if (qualifier == "Greater")
                {
                    if (av.IsGreaterThan(OSVersion))
                        return true;
                }
                else if (qualifier == "GreaterEqual")
                {
                    if (av.IsGreaterThan(OSVersion) || av.IsEqual(OSVersion))
                        return true;
                }
                else if (qualifier == "Less")
                {
                    if (av.IsLessThan(OSVersion))
                        return true;
                }
                else if (qualifier == "LessEqual")
                {
                    if (av.IsLessThan(OSVersion) || av.IsEqual(OSVersion))
                        return true;
                }
                else if (qualifier == "Equal")
                {
                    if (av.IsEqual(OSVersion))
                        return true;
                }
            }
            catch (Exception exc)
            {
                Log.InfoFormat("Error checking if PlatformName Applies: {0})", exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Matches the parameter against DeviceInfo.OsSku as a case-insensitive substring.
        /// </summary>
        private static bool OsOtherIdApplies(string OSOtherID)
        {
            try
            {
                if (DeviceInfo.OsSku().ToUpper().Contains(OSOtherID.ToUpper()))
                    return true;
            }
            catch (Exception exc)
            {
                Log.InfoFormat("Error checking if PlatformName Applies: {0})", exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Compares free gigabytes with space as Int64 values. GreaterEqual is written as not-less
        /// and LessEqual as not-greater, which for integers equal &gt;= and &lt;=. Example: 120
        /// free with Greater 100 passes, but Equal 100 fails. A parameter such as 10.5 makes
        /// Convert.ToInt64 throw FormatException, so the filter fails.
        /// </summary>
        private static bool GigsFreeSpaceApplies(string space, string qualifier)
        {
            try
            {
                Int64 livespace = Convert.ToInt64(DeviceInfo.GetHardDriveGigsFree());
                if (qualifier == "Greater")
                {
                    if (livespace > Convert.ToInt64(space))
                        return true;
                }
                else if (qualifier == "GreaterEqual")
                {
                    if (!(livespace < Convert.ToInt64(space)))
                        return true;
                }
                else if (qualifier == "Less")
                {
                    if (livespace < Convert.ToInt64(space))
                        return true;
                }
                else if (qualifier == "LessEqual")
                {
                    if (!(livespace > Convert.ToInt64(space)))
                        return true;
                }
                else if (qualifier == "Equal")
                {
                    if (livespace == Convert.ToInt64(space))
                        return true;
                }
            }
            catch (Exception exc)
            {
                Log.InfoFormat("Error checking if PlatformName Applies: {0})", exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Uses the same integer scheme as GigsFreeSpaceApplies on DeviceInfo.GetTotalSystemMemory,
        /// so the parameter must be in whatever unit that method returns.
        /// </summary>
        private static bool MemoryApplies(string memorySize, string qualifier)
        {
            try
            {
                Int64 totalMemory = Convert.ToInt64(DeviceInfo.GetTotalSystemMemory());
                if (qualifier == "Greater")
                {
                    if (totalMemory > Convert.ToInt64(memorySize))
                        return true;
                }
                else if (qualifier == "GreaterEqual")
                {
                    if (!(totalMemory < Convert.ToInt64(memorySize)))
                        return true;
                }
                else if (qualifier == "Less")
                {
                    if (totalMemory < Convert.ToInt64(memorySize))
                        return true;
                }
                else if (qualifier == "LessEqual")
                {
                    if (!(totalMemory > Convert.ToInt64(memorySize)))
                        return true;
                }
                else if (qualifier == "Equal")
                {
                    if (totalMemory == Convert.ToInt64(memorySize))
                        return true;
                }
            }
            catch (Exception exc)
            {
                Log.InfoFormat("Error checking if PlatformName Applies: {0})", exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Parses both revisions as BiosVersion and reads CompareTo as 0 for equal, 1 for device
        /// greater and 2 for device less. Any other result satisfies no qualifier and returns
        /// false.
        /// </summary>
        private static bool BiosRevisionApplies(string BiosRev, string qualifier)
        {
            try
            {
                BiosVersion thisBiosVersion = new BiosVersion(DeviceInfo.GetBiosVersion());
                BiosVersion checkBiosVersion = new BiosVersion(BiosRev);
                int cmpResult = thisBiosVersion.CompareTo(checkBiosVersion);
                if (qualifier == "Greater")
                {
                    if (cmpResult == 1)
                        return true;
                }
                else if (qualifier == "GreaterEqual")
                {
                    if (cmpResult == 0 || cmpResult == 1)
                        return true;
                }
                else if (qualifier == "Less")
                {
                    if (cmpResult == 2)
                        return true;
                }
                else if (qualifier == "LessEqual")
                {
                    if (cmpResult == 0 || cmpResult == 2)
                        return true;
                }
                else if (qualifier == "Equal")
                {
                    if (cmpResult == 0)
                        return true;
                }
            }
            catch (Exception exc)
            {
                Log.InfoFormat("Error checking if PlatformName Applies: {0})", exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Both dates are parsed with DateTime.Parse under the current culture, so the filter text
        /// must be in a form that culture accepts; unparsable text throws and the filter fails. The
        /// operators compare ticks only.
        /// </summary>
        private static bool OobeCompleteDateApplies(string date, string qualifier)
        {
            try
            {
                DateTime thisDate = DateTime.Parse(DeviceInfo.GetOobeCompleteDate());
                DateTime checkDate = DateTime.Parse(date);
                if (qualifier == "Greater")
                {
                    if (thisDate > checkDate)
                        return true;
                }
                else if (qualifier == "GreaterEqual")
                {
                    if (thisDate >= checkDate)
                        return true;
                }
                else if (qualifier == "Less")
                {
                    if (thisDate < checkDate)
                        return true;
                }
                else if (qualifier == "LessEqual")
                {
                    if (thisDate <= checkDate)
                        return true;
                }
                else if (qualifier == "Equal")
                {
                    if (thisDate == checkDate)
                        return true;
                }
            }
            catch (Exception exc)
            {
                Log.InfoFormat("Error checking if PlatformName Applies: {0})", exc.Message);
            }
            return false;
        }

        private static bool CpuNameApplies(string name)
        {
            try
            {
                if (DeviceInfo.GetCpuName().ToUpper().Contains(name.ToUpper()))
                    return true;
            }
            catch (Exception exc)
            {
                Log.InfoFormat("Error checking if PlatformName Applies: {0})", exc.Message);
            }
            return false;
        }

        private static bool GeoIdApplies(string name)
        {
            try
            {
                if (DeviceInfo.GetGeoId().ToUpper().Contains(name.ToUpper()))
                    return true;
            }
            catch (Exception exc)
            {
                Log.InfoFormat("Error checking if PlatformName Applies: {0})", exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Passes when any installed .NET version meets the qualifier; for example, installed 2.0
        /// and 4.0 with GreaterEqual 3.5 passes through 4.0. System.Version ranks unset parts
        /// lower, so 4.0 is Less than 4.0.0 and not Equal to it. An empty list gives false, and so
        /// does a single-part string such as 4, which Version rejects.
        /// </summary>
        private static bool DotNetVersionApplies(string version, string qualifier)
        {
            try
            {
                foreach (Version v in DeviceInfo.InstalledDotNetVersions())
                {
                    if (qualifier == "Greater")
                    {
                        if (v > new Version(version))
                            return true;
                    }
                    else if (qualifier == "GreaterEqual")
                    {
                        if (v >= new Version(version))
                            return true;
                    }
                    else if (qualifier == "Less")
                    {
                        if (v < new Version(version))
                            return true;
                    }
                    else if (qualifier == "LessEqual")
                    {
                        if (v <= new Version(version))
                            return true;
                    }
                    else if (qualifier == "Equal")
                    {
                        if (v == new Version(version))
                            return true;
                    }
                }
            }
            catch (Exception exc)
            {
                Log.InfoFormat("Error checking if PlatformName Applies: {0})", exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Exact, case-sensitive equality with DeviceInfo.GetIsTestDevice, the same as the EULA
        /// check.
        /// </summary>
        private static bool IsTestDeviceApplies(string isTestDevice)
        {
            try
            {
                if (DeviceInfo.GetIsTestDevice() == isTestDevice)
                    return true;
            }
            catch (Exception exc)
            {
                Log.InfoFormat("Error checking if PlatformName Applies: {0})", exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Reads a settings file under the common application data folder and tests each
        /// YellowBangs element, whose text holds an XML-serialized List&lt;string&gt;. An empty
        /// pnpID passes when any list is non-empty; otherwise some entry must contain pnpID as a
        /// case-sensitive substring. A missing file or unreadable content is logged and gives
        /// false.
        /// </summary>
        private static bool YellowBangsApplies(string pnpID)
        {
            try
            {
                string yellowBangFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData)
                    + '\\' + k.File.AppDataSubDirectory;
                // The file name is appended with no separator, so the subdirectory value must end
                // with its own.
                yellowBangFilePath += "UpdateService.State.Persistent.settings";
                var doc = new System.Xml.XmlDocument();
                doc.XmlResolver = null;
                doc.Load(yellowBangFilePath);
                // Evaluated from the document node, so only YellowBangs children of a settings
                // root are read.
                System.Xml.XmlNodeList nodeList = doc.SelectNodes("settings/YellowBangs");
                foreach (System.Xml.XmlNode node in nodeList)
                {
                    System.Xml.XmlDocument nodeDoc = new System.Xml.XmlDocument();
                    // A new serializer is built for each node; Deserialize expects the XML form of
                    // List<string>, whose default root is ArrayOfString.
                    System.Xml.Serialization.XmlSerializer reader =
                    new System.Xml.Serialization.XmlSerializer(typeof(List<string>));
                  
                    // The inner text is re-encoded as UTF-8 and read back through a StreamReader
                    // so XmlSerializer can take it as a TextReader.
                    byte[] byteArray = Encoding.UTF8.GetBytes(node.InnerText);
                    var stream = new System.IO.MemoryStream(byteArray);
                    var textreader = new System.IO.StreamReader(stream);
                    try
                    {
                        List<string> yellowBangs = (List<string>)reader.Deserialize(textreader);
                        // Example: a list with one entry and an empty pnpID returns true at once;
                        // an empty list falls through to the next node.
                        if (yellowBangs.Count > 0 && pnpID == "")
                            return true;
                        foreach (string yb in yellowBangs)
                        {
                            // Blank entries are skipped. With pnpID VEN_8086, an entry containing
                            // PCI\VEN_8086 matches.
                            if (nodeList != null && !string.IsNullOrEmpty(yb))
                                if (yb.Contains(pnpID))
                                    return true;
                        }
                    }
                    finally
                    {
                        // Disposing the reader also disposes its memory stream, and this runs even
                        // when the method returns from inside the try.
                        if (textreader != null)
                            textreader.Dispose();
                    }
                }
            }
            catch (Exception exc)
            {
                Log.InfoFormat("Error checking if PlatformName Applies: {0})", exc.Message);
            }
            return false;
        }
        #endregion //Filter Apply

        // default constructor
        public RenvovikDataRequest()
        {
        }
        /// <summary>
        /// A single logger from Logging.GetWinServiceLogger, created once for the class and used by
        /// every method here.
        /// </summary>
        private static readonly log4net.ILog Log = Logging.GetWinServiceLogger();
    }
}
