using System;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace Upgrade_Utility
{
    /// <summary>
    /// Texts, folders and helpers shared by the Upgrade Utility's screens.
    /// </summary>
    internal static class UpgradeUtilities
    {
        internal const string BROWSE_TEXT = "Browse...";
        internal const string DEVICE_SEARCH_PROGRESS = "Searching for a device...";
        internal const string DOWNLOADING_INTERNET_UPGRADE = "Downloading the upgrade from the internet...";
        internal const string DOWNLOADING_UPGRADE_SUCCESSFUL = "The upgrade was downloaded.";
        internal const string FAILED_INTERNET_DOWNLOAD = "The list of internet upgrades could not be downloaded. Do you want to try again?";
        internal const string FORMAT_UNIT_MSG = "Formatting erases every test stored on the device. Do you want to go on?";
        internal const string INTERNET_FILE_DOWNLOAD_ERROR = "The upgrade could not be downloaded.";
        internal const string UNZIPPING_UPGRADE_FILE = "Unpacking the upgrade file...";
        internal const string UNZIPPING_UPGRADE_FILE_ERROR = "The upgrade file could not be unpacked.";
        internal const string UPGRADE_FILE_SUCCESSFULLY_UNZIPPED = "The upgrade file was unpacked.";

        /// <summary>
        /// The folder the upgrade packages are unpacked into; it is deleted with everything in it.
        /// </summary>
        internal static readonly string TEMP_DIRECTORY_PATH = Path.Combine(Path.GetTempPath(), "UpgradeUtility");

        /// <summary>
        /// The folder that keeps the upgrade packages (*.mdu) on this computer.
        /// </summary>
        internal static readonly string UPGRADE_DIRECTORY_PATH = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvoRo", "Upgrade Utility", "Upgrades");

        internal static string GetLocalDirectoryPath()
        {
            Directory.CreateDirectory(UPGRADE_DIRECTORY_PATH);
            return UPGRADE_DIRECTORY_PATH;
        }

        /// <summary>
        /// The upgrade site: the page that lists the packages, and the folder they are in.
        /// </summary>
        internal static string GetInternetURL()
        {
            return Properties.Settings.Default.UpgradeSiteUrl;
        }

        /// <summary>
        /// The name the upgrade packages give the connected device.
        /// </summary>
        internal static string ConfigureDevName()
        {
            string name = DeviceInterface.DeviceName ?? string.Empty;
            if (name.Contains("SpiroUSB"))
            {
                return "SpiroUSB";
            }
            if (name.Equals("PulseTrace 1000"))
            {
                return "pulsetrace 1000";
            }
            if (name.Equals("Pulse Trace 2"))
            {
                return "PCA2";
            }
            return name;
        }

        /// <summary>
        /// A description line ready for a label: without the NULs of its read buffer and the
        /// surrounding blanks.
        /// </summary>
        internal static string FormatString(string text)
        {
            return (text ?? string.Empty).Replace("\0", string.Empty).Trim();
        }

        /// <summary>
        /// "d/m/yyyy" as the device history gives it, shown as a short date.
        /// </summary>
        internal static string FormatDate(string date)
        {
            DateTime value;
            if (DateTime.TryParseExact(date, "d/M/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            {
                return value.ToShortDateString();
            }
            return date;
        }

        /// <summary>
        /// "h:m" as the device history gives it, shown as "hh:mm".
        /// </summary>
        internal static string FormatTime(string time)
        {
            DateTime value;
            if (DateTime.TryParseExact(time, "H:m", CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            {
                return value.ToString("HH:mm", CultureInfo.InvariantCulture);
            }
            return time;
        }

        /// <summary>
        /// The picture of a device model. No model pictures ship, so every model gets a blank
        /// placeholder.
        /// </summary>
        internal static Image ShowDevicePicture(string deviceName)
        {
            return new Bitmap(116, 127);
        }
    }
}
