/*
 * Stores ApplicationSettingsBase values for the service in XML files under the machine-wide common
 * application data folder. Each provider instance builds one XmlDocument on first use: it loads
 * the file named after the settings class, or creates a document with a settings root and a
 * version element, and then keeps it in memory. GetPropertyValues reads each setting from a child
 * element of the root and uses the property default when the element is absent. SetPropertyValues
 * writes the values into the document and then saves the whole file. The persistent provider works
 * the same way with a different file name.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using System.Configuration;
using System.Xml;
using PrisaRix.Core;
using log4net;

namespace PrisaRix.WindowsService
{
  public static class ApplicationSettingsBaseExtension
  {
    /// <summary>
    /// Reads the settings class from the object's context and returns the path the non-persistent
    /// provider uses for it. For example, class Main gives UpdateService.Main.settings in the
    /// settings folder.
    /// </summary>
    public static string GetConfigFilePath(this ApplicationSettingsBase obj)
    {
      String className = ((Type)obj.Context[@"SettingsClassType"]).Name;

      return UserlessSettingsProvider.GetConfigFilePath(className);
    }
  }

  public class UserlessSettingsProvider : SettingsProvider
  {
    #region Static Fields

    private static readonly ILog Log = Core.Logging.GetWinServiceLogger();

    /// <summary>
    /// The file's root element; each setting is a child element named after that setting.
    /// </summary>
    private const String SettingsRoot = @"settings";
    private const String SettingsVersion = @"version";
    /// <summary>
    /// Current file version; when a loaded file has a different numeric version, its version
    /// element is rewritten to this value on load.
    /// </summary>
    private const UInt64 VersionValue = 1;

    public const String ApplicationNameString = @"UpdateService";

    #endregion

    #region Instance Fields

    /// <summary>
    /// Built on first access to SettingsXML and kept for the life of the instance, so later changes
    /// to the file on disk are not picked up.
    /// </summary>
    private XmlDocument _settingsXML;
    /// <summary>
    /// Taken from the first GetPropertyValues call. Until then it is null and the file name drops
    /// the class part, so a SetPropertyValues before any read saves to UpdateService.settings.
    /// </summary>
    private string _settingsClassName;
    /// <summary>
    /// Set when an existing file failed to load for a reason other than bad XML; while it is true,
    /// SetPropertyValues keeps values in memory and never saves.
    /// </summary>
    private bool _keepUnreadFile;

    #endregion

    #region Initialization

    public override void Initialize(String name, NameValueCollection col)
    {
      // The configured name is ignored; the base is always initialized with the fixed
      // ApplicationName.
      base.Initialize(ApplicationName, col);
    }

    public override String ApplicationName
    {
      get { return ApplicationNameString; }
      // Assignments are discarded, so the name cannot change.
      set { }
    }

    public override String Name
    {
      get { return GetType().Name; }
    }

    #endregion

    #region Write Stored Properties

    public override void SetPropertyValues(SettingsContext context,
        SettingsPropertyValueCollection propvals)
    {
      // All values go into the in-memory document first, so a failed save below still leaves them
      // readable from this instance.
      foreach (SettingsPropertyValue propval in propvals)
        SetValue(propval);

      try
      {        
        // Writes the whole document to the same path that GetConfigFilePath builds.
        if (!_keepUnreadFile)
          SettingsXML.Save(Path.Combine(GetAppSettingsPath(), GetAppSettingsFilename()));
      }
      catch (Exception)
      {
        // Ignore if cant save, device been trying to save a read-only file
      }
    }

    private string GetConfigFilePath()
    {
      return GetConfigFilePath(_settingsClassName);
    }

    public static string GetConfigFilePath(string className)
    {
      return Path.Combine(GetAppSettingsPath(), GetAppSettingsFilename(className));
    }

    #endregion

    #region Read Stored Properties

    public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context,
        SettingsPropertyCollection props)
    {
      // The class name is fixed on the first call; later calls for another class keep the first
      // name and file.
      if (_settingsClassName == null)
        _settingsClassName = ((Type)context[@"SettingsClassType"]).Name;

      // Create new collection of values.
      SettingsPropertyValueCollection values = new SettingsPropertyValueCollection();

      // Iterate through the settings to be retrieved.
      foreach (SettingsProperty setting in props)
      {
        // SerializedValue holds the stored text, and IsDirty false marks it as unchanged; the
        // settings framework converts the text to the property type. For example,
        // <Interval>30</Interval> gives "30".
        SettingsPropertyValue value = new SettingsPropertyValue(setting)
        {
          IsDirty = false,
          SerializedValue = GetValue(setting)
        };

        values.Add(value);
      }
      return values;
    }

    #endregion

    #region Settings directory/file methods
      
    private static String GetAppSettingsPath()
    {
      // Joins the parts with a single backslash and trims any trailing backslashes from the
      // subfolder, so the path never ends in one.
      return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
        '\\' +
        k.File.AppDataSubDirectory.TrimEnd(new[] {'\\'});
    }

    private static String GetAppSettingsFilename(string className)
    {
      // Example: class Main gives UpdateService.Main.settings, and a null class gives
      // UpdateService.settings.
      return ApplicationNameString + ((className != null) ? '.' + className : "") + ".settings";
    }

    private String GetAppSettingsFilename()
    {
      return GetAppSettingsFilename(_settingsClassName);
    }
    
    #endregion

    #region XML Serialization

    // Loads the XML file.
    private XmlDocument SettingsXML
    {
      // Builds the document once. If the file is absent, or throws while loading, exists stays
      // false and the fresh document below is used; the next save writes it out unless
      // _keepUnreadFile is set.
      get
      {
        if (_settingsXML == null)
        {
          bool exists = false;
          _settingsXML = new XmlDocument();

          // Check to see if the file exists and create if not.
          try
          {
            String path = GetConfigFilePath();
            if (File.Exists(path))
            {
              _settingsXML.Load(path);
              // A missing, empty or non-numeric version is left as it is; only a parsed number
              // that differs from VersionValue triggers UpgradeConfig.
              XmlNode verNode = _settingsXML.SelectSingleNode(string.Format("{0}/{1}", SettingsRoot, SettingsVersion));
              UInt64 loadedVersion;
              if(verNode != null && !String.IsNullOrEmpty(verNode.InnerText))
                if (UInt64.TryParse(verNode.InnerText, out loadedVersion))
                  if (loadedVersion != VersionValue)
                    UpgradeConfig(_settingsXML, loadedVersion);
              // Reached only after a successful load; any exception above skips it.
              exists = true;
            }
          }
          catch (Exception ex)
          {
            Log.Error(String.Format("Can't load settings file {0}",
              GetAppSettingsFilename()), ex);
            // A file that could not be opened (locked, no access) still holds the stored
            // settings: the defaults used meanwhile are not saved over it. A file that is not
            // valid XML is replaced.
            _keepUnreadFile = !(ex is XmlException);
          }

          if (!exists)
          {
            _settingsXML.RemoveAll(); // What a failed load left, e.g. the declaration of a cut-off file
            XmlDeclaration dec = _settingsXML.CreateXmlDeclaration("1.0", "utf-8", string.Empty);
            _settingsXML.AppendChild(dec);
            XmlNode root = _settingsXML.CreateNode(XmlNodeType.Element, SettingsRoot, "");
            _settingsXML.AppendChild(root);
            XmlNode verNode = _settingsXML.CreateNode(XmlNodeType.Element, SettingsVersion, "");
            verNode.InnerText = VersionValue.ToString();
            root.AppendChild(verNode);
          }
        }
        return _settingsXML;
      }
    }

    /// <summary>
    /// Only rewrites the version text, and loadedVersion is not used. The caller has already found
    /// the version node, so it is not null here.
    /// </summary>
    private static void UpgradeConfig(XmlNode settingsXML, UInt64 loadedVersion)
    {
      XmlNode verNode = settingsXML.SelectSingleNode(string.Format("{0}/{1}", SettingsRoot, SettingsVersion));
      verNode.InnerText = VersionValue.ToString(); // Upgrade the version only. Right now, no schema changes have been made.
    }

    #endregion

    #region Get/Set stored properties

    // Retrieve the stored value of the setting.
    private string GetValue(SettingsProperty setting)
    {
      // Looks up settings/<name> in the document; a lookup error is logged and treated like a
      // missing element.
      string stringValue = null;

      try
      {
        XmlNode node = SettingsXML.SelectSingleNode(string.Format("{0}/{1}", SettingsRoot, setting.Name));
        if (node != null)
          stringValue = node.InnerText;
      }
      catch (Exception ex)
      {
        Log.Error(String.Format("Attempt to get serialized value of '{0}:{1}'", _settingsClassName, setting.Name),
          ex);
      }

      // Only a missing element falls back to the default: an element that exists but is empty
      // yields an empty string. When there is no default, the result is empty too.
      if (stringValue == null)
        stringValue = setting.DefaultValue != null ? setting.DefaultValue.ToString() : string.Empty;

      return stringValue;
    }

    // Write the setting back to the XML.
    private void SetValue(SettingsPropertyValue propVal)
    {
      // A lookup error, or a node that is not an element, is treated as not found, so a new
      // element is created.
      XmlElement settingValueNode;

      try
      {
        settingValueNode = (XmlElement)SettingsXML.SelectSingleNode(string.Format("{0}/{1}", SettingsRoot, propVal.Name));
      }
      catch (Exception)
      {
        settingValueNode = null;
      }
      if (settingValueNode != null)
      {
        // Convert.ToString turns a null SerializedValue into an empty string.
        settingValueNode.InnerText = Convert.ToString(propVal.SerializedValue);
      }
      else
      {
        settingValueNode = SettingsXML.CreateElement(propVal.Name);
        settingValueNode.InnerText = Convert.ToString(propVal.SerializedValue);
        // New elements are appended at the end of the root, after the version element.
        SettingsXML.SelectSingleNode(SettingsRoot).AppendChild(settingValueNode);
      }
    }

    #endregion
  }

  /// <summary>
  /// Uses the same storage logic as UserlessSettingsProvider but keeps a separate file per settings
  /// class, with its own document, class name and save guard.
  /// </summary>
  public class UserlessSettingsProviderPersistent : SettingsProvider
  {
    #region Static Fields

    private static readonly ILog Log = Core.Logging.GetWinServiceLogger();

    private const String SettingsRoot = @"settings";
    private const String SettingsVersion = @"version";
    private const UInt64 VersionValue = 1;

    public const String ApplicationNameString = @"UpdateService";

    #endregion

    #region Instance Fields

    private XmlDocument _settingsXML;
    private string _settingsClassName;
    private bool _keepUnreadFile;

    #endregion

    #region Initialization

    public override void Initialize(String name, NameValueCollection col)
    {
      base.Initialize(ApplicationName, col);
    }

    public override String ApplicationName
    {
      get { return ApplicationNameString; }
      set { }
    }

    public override String Name
    {
      get { return GetType().Name; }
    }

    #endregion

    #region Write Stored Properties

    public override void SetPropertyValues(SettingsContext context,
      SettingsPropertyValueCollection propvals)
    {
      foreach (SettingsPropertyValue propval in propvals)
        SetValue(propval);

      try
      {
        // Same save guard as the non-persistent provider: nothing is written while _keepUnreadFile
        // is true.
        if (!_keepUnreadFile)
          SettingsXML.Save(Path.Combine(GetAppSettingsPath(), GetAppSettingsFilename()));
      }
      catch (Exception)
      {
        // Ignore if cant save, device been trying to save a read-only file
      }
    }

    private string GetConfigFilePath()
    {
      return GetConfigFilePath(_settingsClassName);
    }

    /// <summary>
    /// The extension method above calls the other provider's version of this method, not this one.
    /// </summary>
    public static string GetConfigFilePath(string className)
    {
      return Path.Combine(GetAppSettingsPath(), GetAppSettingsFilename(className));
    }

    #endregion

    #region Read Stored Properties

    public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context,
      SettingsPropertyCollection props)
    {
      if (_settingsClassName == null)
        _settingsClassName = ((Type)context[@"SettingsClassType"]).Name;

      // Create new collection of values.
      SettingsPropertyValueCollection values = new SettingsPropertyValueCollection();

      // Iterate through the settings to be retrieved.
      foreach (SettingsProperty setting in props)
      {
        SettingsPropertyValue value = new SettingsPropertyValue(setting)
        {
          IsDirty = false,
          SerializedValue = GetValue(setting)
        };

        values.Add(value);
      }
      return values;
    }

    #endregion

    #region Settings directory/file methods

    private static String GetAppSettingsPath()
    {
      return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
        '\\' +
        k.File.AppDataSubDirectory.TrimEnd(new[] {'\\'});
    }

    private static String GetAppSettingsFilename(string className)
    {
      // Example: class Main gives UpdateService.Main.Persistent.settings, beside the
      // non-persistent file in the same folder.
      return ApplicationNameString + ((className != null) ? '.' + className : "") + ".Persistent.settings";
    }

    private String GetAppSettingsFilename()
    {
      return GetAppSettingsFilename(_settingsClassName);
    }

    #endregion

    #region XML Serialization

    // Loads the XML file.
    private XmlDocument SettingsXML
    {
      get
      {
        if (_settingsXML == null)
        {
          bool exists = false;
          _settingsXML = new XmlDocument();

          // Check to see if the file exists and create if not.
          try
          {
            String path = GetConfigFilePath();
            if (File.Exists(path))
            {
              _settingsXML.Load(path);
              XmlNode verNode = _settingsXML.SelectSingleNode(string.Format("{0}/{1}", SettingsRoot, SettingsVersion));
              UInt64 loadedVersion;
              if (verNode != null && !String.IsNullOrEmpty(verNode.InnerText))
                if (UInt64.TryParse(verNode.InnerText, out loadedVersion))
                  if (loadedVersion != VersionValue)
                    UpgradeConfig(_settingsXML, loadedVersion);
              exists = true;
            }
          }
          catch (Exception ex)
          {
            Log.Error(String.Format("Can't load settings file {0}",
              GetAppSettingsFilename()), ex);
            // A file that could not be opened (locked, no access) still holds the stored
            // settings: the defaults used meanwhile are not saved over it. A file that is not
            // valid XML is replaced.
            _keepUnreadFile = !(ex is XmlException);
          }

          if (!exists)
          {
            _settingsXML.RemoveAll(); // What a failed load left, e.g. the declaration of a cut-off file
            XmlDeclaration dec = _settingsXML.CreateXmlDeclaration("1.0", "utf-8", string.Empty);
            _settingsXML.AppendChild(dec);
            XmlNode root = _settingsXML.CreateNode(XmlNodeType.Element, SettingsRoot, "");
            _settingsXML.AppendChild(root);
            XmlNode verNode = _settingsXML.CreateNode(XmlNodeType.Element, SettingsVersion, "");
            verNode.InnerText = VersionValue.ToString();
            root.AppendChild(verNode);
          }
        }
        return _settingsXML;
      }
    }

    private static void UpgradeConfig(XmlNode settingsXML, UInt64 loadedVersion)
    {
      XmlNode verNode = settingsXML.SelectSingleNode(string.Format("{0}/{1}", SettingsRoot, SettingsVersion));
      verNode.InnerText = VersionValue.ToString(); // Upgrade the version only. Right now, no schema changes have been made.
    }

    #endregion

    #region Get/Set stored properties

    // Retrieve the stored value of the setting.
    private string GetValue(SettingsProperty setting)
    {
      string stringValue = null;

      try
      {
        XmlNode node = SettingsXML.SelectSingleNode(string.Format("{0}/{1}", SettingsRoot, setting.Name));
        if (node != null)
          stringValue = node.InnerText;
      }
      catch (Exception ex)
      {
        Log.Error(String.Format("Attempt to get serialized value of '{0}:{1}'", _settingsClassName, setting.Name),
          ex);
      }

      // Same fallback rule as before: only a missing element uses the property default.
      if (stringValue == null)
        stringValue = setting.DefaultValue != null ? setting.DefaultValue.ToString() : string.Empty;

      return stringValue;
    }

    // Write the setting back to the XML.
    private void SetValue(SettingsPropertyValue propVal)
    {
      XmlElement settingValueNode;

      try
      {
        settingValueNode = (XmlElement)SettingsXML.SelectSingleNode(string.Format("{0}/{1}", SettingsRoot, propVal.Name));
      }
      catch (Exception)
      {
        settingValueNode = null;
      }
      if (settingValueNode != null)
      {
        settingValueNode.InnerText = Convert.ToString(propVal.SerializedValue);
      }
      else
      {
        settingValueNode = SettingsXML.CreateElement(propVal.Name);
        settingValueNode.InnerText = Convert.ToString(propVal.SerializedValue);
        SettingsXML.SelectSingleNode(SettingsRoot).AppendChild(settingValueNode);
      }
    }

    #endregion
  }
}
