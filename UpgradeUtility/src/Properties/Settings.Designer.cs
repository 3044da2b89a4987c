namespace Upgrade_Utility.Properties {

    /// <summary>
    /// The program's settings, read from its configuration file. Language is a user setting and
    /// is saved; the others are application settings.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get { return defaultInstance; }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ErrorReporterUrl {
            get { return ((string)(this["ErrorReporterUrl"])); }
        }

        /// <summary>
        /// The upgrade site: this address lists the upgrade packages, and each package and its
        /// description is found under it by name.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://www.support.example/update/upgrades")]
        public string UpgradeSiteUrl {
            get { return ((string)(this["UpgradeSiteUrl"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Updater.exe")]
        public string UpdateApplication {
            get { return ((string)(this["UpdateApplication"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("/LANGUAGE={0}")]
        public string UpdateApplicationArgs {
            get { return ((string)(this["UpdateApplicationArgs"])); }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("English")]
        public string Language {
            get { return ((string)(this["Language"])); }
            set { this["Language"] = value; }
        }
    }
}
