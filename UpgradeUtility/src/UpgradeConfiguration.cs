/*
 * Holds the options chosen for one upgrade run: whether to download the kernel, format the device,
 * set the RTC, search for a device or set it manually, and the path to the upgrade. All values are
 * fixed in the constructor and exposed only through read-only properties.
 */
namespace Upgrade_Utility
{
    class UpgradeConfiguration
    {
        private bool _downloadKernel,
                    _formatDevice,
                    _setRTC,

                    _doDeviceSearch,
                    _doSetDeviceManually;

        private string _pathToUpgrade;

        /// <summary>
        /// Mind the argument order: pathToUpgrade comes fourth, between setRTC and doDeviceSearch.
        /// </summary>
        public UpgradeConfiguration(bool downloadKernel, bool formatDevice, bool setRTC, string pathToUpgrade, bool doDeviceSearch, bool doSetDeviceManually)
        {
            _downloadKernel = downloadKernel;
            _formatDevice = formatDevice;
            _setRTC = setRTC;
            _pathToUpgrade = pathToUpgrade;

            _doDeviceSearch = doDeviceSearch;
            _doSetDeviceManually = doSetDeviceManually;
        }

        internal bool DownloadKernel
        {
            get { return _downloadKernel; }
        }

        internal bool FormatDevice
        {
            get { return _formatDevice; }
        }

        internal bool SetRTC
        {
            get { return _setRTC; }
        }

        internal string PathToUpgrade
        {
            get { return _pathToUpgrade; }
        }

        internal bool DoDeviceSearch
        {
            get { return _doDeviceSearch; }
        }

        internal bool SetDeviceManually
        {
            get { return _doSetDeviceManually; }
        }
    }
}
