/*
 * Wraps one plugin DLL and carries out the IDUPlugin calls by finding public methods of the same
 * name on the plugin's type through reflection and invoking them. The constructor loads the
 * assembly, picks the first exported type that can be instantiated and has a PreUpdateCheck
 * method, and hands the assembly, type and instance to a PluginExchanger. If any step fails,
 * _exchanger stays null and every later call returns false, null or nothing. The exchanger
 * converts DownloadInfo objects for the plugin on the way in and parses its results on the way
 * out. Initialize, PreUpdateCheck, DoUpdateCheck, RefreshDownloadList and OnError run on a new
 * thread bounded by _plugInApiTimeout, Cleanup by one second, and InitiateUpdate runs on the
 * caller's thread.
 */
using System;
using PrisaRix;
using log4net;
using PrisaRix.Core;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace PrisaRix.WindowsService.Plugin
{
    public class PluginAdaptor : IDUPlugin
    {
        /// <summary>
        /// Gets logger for windows services from root.
        /// </summary>
        private static readonly ILog Log = Logging.GetWinServiceLogger();  

        /// <summary>
        /// Set by DoUpdateCheckThread to the last parsed DoUpdateCheck result. A failed or
        /// timed-out call leaves the earlier value in place.
        /// </summary>
        public DownloadInfo installInfo;

        /// <summary>
        /// Set by RefreshDownloadListThread; like installInfo, it keeps its previous value when a
        /// later refresh fails.
        /// </summary>
        public DownloadInfo refreshedInstallInfo;

        // plugin store the assembly and instance to make API calls into
        private string _plugInLocation;
        /// <summary>
        /// Null until the constructor completes a load, and every API method checks it first,
        /// treating null as a plugin that never loaded.
        /// </summary>
        private PluginExchanger _exchanger = null;
        private Assembly _assembly = null;
        /// <summary>
        /// _pluginT and _pluginObj are the type and single instance chosen in the constructor.
        /// Every plugin method is looked up on that type and invoked on that same instance, so
        /// plugin state carries over between calls.
        /// </summary>
        private Type _pluginT = null;
        private object _pluginObj = null;
        /// <summary>
        /// Seconds each threaded call waits for the plugin: 60 by default, raised in the
        /// constructor by a debug registry setting. Cleanup ignores it and uses one second.
        /// </summary>
        private int _plugInApiTimeout = 60;

        public bool downLoadFailed = false;

        /// <summary>
        /// Initialize the adaptor class.  
        /// - Will attempt to load the assembly specified by the path
        /// - Once the assembly is loaded it scans for any types that contain the PreUpdateCheck C# reflection method
        /// - After a type is found with that method, initialize the exchanger
        /// </summary>
        public PluginAdaptor(string pluginLocation)
        {
            Log.DebugFormat("  PlugIn: Attempting to load DLL {0}", pluginLocation);
            _plugInLocation = pluginLocation;

            // When the signature check fails, the constructor returns early with _exchanger null,
            // so the adaptor exists but every call on it does nothing.
            if (FileUtils.IsSignedByTorritix(pluginLocation) == false)
            {
                return;
            }

            Assembly assembly = Assembly.LoadFrom(pluginLocation);
            if (assembly == null)
            {
                Log.WarnFormat("  PlugIn: Unable to load DLL {0}", pluginLocation);
                return;
            }

            Type type = null;
            bool found = false;
            object obj = null;
            // Unlike the probe in checkRegForPlugIn, a type qualifies here only if it also has a
            // public PreUpdateCheck method; a type without one is skipped and the next is tried.
            foreach (Type item in assembly.GetExportedTypes())
            {
                try
                {
                    type = assembly.GetType(item.FullName);
                    if (type == null)
                    {
                        Log.WarnFormat("  PlugIn: Unable to get type {0} from DLL {1}", item.FullName, pluginLocation);
                        continue;
                    }

                    // The instance is created before the method check, so every type examined
                    // before the match is constructed and then discarded.
                    obj = Activator.CreateInstance(type);
                    if (obj == null)
                    {
                        Log.WarnFormat("  PlugIn: Unable to create instance of type PrisaRix.DUPlugin from DLL {0}", pluginLocation);
                        // A null instance ends the constructor outright instead of trying the next
                        // type, which leaves the adaptor unloaded.
                        return;
                    }

                    MethodInfo methodIP = type.GetMethod("PreUpdateCheck");
                    if (methodIP == null)
                    {
                        Log.WarnFormat("  PlugIn: Unable to get PreUpdateCheck method from DLL {0}", pluginLocation);
                        continue;
                    }

                    found = true;
                    break;
                }
                catch
                {
                    // A type that throws while being fetched or constructed, for example one with
                    // no public parameterless constructor, is skipped.
                    continue;
                }
            }

            if (!found)
            {
                Log.WarnFormat("  PlugIn: Unable to find type from DLL {0}", pluginLocation);
                return;
            }

            // These fields are set only after a match is found, so a DLL with no suitable type
            // leaves them all null.
            _assembly = assembly;
            _pluginT = type;
            _pluginObj = obj;

            // The exchanger is created last, which makes it the marker of a complete load that the
            // API methods test for.
            _exchanger = new PluginExchanger();
            _exchanger.Initialize(assembly, type, obj);

            // Only a stored value of exactly 1 changes the limit, and 86400 seconds is 24 × 60 ×
            // 60. Any other value, including the default 0, keeps 60.
            if (RegistryHelper.GetSetting(PrisaRix.Core.k.ConfigKey.Debug_TurnOffPlugInTimeouts, 0) == 1)
                _plugInApiTimeout = 86400;  // wait one day for debugging

            Log.DebugFormat("  PlugIn: Successfully loaded DLL {0}", pluginLocation);
        }

        #region API Call Implementation

        /// <summary>
        /// Implement Initialize plugin API interface.
        /// </summary>
        public bool Initialize(string downloadDir)
        {
            int timeout = _plugInApiTimeout;

            bool ret = false;
            // The lambda writes the captured local ret from the worker thread. Join returning true
            // means that write has finished before ret is read.
            Thread t = new Thread(() => ret = InitializeThread(downloadDir));
            t.Start();
            // On timeout the wrapper asks the worker to abort and returns false, whatever the
            // plugin would have returned.
            if (t.Join(TimeSpan.FromSeconds(timeout)) == false)
            {
                t.Abort();
                Log.WarnFormat("  PlugIn: Initialize call timed out after 30 seconds from DLL {0}", _plugInLocation);
                return false;
            }
            return ret;
        }

        /// <summary>
        /// CallerMemberName takes the name of the method enclosing the calling lambda, so
        /// functionName is "Initialize" and the plugin method with that name is looked up. Renaming
        /// a public wrapper therefore changes which plugin method is called; the same holds for
        /// each helper ending in Thread.
        /// </summary>
        private bool InitializeThread(string downloadDir, [CallerMemberName]string functionName = "")
        {
            try
            {
                if (_exchanger == null)
                    return false;

                Log.DebugFormat("  PlugIn: Getting {0} method in DLL {1}", functionName, _plugInLocation);

                // Type.GetMethod by name alone throws AmbiguousMatchException if the plugin
                // overloads the method, and the catch below turns that into false.
                MethodInfo method = _pluginT.GetMethod(functionName);
                if (method == null)
                {
                    Log.WarnFormat("  PlugIn: Unable to get {0} method from DLL {1}", functionName, _plugInLocation);
                    return false;
                }

                Log.DebugFormat("  PlugIn: Invoking {0} method in DLL {1}", functionName, _plugInLocation);

                object ret = method.Invoke(_pluginObj,  // this
                        // parameters
                        new object[] { downloadDir });

                // Unboxing fails if the plugin returns anything but a bool, including null from a
                // void method. The catch then logs it and false is returned.
                return (bool)ret;
            }
            catch (Exception e)
            {
                Log.WarnFormat("  PlugIn: Exception in {0} from DLL {1}: {2}", functionName, _plugInLocation, e.Message);
            }

            return false;
        }


        /// <summary>
        /// Implement Preupdate check plugin API interface.
        /// </summary>
        public DownloadInfo PreUpdateCheck()
        {
            int timeout = _plugInApiTimeout;

            DownloadInfo ret = null;

            Thread t = new Thread(() => ret = PreUpdateCheckThread());
            t.Start();

            // After a timeout ret is returned as it stands, which is null unless the worker has
            // already stored a result.
            if (t.Join(TimeSpan.FromSeconds(timeout)) == false)
            {
                t.Abort();
                Log.WarnFormat("  PlugIn: PreUpdateCheck call timed out after 30 seconds from DLL {0}", _plugInLocation);
            }

            return ret;
        }

        /// <summary>
        /// This method provides a way for the plugin code to handle the pre update check and communicate a list of downloads
        /// that the plugin will need to complete its check for updates and prepare for update and/or reboot
        /// </summary>
        private DownloadInfo PreUpdateCheckThread([CallerMemberName] string functionName = "")
        {
            // This local hides the installInfo field, so PreUpdateCheck results are returned but
            // not kept on the adaptor.
            DownloadInfo installInfo;
            try
            {
                if (_exchanger == null)
                    return null;

                Log.DebugFormat("  PlugIn: Getting PreUpdateCheck method in DLL {0}", _plugInLocation);

                MethodInfo method = _pluginT.GetMethod(functionName);
                if (method == null)
                {
                    Log.WarnFormat("  PlugIn: Unable to get PreUpdateCheck method from DLL {0}", _plugInLocation);
                    return null;
                }

                Log.DebugFormat("  PlugIn: Invoking PreUpdateCheck method in DLL {0}", _plugInLocation);

                object ret = method.Invoke(_pluginObj,  // this
                        // parameters
                        new object[] {});

                // A null return from the plugin means no download list; it is not passed to the
                // exchanger.
                if (ret == null)
                {
                    Log.WarnFormat("  PlugIn: Null return from invoke PreUpdateCheck method from DLL {0}", _plugInLocation);
                    return null;
                }

                // The exchanger turns the plugin's own object into a DownloadInfo, and any
                // exception it throws is caught below and gives null.
                installInfo = _exchanger.ParseDownloadInfo(ret);
            }
            catch (Exception e)
            {
                Log.WarnFormat("  PlugIn: Exception in PreUpdateCheck from DLL {0}: {1}", _plugInLocation, e.Message);
                return null;
            }

            return installInfo;
        }

        public DownloadInfo DoUpdateCheck(DownloadInfo manifestsSuccessful, DownloadInfo manifestsUnSuccessful)
        {
            int timeout = _plugInApiTimeout;

            DownloadInfo ret = null;

            Thread t = new Thread(() => ret = DoUpdateCheckThread(manifestsSuccessful, manifestsUnSuccessful));
            t.Start();

            if (t.Join(TimeSpan.FromSeconds(timeout)) == false)
            {
                t.Abort();
                Log.WarnFormat("  PlugIn: DoUpdateCheck call timed out after 30 seconds from DLL {0}", _plugInLocation);
            }

            return ret;
        }

        /// <summary>
        /// This method provides a way for the plugin code to handle the pre update check and communicate a list of downloads
        /// that the plugin will need to complete its check for updates and prepare for update and/or reboot
        /// </summary>
        private DownloadInfo DoUpdateCheckThread(DownloadInfo manifestsSuccessful, DownloadInfo manifestsFailed, [CallerMemberName] string functionName = "")
        {
            try
            {
                // Only the successful list must be non-null; manifestsFailed is handed to the
                // exchanger as given.
                if (_exchanger == null || manifestsSuccessful == null)
                    return null;

                Log.DebugFormat("  PlugIn: Getting DoUpdateCheck method in DLL {0}", _plugInLocation);

                MethodInfo method = _pluginT.GetMethod(functionName);
                if (method == null)
                {
                    Log.WarnFormat("  PlugIn: Unable to get DoUpdateCheck method from DLL {0}", _plugInLocation);
                    return null;
                }

                Log.DebugFormat("  PlugIn: Invoking DoUpdateCheck method in DLL {0}", _plugInLocation);

                // Both lists go through ConvertDownloadInfo first because the plugin method takes
                // its own types. The order is successful list, then failed list.
                object ret = method.Invoke(_pluginObj,  // this
                        // parameters
                        new object[] { _exchanger.ConvertDownloadInfo(manifestsSuccessful), _exchanger.ConvertDownloadInfo(manifestsFailed) });

                if (ret == null)
                {
                    Log.WarnFormat("  PlugIn: Null return from invoke DoUpdateCheck method from DLL {0}", _plugInLocation);
                    return null;
                }

                // Set the DownloadInfo object with the results from DoUpdateCheck
                installInfo = _exchanger.ParseDownloadInfo(ret);

            }
            catch (Exception e)
            {
                Log.WarnFormat("  PlugIn: Exception in DoUpdateCheck from DLL {0}: {1}", _plugInLocation, e.Message);
                return null;
            }

            // Returns the field just set, so the caller and installInfo refer to the same parsed
            // object.
            return installInfo;
        }

        public DownloadInfo RefreshDownloadList(DownloadInfo packages)
        {
            int timeout = _plugInApiTimeout;

            DownloadInfo ret = null;

            Thread t = new Thread(() => ret = RefreshDownloadListThread(packages));
            t.Start();

            if (t.Join(TimeSpan.FromSeconds(timeout)) == false)
            {
                t.Abort();
                Log.WarnFormat("  PlugIn: RefreshDownloadList call timed out after 30 seconds from DLL {0}", _plugInLocation);
            }

            return ret;
        }

        /// <summary>
        /// Allows the plugin to update the package download list after the manufest scan is completed
        /// </summary>
        private DownloadInfo RefreshDownloadListThread(DownloadInfo packages, [CallerMemberName] string functionName = "")
        {
            try
            {
                // Make sure the exchanger and list of packages exists before continuing
                if (_exchanger == null || packages == null)
                    return null;

                Log.DebugFormat("  PlugIn: Getting RefreshDownloadList method in DLL {0}", _plugInLocation);

                MethodInfo method = _pluginT.GetMethod(functionName);
                if (method == null)
                {
                    Log.WarnFormat("  PlugIn: Unable to get RefreshDownloadList method from DLL {0}", _plugInLocation);
                    return null;
                }

                Log.DebugFormat("  PlugIn: Invoking RefreshDownloadList method in DLL {0}", _plugInLocation);

                object ret = method.Invoke(_pluginObj,  // this
                        // parameters
                        new object[] { _exchanger.ConvertDownloadInfo(packages) });

                if (ret == null)
                {
                    Log.WarnFormat("  PlugIn: Null return from invoke RefreshDownloadList method from DLL {0}", _plugInLocation);
                    return null;
                }

                // Set the DownloadInfo object with the results from DoUpdateCheck
                refreshedInstallInfo = _exchanger.ParseDownloadInfo(ret);
            }
            catch (Exception e)
            {
                Log.WarnFormat("  PlugIn: Exception in DoUpdateCheck from DLL {0}: {1}", _plugInLocation, e.Message);
                return null;
            }

            // On every failure path null is returned while the field keeps its earlier value.
            return refreshedInstallInfo;
        }

        /// <summary>
        /// This method lets the plugin install the given packages.
        /// </summary>
        /// <param name="packages">packages to install</param>
        public UpdateResult InitiateUpdate(DownloadInfo packages, LaunchConfig cfg)
        {
            try
            {
                // This call runs on the caller's thread with no timeout, so the caller waits as
                // long as the plugin's InitiateUpdate takes.
                if (_exchanger == null || packages == null)
                    return null;

                Log.DebugFormat("  PlugIn: Getting InitiateUpdate method in DLL {0}", _plugInLocation);

                // Gets the method name by reflection instead of CallerMemberName; both give the
                // string "InitiateUpdate".
                string methodName = MethodBase.GetCurrentMethod().Name; // InitiateUpdate
                MethodInfo method = _pluginT.GetMethod(methodName);
                if (method == null)
                {
                    Log.WarnFormat("  PlugIn: Unable to get InitiateUpdate method from DLL {0}", _plugInLocation);
                    return null;
                }

                Log.DebugFormat("  PlugIn: Invoking InitiateUpdate method in DLL {0}", _plugInLocation);

                // The plugin method receives two arguments: the converted package list, and null
                // as the second.
                object ret = method.Invoke(_pluginObj,  // this
                        // parameters
                        new object[]{
                            _exchanger.ConvertDownloadInfo(packages),
                            null
                        });

                if (ret == null)
                {
                    Log.WarnFormat("  PlugIn: Null return from invoke InitiateUpdate method from DLL {0}", _plugInLocation);
                    return null;
                }

                // Parsing maps the plugin's result object to UpdateResult; an exception there is
                // caught below and gives null.
                return _exchanger.ParseUpdateResult(ret);
            }
            catch (Exception e)
            {
                Log.WarnFormat("  PlugIn: Exception in InitiateUpdate from DLL {0}: {1}", _plugInLocation, e.Message);
            }

            return null;
        }

        public void OnError(DUPluginError error, DownloadInfo packages)
        {
            int timeout = _plugInApiTimeout;

            // The error becomes the plugin's own DUPluginError, and packages goes through the
            // exchanger first.
            Thread t = new Thread(() => OnErrorThread(error, packages));
            t.Start();
            // OnError returns no result, so a timeout only logs a warning.
            if (t.Join(TimeSpan.FromSeconds(timeout)) == false)
            {
                t.Abort();
                Log.WarnFormat("  PlugIn: OnError call timed out after 10 seconds from DLL {0}", _plugInLocation);
            }
        }

        /// <summary>
        /// Implement OnError interface which allows plugin to cleanup after an error occurred.
        /// </summary>
        /// <param name="error"></param>
        private void OnErrorThread(DUPluginError error, DownloadInfo packages, [CallerMemberName]string functionName = "")
        {
            try
            {
                if (_exchanger == null)
                    return;

                Log.DebugFormat("  PlugIn: Getting OnError method in DLL {0}", _plugInLocation);

                MethodInfo method = _pluginT.GetMethod(functionName);
                if (method == null)
                {
                    Log.WarnFormat("  PlugIn: Unable to get OnError method from DLL {0}", _plugInLocation);
                    return;
                }

                Log.DebugFormat("  PlugIn: Invoking OnError method in DLL {0}", _plugInLocation);

                // Enum.ToObject converts by numeric value: if error has the underlying value 2,
                // the plugin receives the member of its own enum whose value is 2, so both enums
                // must keep the same numbering. If the first parameter is not an enum, ToObject
                // throws and the catch logs it.
                object ret = method.Invoke(_pluginObj,  // this
                        // parameters
                        new object[]{
                            Enum.ToObject(method.GetParameters()[0].ParameterType, error),
                            _exchanger.ConvertDownloadInfo(packages)
                        });
            }
            catch (Exception e)
            {
                Log.WarnFormat("  PlugIn: Exception in OnError from DLL {0}: {1}", _plugInLocation, e.Message);
            }
        }

        public void Cleanup()
        {
            // Fixed and separate from _plugInApiTimeout, so the debug registry setting does not
            // lengthen it.
            int timeout = 1;  // 1 seconds

            Thread t = new Thread(() => CleanupThread());
            t.Start();
            if (t.Join(TimeSpan.FromSeconds(timeout)) == false)
            {
                t.Abort();
                Log.WarnFormat("  PlugIn: Cleanup call timed out after 1 second from DLL {0}", _plugInLocation);
            }
        }

        /// <summary>
        /// Implement a finish method to allow plugin to cleanup before exiting.
        /// </summary>
        private void CleanupThread([CallerMemberName] string functionName = "")
        {
            try
            {
                if (_exchanger == null)
                    return;

                Log.DebugFormat("  PlugIn: Getting Cleanup method in DLL {0}", _plugInLocation);

                MethodInfo method = _pluginT.GetMethod(functionName);
                if (method == null)
                {
                    Log.WarnFormat("  PlugIn: Unable to get Cleanup method from DLL {0}", _plugInLocation);
                    return;
                }

                Log.DebugFormat("  PlugIn: Invoking Cleanup method in DLL {0}", _plugInLocation);

                // The return value is not used; Cleanup only gives the plugin a chance to run its
                // own teardown.
                object ret = method.Invoke(_pluginObj,  // this
                        // parameters
                        new object[] { });
            }
            catch (Exception e)
            {
                Log.WarnFormat("  PlugIn: Exception in Cleanup from DLL {0}: {1}", _plugInLocation, e.Message);
            }
        }

        /// <summary>
        /// Implement SetDownloadServerURL interface
        /// </summary>
        /// <param name="url"></param>
        public void SetDownloadServerURL(string url)
        {
            // Empty shell needed since package plugin can not distinguish if its in package plugin or a plugin
            return;
        }

        /// <summary>
        /// Implement GetDownloadServerURL interface
        /// </summary>
        public string GetDownloadServerURL()
        {
            // Empty shell needed since package plugin can not distinguish if its in package plugin or a plugin
            return "";
        }
        #endregion
    }
}
