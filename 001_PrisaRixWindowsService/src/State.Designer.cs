using System;
using System.Collections.Specialized;
using System.Configuration;
using PrisaRix.Core;
using PrisaRix.Core.Drivers.Models;
using PrisaRix.Core.WCF;
using PrisaRix.WindowsService.DownloadManagerImpl;

namespace PrisaRix.WindowsService
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0.0")]
    internal sealed partial class State : global::System.Configuration.ApplicationSettingsBase
    {

        private static State defaultInstance = ((State)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new State())));

        public static State Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public DownloadListWrapper Downloads
        {
            get
            {
                return ((DownloadListWrapper)(this["Downloads"]));
            }
            set
            {
                this["Downloads"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.DateTime LastPollingTime
        {
            get
            {
                return ((global::System.DateTime)(this["LastPollingTime"]));
            }
            set
            {
                this["LastPollingTime"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        [global::System.Configuration.DefaultSettingValueAttribute("10080")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int PollingIntervalMin
        {
            get
            {
                return ((int)(this["PollingIntervalMin"]));
            }
            set
            {
                this["PollingIntervalMin"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProviderPersistent))]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public FailedInstallList SuccessfulDUPInstalls
        {
            get
            {
                return ((FailedInstallList)(this["SuccessfulDUPInstalls"]));
            }
            set
            {
                this["SuccessfulDUPInstalls"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int DownloadsCompleted
        {
            get
            {
                return ((int)(this["DownloadsCompleted"]));
            }
            set
            {
                this["DownloadsCompleted"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int InstallationsCompleted
        {
            get
            {
                return ((int)(this["InstallationsCompleted"]));
            }
            set
            {
                this["InstallationsCompleted"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public AppStateData LastAppState
        {
            get
            {
                return ((AppStateData)(this["LastAppState"]));
            }
            set
            {
                this["LastAppState"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public UpdateInfoList DriverUpdatesFound
        {
            get
            {
                return ((UpdateInfoList)(this["DriverUpdatesFound"]));
            }
            set
            {
                this["DriverUpdatesFound"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProviderPersistent))]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public StringCollection YellowBangs
        {
            get
            {
                return ((StringCollection)(this["YellowBangs"]));
            }
            set
            {
                this["YellowBangs"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int NumUpgradesCompleted
        {
            get
            {
                return ((int)(this["NumUpgradesCompleted"]));
            }
            set
            {
                this["NumUpgradesCompleted"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.DateTime LastUpgradeTime
        {
            get
            {
                if ((this["LastUpgradeTime"] == null))
                {
                    return System.DateTime.MinValue;
                }
                else
                {
                    return ((global::System.DateTime)(this["LastUpgradeTime"]));
                }
            }
            set
            {
                this["LastUpgradeTime"] = value;
            }
        }
    }

}
