/*
 * Finds plugin DLLs listed in the registry and downloads the manifest files a plugin asks for.
 * checkRegForPlugIn reads a name and file location from each registry subkey. It requires the file
 * to exist and pass a signature check, loads the assembly, and confirms that at least one exported
 * type can be instantiated before wrapping the path in a PluginAdaptor. GetManifestFiles takes a
 * plugin's DownloadInfo, rejects any target path outside the downloads folder, downloads the rest
 * one at a time and sorts every resource into a success or failure bucket. Both methods are static
 * and keep no state between calls.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using PrisaRix.Core;
using System.Reflection;
using log4net;
using PrisaRix;
using System.IO;
using System.Runtime.CompilerServices;

namespace PrisaRix.WindowsService.Plugin
{
    /// <summary>
    /// PlugIn class handling checking for and loading of DUPlugin plugin instances
    /// </summary>
    class PlugIn
    {
        /// <summary>
        /// Gets logger for windows services from root.
        /// </summary>
        private static readonly ILog Log = Logging.GetWinServiceLogger();  

        /// <summary>
        /// Check registry for a list of plugins to load
        /// </summary>
        /// <returns>a list of PluginAdaptor instances from the registry contained settings</returns>
        public static List<PluginAdaptor> checkRegForPlugIn()
        {
            // Starts empty, so a missing registry key or a run in which no entry qualifies returns
            // an empty list rather than null.
            List<PluginAdaptor> ret = new List<PluginAdaptor>();
            List<RegistryKey> keys = RegistryHelper.GetSubKeyNames(PrisaRix.Core.k.ConfigKey.PlugInRegKey);

            // A null list means no subkeys came back, and the method goes straight to returning
            // the empty list.
            if (keys != null)
            {
                string name, path;
                Assembly assembly;
                bool found;
                Type t;
                object o;

                // Each key in the list is closed in the finally block, which also runs when the
                // loop body continues or throws.
                foreach (RegistryKey key in keys)
                {
                    try
                    {
                        // If a value is absent, name or path is null. A value stored as a
                        // non-string type makes the cast throw, and the outer catch logs it before
                        // moving to the next key.
                        name = (string)key.GetValue(PrisaRix.Core.k.ConfigKey.PlugInName);
                        path = (string)key.GetValue(PrisaRix.Core.k.ConfigKey.PlugInLocation);
                        Log.InfoFormat("  PlugIn: Found plugIn {0} with DLL location {1} in registry", name, path);

                        // File.Exists returns false for a null or empty path, so an entry with no
                        // location ends in the not-found warning rather than an exception.
                        if (File.Exists(path))
                        {
                            // A failed signature check skips this key; the keys after it are still
                            // looked at.
                            if (FileUtils.IsSignedByTorritix(path) == false)
                            {
                                continue;
                            }

                            // A load that throws is caught by the outer handler and logged with
                            // its message, and the loop goes on to the next key.
                            assembly = Assembly.LoadFrom(path);
                            if (assembly == null)
                            {
                                Log.WarnFormat("  PlugIn: Unable to load DLL {0}", path);
                                continue;
                            }

                            found = false;
                            // Exported types are tried in order until one can be fetched and
                            // instantiated. A type that throws, such as an abstract type or one
                            // with no public parameterless constructor, is skipped by the empty
                            // catch.
                            foreach (Type item in assembly.GetExportedTypes())
                            {
                                try
                                {
                                    t = assembly.GetType(item.FullName);
                                    if (t == null)
                                    {
                                        Log.WarnFormat("  PlugIn: Unable to get type {0} from DLL {1}", item.FullName, path);
                                        continue;
                                    }

                                    // The object made here only proves the DLL has a type that can
                                    // be created. It is dropped; PluginAdaptor loads the same path
                                    // again and makes its own instance.
                                    o = Activator.CreateInstance(t);
                                    if (o == null)
                                    {
                                        Log.WarnFormat("  PlugIn: Unable to create instance of type PrisaRix.DUPlugin from DLL {0}", path);
                                        continue;
                                    }

                                    // The first type that can be created is enough here. Plugin
                                    // methods such as PreUpdateCheck are not checked at this
                                    // point; PluginAdaptor looks for them itself.
                                    found = true;
                                    break;
                                }
                                catch
                                {
                                }
                            }
                            // One adaptor is built per qualifying key, from the path alone, so two
                            // keys naming the same DLL give two adaptors.
                            if (found)
                                ret.Add(new PluginAdaptor(path));
                        }
                        else
                            Log.WarnFormat("  PlugIn {0} DLL {1} not found.", name, path);
                    }
                    catch (Exception e)
                    {
                        // Catches any failure for this key, so one bad entry never stops the
                        // remaining keys from being examined.
                        Log.WarnFormat("  PlugIn: Unable to load plugIn from registry: {0}", e.Message);
                    }
                    finally
                    {
                        // The null-conditional call skips a null entry; for every other key this
                        // runs once per iteration, on every exit from the try.
                        key?.Close();
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Attempt to download the manifest files from a list of files defined by their remote and local path
        /// </summary>
        /// <param name="downLoadInfo">list of manifest files</param>
        public static List<DownloadInfo> GetManifestFiles(DownloadInfo downLoadInfo)
        {
            // Always holds exactly two entries: index 0 has the downloaded resources and index 1
            // the rejected or failed ones. Position is the only way to tell them apart, since both
            // carry the same application name.
            List<DownloadInfo> returnedDownloadInfo = new List<DownloadInfo>();

            // Files that were successfully downloaded
            DownloadInfo successfulDownloadInfo = new DownloadInfo();
            // Only the application name is copied; credentials and options stay null on both
            // result objects.
            successfulDownloadInfo.applicationName = downLoadInfo.applicationName;
            successfulDownloadInfo.listResources = new List<ResourceInfo>();

            // Files that were NOT successfully downloaded
            DownloadInfo unsuccessfulDownloadInfo = new DownloadInfo();
            unsuccessfulDownloadInfo.applicationName = downLoadInfo.applicationName;
            unsuccessfulDownloadInfo.listResources = new List<ResourceInfo>();

            // Each resource goes into exactly one of the two lists, in input order. Creating the
            // target folder sits outside the try below, so an exception there leaves the whole
            // method instead of marking one resource as failed.
            foreach (ResourceInfo resourceInfo in downLoadInfo.listResources)
            {
                // If resource location path is not in the correct place, add to unsuccessful list
                if (!IsUnderDownloadsPath(resourceInfo.absolutePath))
                {
                    Log.WarnFormat("  PlugIn: Invalid download path {0} for manifest file {1} ", resourceInfo.absolutePath, resourceInfo.resourceLocation);
                    unsuccessfulDownloadInfo.listResources.Add(resourceInfo);
                }
                else
                {
                    //Make sure the directories where the file is to be downloaded exists
                    //To counter the FileNotFoundEception
                    Directory.CreateDirectory(Path.GetDirectoryName(resourceInfo.absolutePath));

                    // Attempt to download the file
                    using (PrisaRixWebClient client = new PrisaRixWebClient(downLoadInfo.credentials))
                    {
                        // The client is built per resource with the caller's credentials and
                        // disposed after that single download.
                        try
                        {
                            Log.InfoFormat("  PlugIn: Attempting to download manifest file {0} to local folder {1}", resourceInfo.resourceLocation, resourceInfo.absolutePath);
                            // The source is resourceLocation and the destination is absolutePath,
                            // which IsUnderDownloadsPath has already accepted.
                            client.DownloadFile(resourceInfo.resourceLocation, resourceInfo.absolutePath);
                            Log.InfoFormat("  PlugIn: Successfully downloaded manifest file {0} to local folder {1}", resourceInfo.resourceLocation, resourceInfo.absolutePath);

                            successfulDownloadInfo.listResources.Add(resourceInfo);
                        }
                        catch (Exception e)
                        {
                            // A failed download is recorded and the loop continues, so one bad URL
                            // does not stop later manifests.
                            unsuccessfulDownloadInfo.listResources.Add(resourceInfo);
                            Log.WarnFormat("  PlugIn: Unable to download manifest file {0} to local folder {1}", resourceInfo.resourceLocation, resourceInfo.absolutePath);
                            Log.WarnFormat("  PlugIn: Failed to download manifest file with exception: {0}", e.Message);
                        }
                    }
                }
            }

            returnedDownloadInfo.Add(successfulDownloadInfo);
            returnedDownloadInfo.Add(unsuccessfulDownloadInfo);

            return returnedDownloadInfo;
        }

        /// <summary>
        /// Checks that the given path resolves to a location inside the downloads folder
        /// </summary>
        private static bool IsUnderDownloadsPath(string path)
        {
            string baseDir = PrisaRix.Core.k.File.DownloadsPath;
            // A null or empty DownloadsPath falls back to ".", which GetFullPath resolves against
            // the process's current directory.
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator stops sibling folders from matching. With the base
            // C:\Data\Downloads\, the path C:\Data\DownloadsOld\m.xml fails while
            // C:\Data\Downloads\app\m.xml passes.
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()) && !fullBase.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                fullBase += Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." before the comparison, so C:\Data\Downloads\..\x.xml
            // becomes C:\Data\x.xml and is rejected. The match ignores case, and a null or empty
            // path makes GetFullPath throw, which is not caught here.
            return Path.GetFullPath(path).StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
    }
}
