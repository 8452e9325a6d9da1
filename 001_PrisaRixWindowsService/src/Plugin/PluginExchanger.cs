/*
 * Moves update data to and from a plugin assembly that this service loads separately.
 * ConvertDownloadInfo builds the plugin's own DownloadInfo, with a list of its ResourceInfo
 * objects, from this service's DownloadInfo. The Parse methods read plugin-side DownloadInfo,
 * UpdateResult, ResourceInfo and InstallResult objects back into this service's types.
 * ParseDownloadInfo and ParseUpdateResult hand each list element to ParseResourceInfo or
 * ParseInstallResult. Exceptions are caught and logged as warnings rather than passed to the
 * caller, and they turn into null or partly filled results.
 */
using System;
using System.Collections.Generic;
using PrisaRix.Core;
using System.Net;
using System.Reflection;
using log4net;

namespace PrisaRix.WindowsService.Plugin
{
	/// <summary>
	/// Copies update data between this service's DownloadInfo, ResourceInfo, UpdateResult and
	/// InstallResult objects and the types of the same names under PrisaRix in the plugin assembly.
	/// Public fields are matched by name through reflection, so field names on both sides must stay
	/// in step.
	/// </summary>
	public class PluginExchanger
	{
		private static readonly ILog Log = Logging.GetWinServiceLogger();
		/// <summary>
		/// Plugin assembly stored by Initialize. Every type lookup calls its GetType with a full
		/// name such as PrisaRix.ResourceInfo, and GetType returns null when no type has that name.
		/// </summary>
		private Assembly _assembly = null;
		private Type _pluginT = null;
		private object _pluginObj = null;
		public PluginExchanger()
		{ }

		/// <summary>
		/// Must run before any Parse or Convert call. Until then _assembly is null, every type lookup
		/// throws inside the try blocks, and the methods log a warning and return null or an empty
		/// object.
		/// </summary>
		public void Initialize(Assembly assembly, Type pluginT, object pluginObj)
		{
			_assembly = assembly;
			_pluginT = pluginT;
			_pluginObj = pluginObj;
		}

		/// <summary>
		/// Reads the plugin object's fields in the order applicationName, listResources,
		/// credentials, options. The result is returned even when a step throws, so fields read
		/// before the failure stay set and later ones keep their defaults. For example, if options
		/// holds a type other than Dictionary&lt;string, string&gt;, the cast throws and the result
		/// still has the name, resources and credentials. Null input returns null.
		/// </summary>
		public DownloadInfo ParseDownloadInfo(object obj)
		{
			if (obj == null)
				return null;
			DownloadInfo pInfo = new DownloadInfo();
			try
			{
				Type infoT = _assembly.GetType("PrisaRix.DownloadInfo");

				System.Reflection.FieldInfo pInfo_applicationName_field = infoT.GetField("applicationName");
				pInfo.applicationName = (string)pInfo_applicationName_field.GetValue(obj);
				Log.DebugFormat("  PlugIn: Got applicationName {0}", pInfo.applicationName);

				System.Reflection.FieldInfo pInfo_resources_field = infoT.GetField("listResources");
				// Reading through the non-generic IList means the element type, the plugin's
				// ResourceInfo, need not be known here. A null or empty list leaves
				// pInfo.listResources unassigned.
				System.Collections.IList pInfo_listResources = pInfo_resources_field.GetValue(obj) as System.Collections.IList;
				if (pInfo_listResources != null && pInfo_listResources.Count > 0)
				{
					pInfo.listResources = new List<ResourceInfo>();
					// An element that fails in ParseResourceInfo comes back null and is still
					// added to the list, which is why the log line uses ?. on each call.
					foreach (object respObj in pInfo_listResources)
					{
						// parse
						pInfo.listResources.Add(ParseResourceInfo(respObj));
						Log.DebugFormat("  PlugIn: Got resourceInfo {0}, {1}, {2}",
							ParseResourceInfo(respObj)?.absolutePath,
							ParseResourceInfo(respObj)?.resourceLocation,
							ParseResourceInfo(respObj)?.signature);
					}
				}

				System.Reflection.FieldInfo pInfo_credential_field = infoT.GetField("credentials");
				// The plugin's credentials field must hold a NetworkCredential or null; any other
				// type throws InvalidCastException here, which the catch below logs.
				pInfo.credentials = (NetworkCredential)pInfo_credential_field.GetValue(obj);
				Log.DebugFormat("  PlugIn: Got credentials {0}", pInfo.credentials);

				System.Reflection.FieldInfo pInfo_option_field = infoT.GetField("options");
				pInfo.options = (Dictionary<string, string>)pInfo_option_field.GetValue(obj);
				Log.DebugFormat("  PlugIn: Got options {0}", pInfo.options);
			}
			catch (Exception ex)
			{
				Log.WarnFormat("  PlugIn: Exception in ParseDownloadInfo: {0}", ex.Message);
			}
			return pInfo;
		}

