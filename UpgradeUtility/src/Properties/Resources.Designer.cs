namespace Upgrade_Utility.Properties {
    using System;

    /// <summary>
    /// A strongly-typed resource class, for looking up localized strings and images. The texts
    /// follow Thread.CurrentUICulture; every image is a blank placeholder.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Upgrade_Utility.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string UNIT_VERSION_HISTORY {
            get { return ResourceManager.GetString("UNIT_VERSION_HISTORY", resourceCulture); }
        }

        internal static string SELECT_UPGRADE {
            get { return ResourceManager.GetString("SELECT_UPGRADE", resourceCulture); }
        }

        internal static string INTERNET_UPGRADE {
            get { return ResourceManager.GetString("INTERNET_UPGRADE", resourceCulture); }
        }

        internal static string LOCAL_UPGRADE {
            get { return ResourceManager.GetString("LOCAL_UPGRADE", resourceCulture); }
        }

        internal static string PATH_TO_UPGRADE {
            get { return ResourceManager.GetString("PATH_TO_UPGRADE", resourceCulture); }
        }

        internal static string SET_TIME_ON_UNIT {
            get { return ResourceManager.GetString("SET_TIME_ON_UNIT", resourceCulture); }
        }

        internal static string FORMAT_DEVICE_DURING_UPGRADE {
            get { return ResourceManager.GetString("FORMAT_DEVICE_DURING_UPGRADE", resourceCulture); }
        }

        internal static string FORMAT_WARNING {
            get { return ResourceManager.GetString("FORMAT_WARNING", resourceCulture); }
        }

        internal static string UPGRADE {
            get { return ResourceManager.GetString("UPGRADE", resourceCulture); }
        }

        internal static string EXIT {
            get { return ResourceManager.GetString("EXIT", resourceCulture); }
        }

        internal static string FIND_DEVICE {
            get { return ResourceManager.GetString("FIND_DEVICE", resourceCulture); }
        }

        internal static string CANCEL {
            get { return ResourceManager.GetString("CANCEL", resourceCulture); }
        }

        internal static string NO_DEV_CONNECT_MSG {
            get { return ResourceManager.GetString("NO_DEV_CONNECT_MSG", resourceCulture); }
        }

        internal static string DEVICE_NOT_COMPATIBLE {
            get { return ResourceManager.GetString("DEVICE_NOT_COMPATIBLE", resourceCulture); }
        }

        internal static string DEVICE_ERROR {
            get { return ResourceManager.GetString("DEVICE_ERROR", resourceCulture); }
        }

        internal static string DEVICE_TIMEOUT {
            get { return ResourceManager.GetString("DEVICE_TIMEOUT", resourceCulture); }
        }

        internal static string RESTART_DEVICE {
            get { return ResourceManager.GetString("RESTART_DEVICE", resourceCulture); }
        }

        internal static string FILE_NOT_VALID {
            get { return ResourceManager.GetString("FILE_NOT_VALID", resourceCulture); }
        }

        internal static string FILE_ALREADY_EXISTS {
            get { return ResourceManager.GetString("FILE_ALREADY_EXISTS", resourceCulture); }
        }

        internal static string UPGRADE_AND_DEVICE_NOT_COMPATIBLE {
            get { return ResourceManager.GetString("UPGRADE_AND_DEVICE_NOT_COMPATIBLE", resourceCulture); }
        }

        internal static string INVALID_UPGRADE_FILE {
            get { return ResourceManager.GetString("INVALID_UPGRADE_FILE", resourceCulture); }
        }

        internal static string CANCELLING_DEVICE_SEARCH {
            get { return ResourceManager.GetString("CANCELLING_DEVICE_SEARCH", resourceCulture); }
        }

        internal static string REMOVE_ALL_UPGRADES_WARN {
            get { return ResourceManager.GetString("REMOVE_ALL_UPGRADES_WARN", resourceCulture); }
        }

        internal static string UNABLE_TO_FIND_WISE {
            get { return ResourceManager.GetString("UNABLE_TO_FIND_WISE", resourceCulture); }
        }

        internal static string CONNECTING_TO_DEVICE {
            get { return ResourceManager.GetString("CONNECTING_TO_DEVICE", resourceCulture); }
        }

        internal static string SENDING_BASE_SYSTEM {
            get { return ResourceManager.GetString("SENDING_BASE_SYSTEM", resourceCulture); }
        }

        internal static string FORMATTING_DEVICE {
            get { return ResourceManager.GetString("FORMATTING_DEVICE", resourceCulture); }
        }

        internal static string SETTING_DEVICE_CLOCK {
            get { return ResourceManager.GetString("SETTING_DEVICE_CLOCK", resourceCulture); }
        }

        internal static string SENDING_MODULE_FILES {
            get { return ResourceManager.GetString("SENDING_MODULE_FILES", resourceCulture); }
        }

        internal static string MODULE_FILES_DOWNLOADED {
            get { return ResourceManager.GetString("MODULE_FILES_DOWNLOADED", resourceCulture); }
        }

        internal static string DOWNLOAD_MODULE_FILE {
            get { return ResourceManager.GetString("DOWNLOAD_MODULE_FILE", resourceCulture); }
        }

        internal static string TESTING_CONNECTION {
            get { return ResourceManager.GetString("TESTING_CONNECTION", resourceCulture); }
        }

        internal static string RESTART_DOWNLOAD {
            get { return ResourceManager.GetString("RESTART_DOWNLOAD", resourceCulture); }
        }

        internal static string RESTART_SUCCESSFUL {
            get { return ResourceManager.GetString("RESTART_SUCCESSFUL", resourceCulture); }
        }

        internal static string FORMAT_COMPLETE {
            get { return ResourceManager.GetString("FORMAT_COMPLETE", resourceCulture); }
        }

        internal static string DEVICE_CLOCK_SET {
            get { return ResourceManager.GetString("DEVICE_CLOCK_SET", resourceCulture); }
        }

        internal static string DEVICE_CLOCK_NOT_SET {
            get { return ResourceManager.GetString("DEVICE_CLOCK_NOT_SET", resourceCulture); }
        }

        internal static string DEVICE_CONNECTED {
            get { return ResourceManager.GetString("DEVICE_CONNECTED", resourceCulture); }
        }

        internal static string DOWNLOAD_COMPLETE {
            get { return ResourceManager.GetString("DOWNLOAD_COMPLETE", resourceCulture); }
        }

        internal static string DOWNLOAD_FAILED {
            get { return ResourceManager.GetString("DOWNLOAD_FAILED", resourceCulture); }
        }

        internal static string KERNEL_NOT_DOWNLOADED {
            get { return ResourceManager.GetString("KERNEL_NOT_DOWNLOADED", resourceCulture); }
        }

        internal static string MODULES_NOT_DOWNLOADED {
            get { return ResourceManager.GetString("MODULES_NOT_DOWNLOADED", resourceCulture); }
        }

        internal static string DOWNLOAD_AGAIN_MSG {
            get { return ResourceManager.GetString("DOWNLOAD_AGAIN_MSG", resourceCulture); }
        }

        internal static string MK8_BOOTSTRAP_MSG {
            get { return ResourceManager.GetString("MK8_BOOTSTRAP_MSG", resourceCulture); }
        }

        internal static string SS_MISSING_KERNEL_MESSAGE {
            get { return ResourceManager.GetString("SS_MISSING_KERNEL_MESSAGE", resourceCulture); }
        }

        internal static string MK8_RESTART_MESSAGE {
            get { return ResourceManager.GetString("MK8_RESTART_MESSAGE", resourceCulture); }
        }

        internal static string MK6_PC_CON_MSG {
            get { return ResourceManager.GetString("MK6_PC_CON_MSG", resourceCulture); }
        }

        internal static System.Drawing.Bitmap Busy {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Busy", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap BigTick {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("BigTick", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap OptionsIcon {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("OptionsIcon", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap HelpIcon {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("HelpIcon", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap BraraZo {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("BraraZo", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap English_UK {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("English_UK", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap France {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("France", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap Netherlands {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Netherlands", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap Germany {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Germany", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap Spain {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Spain", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap Italy {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Italy", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap Poland {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Poland", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap Portugal {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Portugal", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap China {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("China", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap Russian_Federation {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Russian_Federation", resourceCulture))); }
        }
    }
}
