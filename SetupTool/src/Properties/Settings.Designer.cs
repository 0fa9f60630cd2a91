using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Configuration;
using System.Runtime.CompilerServices;

namespace SetupTool.Properties
{
    /// <summary>
    /// This class belongs to Visual Studio in settings
    /// </summary>
    [CompilerGenerated]
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.1.0.0")]
    internal sealed class Settings: ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(Synchronized(new Settings())));

        public static Settings Default => defaultInstance;

        /// <summary>
        /// Property of user scope. It is used for storing the Serial key of the device, which user selects in UI.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string SelectedDeviceSerialKey
        {
            get => (string)this[nameof(SelectedDeviceSerialKey)];
            set => this[nameof(SelectedDeviceSerialKey)] = value;
        }

        /// <summary>
        /// Property of application scope. It is used for storing URL to the Update Server.
        /// </summary>
        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("https://release.updates.example/headset/api/sites/YOUR_SITE_ID")]
        public string UpdateServerUrl => (string)this[nameof(UpdateServerUrl)];

        /// <summary>
        /// Property of user scope. It is used for storing the timespan which define how often will call to Update Server be sent.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("Hour_6")]
        public string UpdatesCheckInterval
        {
            get => (string)this[nameof(UpdatesCheckInterval)];
            set => this[nameof(UpdatesCheckInterval)] = value;
        }

        /// <summary>
        /// Property of user scope. It is used for storing flag, that user is notified about current application update.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("True")]
        public bool NotifyUserAboutAppUpdate
        {
            get => (bool)this[nameof(NotifyUserAboutAppUpdate)];
            set => this[nameof(NotifyUserAboutAppUpdate)] = value;
        }

        /// <summary>
        /// Property of user scope. It is used for storing of DateTime when user has been notified about
        /// new available application update.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        public DateTime LastSWNotification
        {
            get => (DateTime)this[nameof(LastSWNotification)];
            set => this[nameof(LastSWNotification)] = value;
        }

        /// <summary>
        /// Property of user scope. It is used for storing of DateTime when user has been notified about
        /// new available firmware update.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        public DateTime LastFWNotification
        {
            get => (DateTime)this[nameof(LastFWNotification)];
            set => this[nameof(LastFWNotification)] = value;
        }

        /// <summary>
        /// Property of user scope. It is used for storing of all configurations which were get from update server.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string UpdateServerConfigs
        {
            get => (string)this[nameof(UpdateServerConfigs)];
            set => this[nameof(UpdateServerConfigs)] = value;
        }

        /// <summary>
        /// Property of user scope. It is used for storing selected softphone which will me enabled,
        /// rest of them will be disabled.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("Galdevia Equinox")]
        public string TargetSoftphone
        {
            get => (string)this[nameof(TargetSoftphone)];
            set => this[nameof(TargetSoftphone)] = value;
        }

        /// <summary>
        /// Property of user scope. It is used for storing the language, which is used for the application.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("en-US")]
        public string ApplicationLanguage
        {
            get => (string)this[nameof(ApplicationLanguage)];
            set => this[nameof(ApplicationLanguage)] = value;
        }

        /// <summary>
        /// Property of user scope. It is used for storing the names of NLog targets, which should not be publish by logSender.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("syslog,CppSyslog,eventLog,CppEventLog")]
        public string ExcludedNLogTargets
        {
            get => (string)this[nameof(ExcludedNLogTargets)];
            set => this[nameof(ExcludedNLogTargets)] = value;
        }

        /// <summary>
        /// Property of user scope. It is used for storing of flag, which signaling of if is user setting
        /// upgrade required. Upgrade is required after application update.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("True")]
        public bool UpgradeRequired
        {
            get => (bool)this[nameof(UpgradeRequired)];
            set => this[nameof(UpgradeRequired)] = value;
        }

        /// <summary>
        /// Property of user scope. It is used for storing the names of targets, to which allowed to do Archive file on startup
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("logSetupTool,logCallControl")]
        public string AllowArchiveOnStartupNLogFileTargets
        {
            get => (string)this[nameof(AllowArchiveOnStartupNLogFileTargets)];
            set => this[nameof(AllowArchiveOnStartupNLogFileTargets)] = value;
        }

        /// <summary>
        /// Property of user scope. It is used for storing names of disabled softphones.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=" +
                             "\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001" +
                             "/XMLSchema\">\r\n  <string>Galdevia Equinox</string>\r\n  <string>Galdevia one-X Agent</string" +
                             ">\r\n</ArrayOfString>")]
        public System.Collections.Specialized.StringCollection DisabledSoftphones
        {
            get => (System.Collections.Specialized.StringCollection)this[nameof(DisabledSoftphones)];
            set => this[nameof(DisabledSoftphones)] = value;
        }
    }
}