		/// <summary>
		/// Builds a plugin-side PrisaRix.DownloadInfo. Returns null for null input or when the plugin
		/// types cannot be created or set. A resource that fails is logged and left out, and the
		/// others are still added.
		/// </summary>
		public object ConvertDownloadInfo(DownloadInfo info)
		{
			//add resource
			try
			{
				if (info == null)
				{
					return null;
				}
				// If GetType finds no such type it returns null, so CreateInstance throws and the
				// outer catch makes the method return null. CreateInstance also needs a public
				// parameterless constructor on the plugin type.
				Type infoT = _assembly.GetType("PrisaRix.DownloadInfo");
				object infoObj = Activator.CreateInstance(infoT);

				if (info.listResources != null)
				{
					Type resourceInfoT = _assembly.GetType("PrisaRix.ResourceInfo");
					// The list is built as a List of the plugin's ResourceInfo, not this
					// service's, because FieldInfo.SetValue below needs a value assignable to the
					// plugin field's own type.
					Type listResourceT = typeof(List<>).MakeGenericType(new Type[] { resourceInfoT });
					object resourceLst = Activator.CreateInstance(listResourceT);
					System.Collections.IList listResource = resourceLst as System.Collections.IList;
					foreach (ResourceInfo resourceInfo in info.listResources)
					{
						try
						{
							object resourceObj = Activator.CreateInstance(resourceInfoT);
							Log.DebugFormat("  PlugIn: Setting resourceLocation value: {0}", resourceInfo.resourceLocation);
							System.Reflection.FieldInfo resourceInfo_resourceLocation_field = resourceInfoT.GetField("resourceLocation");
							resourceInfo_resourceLocation_field.SetValue(resourceObj, resourceInfo.resourceLocation);
							Log.DebugFormat("  PlugIn: Setting absolutePath value: {0}", resourceInfo.absolutePath);
							System.Reflection.FieldInfo resourceInfo_absolutePath_field = resourceInfoT.GetField("absolutePath");
							resourceInfo_absolutePath_field.SetValue(resourceObj, resourceInfo.absolutePath);
							// signature is written only when it is set, so a plugin ResourceInfo
							// with no signature field still accepts resources that have none. A
							// non-null signature with no such field makes GetField return null and
							// SetValue throw, and the inner catch then skips only that resource.
							if (resourceInfo.signature != null)
							{
								Log.DebugFormat("  PlugIn: Setting signature value: {0}", resourceInfo.signature);
								System.Reflection.FieldInfo resourceInfo_signature_field = resourceInfoT.GetField("signature");
								resourceInfo_signature_field.SetValue(resourceObj, resourceInfo.signature);
							}

							// add to list
							if (listResource != null && resourceObj != null)
								listResource.Add(resourceObj);
						}
						catch (Exception ex)
						{
							Log.WarnFormat("  PlugIn: Exception in ParseDownloadInfo: {0}", ex.Message);
						}
					}
					System.Reflection.FieldInfo resource_field = infoT.GetField("listResources");
					resource_field.SetValue(infoObj, resourceLst);
					System.Reflection.FieldInfo AppName_field = infoT.GetField("applicationName");
					AppName_field.SetValue(infoObj, info.applicationName);
				}

				return infoObj;
			}
			catch (Exception ex)
			{
				Log.WarnFormat("  PlugIn: Exception in ParseDownloadInfo: {0}", ex.Message);
			}
			return null;
		}

