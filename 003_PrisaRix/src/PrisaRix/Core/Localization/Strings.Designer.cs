namespace PrisaRix.Core.Localization
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The event-log texts, read from Strings.resx for the current UI culture.
    /// </summary>
    public class Strings
    {
        private static ResourceManager _resourceManager;

        public static ResourceManager ResourceManager
        {
            get
            {
                if (_resourceManager == null)
                    _resourceManager = new ResourceManager("PrisaRix.Core.Localization.Strings", typeof(Strings).Assembly);
                return _resourceManager;
            }
        }

        public static CultureInfo Culture { get; set; }

        public static string EventLogEntryUpdateFound
        {
            get { return ResourceManager.GetString("EventLogEntryUpdateFound", Culture); }
        }

        public static string EventLogEntryWindowsServiceStarted
        {
            get { return ResourceManager.GetString("EventLogEntryWindowsServiceStarted", Culture); }
        }

        public static string EventLogEntryWindowsServiceStopped
        {
            get { return ResourceManager.GetString("EventLogEntryWindowsServiceStopped", Culture); }
        }

        public static string EventLogEntryScanningForUpdates
        {
            get { return ResourceManager.GetString("EventLogEntryScanningForUpdates", Culture); }
        }

        public static string EventLogEntryDriverUpdatesFound
        {
            get { return ResourceManager.GetString("EventLogEntryDriverUpdatesFound", Culture); }
        }

        public static string EventLogEntryDownloadComplete
        {
            get { return ResourceManager.GetString("EventLogEntryDownloadComplete", Culture); }
        }

        public static string EventLogEntryInstalling
        {
            get { return ResourceManager.GetString("EventLogEntryInstalling", Culture); }
        }

        public static string EventLogEntryInstallationSuccessful
        {
            get { return ResourceManager.GetString("EventLogEntryInstallationSuccessful", Culture); }
        }

        public static string EventLogEntryInstallationFailed
        {
            get { return ResourceManager.GetString("EventLogEntryInstallationFailed", Culture); }
        }

        public static string EventLogEntryInstallationInterrupted
        {
            get { return ResourceManager.GetString("EventLogEntryInstallationInterrupted", Culture); }
        }
    }
}