		/// <summary>
		/// Unlike ParseDownloadInfo, any failure discards the whole result, because the catch
		/// returns null. A shouldRestartSystem field that is missing or not a bool therefore yields
		/// null even after the install results were read.
		/// </summary>
		public UpdateResult ParseUpdateResult(object obj)
		{
			if (obj == null)
				return null;
			try
			{
				UpdateResult result = new UpdateResult();

				Type resultT = _assembly.GetType("PrisaRix.UpdateResult");

				System.Reflection.FieldInfo result_installResults_field = resultT.GetField("installResults");
				// A null or empty installResults list leaves result.installResults unassigned.
				System.Collections.IList arrInstallResult = result_installResults_field.GetValue(obj) as System.Collections.IList;
				if (arrInstallResult != null && arrInstallResult.Count > 0)
				{
					result.installResults = new List<InstallResult>();
					foreach (object instlResObj in arrInstallResult)
					{
						// parse
						result.installResults.Add(ParseInstallResult(instlResObj));
						Log.DebugFormat("  PlugIn: Got InstallResult {0}, {1}, {2}, {3}",
							ParseInstallResult(instlResObj).status,
							ParseInstallResult(instlResObj).appName,
							ParseInstallResult(instlResObj).version,
							ParseInstallResult(instlResObj).logPath);
					}
				}

				System.Reflection.FieldInfo result_needRebootSys_field = resultT.GetField("shouldRestartSystem");
				// The cast unboxes, so the plugin field must be exactly a bool.
				result.shouldRestartSystem = (bool)result_needRebootSys_field.GetValue(obj);
				Log.DebugFormat("  PlugIn: Got shouldRestartSystem value: {0}", result.shouldRestartSystem.ToString());

				return result;
			}
			catch (Exception ex)
			{
				Log.WarnFormat("  PlugIn: Exception in ParseUpdateResult: {0}", ex.Message);
			}
			return null;
		}

		/// <summary>
		/// resourceLocation and absolutePath must exist as public fields on the plugin type. If
		/// either is missing, GetField returns null, the next call throws and the method returns
		/// null.
		/// </summary>
		public ResourceInfo ParseResourceInfo(object obj)
		{
			if (obj == null)
				return null;
			try
			{
				ResourceInfo resourceInfo = new ResourceInfo();
				Type resourceT = _assembly.GetType("PrisaRix.ResourceInfo");

				System.Reflection.FieldInfo resourceInfo_resourceLocation_field = resourceT.GetField("resourceLocation");
				resourceInfo.resourceLocation = (string)resourceInfo_resourceLocation_field.GetValue(obj);
				Log.DebugFormat("  PlugIn: Got resourceLocation value: {0}", resourceInfo.resourceLocation);

				System.Reflection.FieldInfo resourceInfo_absolutePath_field = resourceT.GetField("absolutePath");
				resourceInfo.absolutePath = (string)resourceInfo_absolutePath_field.GetValue(obj);
				Log.DebugFormat("  PlugIn: Got absolutePath value: {0}", resourceInfo.absolutePath);

				System.Reflection.FieldInfo resourceInfo_signature_field = resourceT.GetField("signature");
				// signature alone is optional: a plugin type without that field leaves
				// resourceInfo.signature at its default instead of failing.
				if (resourceInfo_signature_field != null)
				{
					resourceInfo.signature = (string)resourceInfo_signature_field.GetValue(obj);
					Log.DebugFormat("  PlugIn: Got signature value: {0}", resourceInfo.signature);
				}

				return resourceInfo;
			}
			catch (Exception ex)
			{
				Log.WarnFormat("  PlugIn: Exception in ParseResourceInfo: {0}", ex.Message);
				return null;
			}
		}

		/// <summary>
		/// status, appName, version and logPath must all exist and hold a string or null. One
		/// missing field or a non-string value makes the method return null rather than a partial
		/// InstallResult.
		/// </summary>
		public InstallResult ParseInstallResult(object obj)
		{
			if (obj == null)
				return null;
			try
			{
				InstallResult instlRes = new InstallResult();
				Type resultT = _assembly.GetType("PrisaRix.InstallResult");

				System.Reflection.FieldInfo instlRes_status_field = resultT.GetField("status");
				instlRes.status = (string)instlRes_status_field.GetValue(obj);
				Log.DebugFormat("  PlugIn: Got resourceLocation value: {0}", instlRes.status);

				System.Reflection.FieldInfo instlRes_appName_field = resultT.GetField("appName");
				instlRes.appName = (string)instlRes_appName_field.GetValue(obj);
				Log.DebugFormat("  PlugIn: Got absolutePath value: {0}", instlRes.appName);

				System.Reflection.FieldInfo instlRes_version_field = resultT.GetField("version");
				instlRes.version = (string)instlRes_version_field.GetValue(obj);
				Log.DebugFormat("  PlugIn: Got resourceLocation value: {0}", instlRes.version);

				System.Reflection.FieldInfo instlRes_logPath_field = resultT.GetField("logPath");
				instlRes.logPath = (string)instlRes_logPath_field.GetValue(obj);
				Log.DebugFormat("  PlugIn: Got absolutePath value: {0}", instlRes.logPath);

				return instlRes;
			}
			catch (Exception ex)
			{
				Log.WarnFormat("  PlugIn: Exception in ParseResourceInfo: {0}", ex.Message);
				return null;
			}
		}
	}
}
