/*
 * Drives a device through Device.DeviceFactory: a full or USB-only search, choosing a device by
 * hand, reading capabilities, installed modules and version history, and downloading upgrade
 * files. Searches, manual selection and downloads each start a new Thread and return at once, so
 * results reach callers only through the events, mostly DeviceMessage carrying strings such as
 * "Compatible", "Not Compatible", "Device Not Connected" and "E_ERROR". The constructor wires the
 * factory's events to handlers that log, forward unchanged, or, on a connection message, update
 * the static port, name and device type. Because those values are static, all instances share
 * them, and later searches and upgrades reuse them.
 */
using System;
using FenvoRo.WindowsForms.ErrorReporting;
using Device;
using System.IO;
using System.Threading;

namespace Upgrade_Utility
{
    class DeviceInterface
    {
        #region Variables

        /// <summary>
        /// Static and shared by all instances; starts as "USB", is overwritten by the port field of
        /// each "Device Connected" message, and is passed to every full search.
        /// </summary>
        private static string _port = "USB";
        private static string _deviceName;
        private string _serialNumber;

        /// <summary>
        /// Set only by ManualDeviceSet; DownloadUpgradeFiles copies its value into the upgrade
        /// configuration, and that copy makes SendUpgradeFiles take the manual branch.
        /// </summary>
        private static bool _doSetDeviceManually = false;

        /// <summary>
        /// Device type given to a full search; starts at the enum's default value and is replaced
        /// by the numeric type in each "Device Connected" message.
        /// </summary>
        private static Device.DeviceFactory.EDeviceType _device = default(Device.DeviceFactory.EDeviceType);

        // Capability flag for installed modules and version history support
        private const ulong ModulesAndHistoryCapability = 0x40000;
     
        /// <summary>
        /// One factory per instance; its events are wired in the constructor, and its SerialNumber
        /// is read after a compatible search or a successful manual set.
        /// </summary>
        private Device.DeviceFactory _deviceFactory = new Device.DeviceFactory();

        #endregion

        #region Properties

        /// <summary>
        /// Static, so the value set here is what ManualDeviceSet snapshots and what a manual
        /// upgrade passes to SetDeviceManually; a "Device Connected" message also overwrites it.
        /// </summary>
        internal static string DeviceName
        {
            get { return _deviceName; }
            set { _deviceName = value; }
        }

        internal static string Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// Read-only and null until a compatible search or a successful manual set copies the
        /// factory's serial number as text.
        /// </summary>
        internal string SerialNumber
        {
            get { return _serialNumber; }
        }

        /// <summary>
        /// Becomes true once ManualDeviceSet runs on any instance, and no shown code sets it back.
        /// </summary>
        internal static bool DoSetDeviceManually
        {
            get { return _doSetDeviceManually; }
        }

        #endregion
            
            #region Events

        // Generic device message
        internal event EventHandler<EventArgs> DeviceMessage;             

        /// <summary>
        /// Runs subscribers on the calling thread; the worker methods below call it from their
        /// background thread, so handlers run there.
        /// </summary>
        protected virtual void OnDeviceMessage(EventArgs e)
        {
            if (DeviceMessage != null)
            {
                DeviceMessage(this, e);
            }
        }

        // Kernel file segments
        internal event EventHandler<EventArgs> NumberOfKernelFileSegments;

        protected virtual void OnNumberOfKernelFileSegments(EventArgs e)
        {
            if (NumberOfKernelFileSegments != null)
            {
                NumberOfKernelFileSegments(this, e);
            }
        }

        // Module File
        internal event EventHandler<EventArgs> NumberOfModuleFiles;

        protected virtual void OnNumberOfModuleFiles(EventArgs e)
        {
            if (NumberOfModuleFiles != null)
            {
                NumberOfModuleFiles(this, e);
            }
        }

        // Module File Segments
        internal event EventHandler<EventArgs> NumberOfModuleFileSegments;

        protected virtual void OnNumberOfModuleFileSegments(EventArgs e)
        {
            if (NumberOfModuleFileSegments != null)
            {
                NumberOfModuleFileSegments(this, e);
            }
        }

        // Version History       
        internal event EventHandler<EventArgs> VersionHistory;

        protected virtual void OnVersionHistory(EventArgs e)
        {
            if (VersionHistory != null)
            {
                VersionHistory(this, e);
            }
        }

        // Installed Modules       
        internal event EventHandler<EventArgs> InstalledModules;

        protected virtual void OnInstalledModules(EventArgs e)
        {
            if (InstalledModules != null)
            {
                InstalledModules(this, e);
            }
        }

        // Device Search        
        internal event EventHandler<EventArgs> DeviceSearch;

        protected virtual void OnDeviceSearch(EventArgs e)
        {
            if (DeviceSearch != null)
            {
                DeviceSearch(this, e);
            }
        }

        #endregion

        /// <summary>
        /// Subscribes to all nine factory events before any search or download can be started, so
        /// factory messages from those calls reach the handlers at the end of the class.
        /// </summary>
        public DeviceInterface()
        {
            _deviceFactory.OnCommsMsgEvent += new EventHandler<EventArgs>(_deviceFactory_OnCommsMsgEvent);
            _deviceFactory.OnDevConEvent += new EventHandler<EventArgs>(_deviceFactory_OnDevConEvent);
            _deviceFactory.OnDevSearchEvent += new EventHandler<EventArgs>(_deviceFactory_OnDevSearchEvent);
            _deviceFactory.OnNumFileSegments += new EventHandler<EventArgs>(_devFactory_OnNumKernelFileSegments);
            _deviceFactory.OnNumModuleFile += new EventHandler<EventArgs>(_devFactory_OnNumModuleFile);
            _deviceFactory.OnNumModuleFileSegments += new EventHandler<EventArgs>(_devFactory_OnNumModuleFileSegments);
            _deviceFactory.OnVersionHistoryEvent += new EventHandler<EventArgs>(_deviceFactory_OnVersionHistoryEvent);
            _deviceFactory.OnInstalledModulesEvent += new EventHandler<EventArgs>(_deviceFactory_OnInstalledModulesEvent);
            _deviceFactory.OnCurrentFileName += new EventHandler<EventArgs>(_deviceFactory_OnCurrentFileName);
        }

        #region Device Factory Functions

        /// <summary>
        ///  Search all device types for a connection.
        /// </summary>
        /// <returns></returns>
        private bool IsDeviceConnected()
        {
            try
            {
                LogFile.AppendLogFile("DeviceInterface: Begin full device search");
                // Uses the shared _device and _port, so the first full search uses the default
                // type and "USB", and later searches reuse the last connected values. Any non-null
                // result counts as connected; exceptions are reported and become false.
                return _deviceFactory.IsDeviceConnected(_device, _port) != null;
            }
            catch (Exception ex)
            {
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
                return false;
            }
        }

        private void ModulesAndHistory()
        {
            try
            {
                // Exceptions are rethrown to RetrieveModulesAndHistory, which only logs them.
                _deviceFactory.GetModulesAndHistory();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private ulong GetCapabilities()
        {
            try
            {
                // A static call on the factory type, not on the instance; a failure propagates to
                // the search methods, which report it and raise "E_ERROR".
                return Device.DeviceFactory.GetCapabilities();
            }
            catch (Exception ex)
            {                
                throw ex;
            }
        }       

        private bool SearchUSB()
        {
            try
            {
                // Any non-null result means a USB device was found; exceptions are reported and
                // become false, so RunUSBSearch raises no message.
                return _deviceFactory.SearchUSB() != null;
            }
            catch (Exception ex)
            {
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
                return false;
            }
        }

        private void DownloadUpgrade(bool isKernelDownloaded, bool formatDevice, bool setRTC, string pathToUpgrade)
        {
            try
            {
                // Exceptions propagate to SendUpgradeFiles, which reports them and raises
                // "E_ERROR".
                _deviceFactory.DownloadUpgradeFiles(isKernelDownloaded, formatDevice, setRTC, pathToUpgrade);
            }
            catch (Exception ex)
            {                
                throw ex;
            }
        }

        private void SetVersionHistory()
        {
            try
            {
                // Keyword, number and date are read from FileInterface at this moment, so they
                // must already describe the upgrade when SendUpgradeFiles runs; every branch sends
                // them before the download.
                _deviceFactory.SetVersionHistory(FileInterface.UpgradeVersionKeyword, FileInterface.UpgradeVersionNumber, FileInterface.UpgradeVersionDate);
            }
            catch (Exception ex)
            {                
                throw ex;
            }                     
        }

        private void CancelSearch()
        {
            try
            {
                // Exceptions propagate through CancelDeviceSearch to its caller.
                _deviceFactory.SearchCancel();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private bool SetDeviceManually(string sDeviceName, string sPort)
        {
            try
            {
                // Returns the factory's result; exceptions are reported and become false.
                // RunManually then raises "Device Not Connected", while SendUpgradeFiles skips the
                // upgrade with no message of its own.
                return _deviceFactory.SetDeviceManually(sDeviceName, sPort);
            }
            catch (Exception ex)
            {
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
                return false;
            }
        }
        #endregion

        #region Internal Device Functions      
      
        /// <summary>
        ///  Start a thread to search for a device.  If an instrument is found retreive capabilities, installed modules and history.
        /// </summary>
        /// <returns></returns>
        internal bool FullDeviceSearch()
        {
            try
            {
                // Returns true as soon as the thread starts; the search outcome arrives later
                // through DeviceMessage, never through this return value.
                Thread senderThread = new Thread(RunDeviceSearch);
                senderThread.Start();
                
                return true;
            }
            catch (Exception ex)
            {
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
                return false;
            }
        }

        private void RunDeviceSearch()
        {
            // Runs on its own thread: full search, then a capability check. Only a compatible
            // device has its serial number read and its modules and history requested before
            // "Compatible" is raised; if no device is found, nothing is raised here.
            try
            {
                // Run device search
                if (IsDeviceConnected())
                {
                    // Stays 0 if GetCapabilities throws, so the bit test below fails and "Not
                    // Compatible" follows "E_ERROR". The test keeps only the
                    // ModulesAndHistoryCapability bit: 0x40001 & 0x40000 = 0x40000 passes, and
                    // 0x3FFFF & 0x40000 = 0 fails.
                    ulong deviceCapabilities = 0;

                    // Get device capabilities
                    try
                    {
                        deviceCapabilities = GetCapabilities();
                    }
                    catch (Exception ex)
                    {
                        ExceptionReporter.ReportAndLogException(ex.Message, new Exception(ex.ToString()));
                        OnDeviceMessage(new MessageEventArgs("E_ERROR"));                                                                       
                    }

                    // Check device compatible
                    if ((deviceCapabilities & ModulesAndHistoryCapability) == ModulesAndHistoryCapability)
                    {
                        // Get serial number
                        _serialNumber = _deviceFactory.SerialNumber.ToString();

                        // Get modules and history
                        RetrieveModulesAndHistory();
 
                        // Device is compatible with upgrade utility
                        OnDeviceMessage(new MessageEventArgs("Compatible"));
                    }
                    else
                    {
                        // Device is not compatible with upgrade utility
                        OnDeviceMessage(new MessageEventArgs("Not Compatible"));
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
            }
        }

        private void RetrieveModulesAndHistory()
        {
            try
            {
                LogFile.AppendLogFile("DeviceInterface: Getting installed modules and version history");
                ModulesAndHistory();
            }
            catch (Exception ex)
            {
                // Logged only, not shown to the user and not rethrown, so the caller still raises
                // "Compatible" after a failure here.
                ExceptionReporter.LogException(new Exception(ex.ToString()));
            }
        }

        /// <summary>
        /// Start a thread to search for a USB device.
        /// </summary>
        /// <returns></returns>
        internal bool FindUSBDevice()
        {
            try
            {
                LogFile.AppendLogFile("DeviceInterface: Find USB device");

                // Like FullDeviceSearch but uses SearchUSB, so the shared _device and _port play
                // no part in this search.
                Thread searchThread = new Thread(RunUSBSearch);
                searchThread.Start();
                
                return true;
            }
            catch (Exception ex)
            {
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
                return false;
            }
        }

        private void RunUSBSearch()
        {                      
            // Run device search
            try
            {
                // Follows RunDeviceSearch step for step; only the search call and the capabilities
                // exception, reported directly instead of wrapped, differ.
                if (SearchUSB())
                {
                    ulong deviceCapabilities = 0;

                    // Get device capabilities
                    try
                    {
                        deviceCapabilities = GetCapabilities();
                    }
                    catch (Exception ex)
                    {
                        ExceptionReporter.ReportAndLogException(ex.Message, ex);
                        OnDeviceMessage(new MessageEventArgs("E_ERROR"));
                    }                  

                    // Check device compatible
                    if ((deviceCapabilities & ModulesAndHistoryCapability) == ModulesAndHistoryCapability)
                    {
                        // Get serial number
                        _serialNumber = _deviceFactory.SerialNumber.ToString();

                        // Get modules and history
                        RetrieveModulesAndHistory();

                        // Device is compatible with upgrade utility
                        OnDeviceMessage(new MessageEventArgs("Compatible"));
                    }
                    else
                    {
                        // Device is not compatible with upgrade utility
                        OnDeviceMessage(new MessageEventArgs("Not Compatible"));
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
            }
        }

        internal void DownloadUpgradeFiles(bool downloadKernel, bool formatDevice, bool setRTC, string pathToUpgrade, bool doDeviceSearch)
        {
            try
            {
                LogFile.AppendLogFile("DeviceInterface: Downloading upgrade files");
                Thread senderThread = new Thread(SendUpgradeFiles);
                // DoSetDeviceManually is copied now, so a manual set made after this call does not
                // change the branch the thread takes. An exception while starting the thread is
                // rethrown.
                senderThread.Start(new UpgradeConfiguration(downloadKernel, formatDevice, setRTC, pathToUpgrade, doDeviceSearch, DoSetDeviceManually));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void SendUpgradeFiles(object data)
        {
            // Three branches: a manual device set, a full search, or neither. Each then sends the
            // version history before downloading; if either step throws, the download is skipped
            // and "E_ERROR" is raised. Manual mode wins when DoDeviceSearch is also true.
            UpgradeConfiguration upgradeConfiguration = (UpgradeConfiguration)data;

            // Manually setting device
            if (upgradeConfiguration.SetDeviceManually)
            {
                // Uses the static DeviceName and Port as they are when the thread runs, not a
                // snapshot. If the set fails, nothing is downloaded and no message is raised here.
                if (SetDeviceManually(DeviceName, Port))
                {
                    try
                    {
                        SetVersionHistory();

                        DownloadUpgrade(
                            upgradeConfiguration.DownloadKernel,
                            upgradeConfiguration.FormatDevice,
                            upgradeConfiguration.SetRTC,
                            upgradeConfiguration.PathToUpgrade);
                    }
                    catch (Exception ex)
                    {
                        ExceptionReporter.ReportAndLogException(ex.Message, ex);
                        OnDeviceMessage(new MessageEventArgs("E_ERROR"));
                    }
                }
            }
            // Do device search before upgrade
            else if (!upgradeConfiguration.SetDeviceManually && upgradeConfiguration.DoDeviceSearch)
            {
                // A failed search downloads nothing and raises no message from this method.
                if (IsDeviceConnected())
                {
                    try
                    {
                        SetVersionHistory();

                        DownloadUpgrade(
                            upgradeConfiguration.DownloadKernel,
                            upgradeConfiguration.FormatDevice,
                            upgradeConfiguration.SetRTC,
                            upgradeConfiguration.PathToUpgrade);
                    }
                    catch (Exception ex)
                    {
                        ExceptionReporter.ReportAndLogException(ex.Message, ex);
                        OnDeviceMessage(new MessageEventArgs("E_ERROR"));
                    }
                }
            }
            // Deploying upgrade
            else
            {
                try
                {
                    // No search or manual set comes before the download in this branch.
                    SetVersionHistory();

                    DownloadUpgrade(
                         upgradeConfiguration.DownloadKernel,
                         upgradeConfiguration.FormatDevice,
                         upgradeConfiguration.SetRTC,
                         upgradeConfiguration.PathToUpgrade);
                }
                catch (Exception ex)
                {
                    ExceptionReporter.ReportAndLogException(ex.Message, ex);
                    OnDeviceMessage(new MessageEventArgs("E_ERROR"));
                }
            }
        }

        internal void CancelDeviceSearch()
        {
            try
            {
                LogFile.AppendLogFile("DeviceInterface: Cancelling device search");
                CancelSearch();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
                
        /// <summary>
        ///  Manually set a selected device.
        /// </summary>
        internal bool ManualDeviceSet()
        {
            // Set before the thread starts. Because the field is static, it affects later
            // DownloadUpgradeFiles calls made through any instance.
            _doSetDeviceManually = true;

            try
            {
                LogFile.AppendLogFile("DeviceInterface: Set Device Manually");

                Thread senderThread = new Thread(RunManually);
                // DeviceDetails snapshots the current static name and port, so changes to them
                // after this call do not affect this thread.
                senderThread.Start(new DeviceDetails(DeviceName, Port));

                return true;
            }
            catch (Exception ex)
            {
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
                return false;
            }                       
        }

        private void RunManually(object deviceDetails)
        {
            DeviceDetails details = (DeviceDetails)deviceDetails;

            // set device
            if (SetDeviceManually(details.DeviceName, details.Port))
            {
                // No capability check on this path: any successful manual set reads the serial
                // number, requests modules and history, and raises "Compatible".
                _serialNumber = _deviceFactory.SerialNumber.ToString();
                                
                RetrieveModulesAndHistory();

                OnDeviceMessage(new MessageEventArgs("Compatible"));
            }
            else
            {
                // Also raised when SetDeviceManually threw, because that exception is reported and
                // turned into false.
                OnDeviceMessage(new MessageEventArgs("Device Not Connected"));
            }
        }
        #endregion
           
        // Device Factory Event Handlers
        private void _deviceFactory_OnDevSearchEvent(object sender, EventArgs e)
        {
            // Logs the factory's message text, then raises DeviceSearch with null arguments, so
            // subscribers learn only that a search event happened.
            LogFile.AppendLogFile("DeviceInterface: " + e.ToString());
            OnDeviceSearch(null);
        }

        private void _deviceFactory_OnDevConEvent(object sender, EventArgs e)
        {
            // Device connected message recieved
            string[] details = e.ToString().Split(',');
            // Expects comma-separated text: status, port, name, numeric device type. For "Device
            // Connected,COM3,Dev1,2" the port becomes "COM3", the name "Dev1" and the device type
            // enum value 2, which later full searches and manual sets reuse. Any other first field
            // is ignored.
            switch (details[0])
            {
                case "Device Connected":
                    _port = details[1];                 
                    _deviceName = details[2];
                    // int.Parse throws on a non-numeric fourth field, and a message with fewer
                    // than four fields throws when indexed.
                    _device = (Device.DeviceFactory.EDeviceType)int.Parse(details[3]);
                    LogFile.AppendLogFile(string.Format("DeviceInterface: Device found - Name = {0}, Port = {1}", details[2], details[1]));
                    OnDeviceMessage(new MessageEventArgs("Device Connected"));
                    break;

                case "Device Not Connected":
                    LogFile.AppendLogFile("DeviceInterface: No device connected");
                    OnDeviceMessage(new MessageEventArgs("Device Not Connected"));                                 
                    break;
            }
        }

        // Comms errors
        private void _deviceFactory_OnCommsMsgEvent(object sender, EventArgs e)
        {
            // Passes the factory's args to DeviceMessage unchanged, whatever args type the factory
            // used.
            OnDeviceMessage(e);
        }

        // Upgrade file events
        private void _devFactory_OnNumModuleFile(object sender, EventArgs e)
        {
            // Forwarded unchanged with no logging, like the two segment counters below.
            OnNumberOfModuleFiles(e);
        }

        private void _devFactory_OnNumModuleFileSegments(object sender, EventArgs e)
        {
            OnNumberOfModuleFileSegments(e);
        }

        private void _devFactory_OnNumKernelFileSegments(object sender, EventArgs e)
        {
            OnNumberOfKernelFileSegments(e);
        }

        private void _deviceFactory_OnCurrentFileName(object sender, EventArgs e)
        {
            // Only logged; no event reaches callers for file names.
            LogFile.AppendLogFile(e.ToString());
        }

        private void _deviceFactory_OnInstalledModulesEvent(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(e.ToString()))
            {
                // Logged only when e.ToString() is non-empty, with trailing newlines trimmed from
                // the log line; subscribers get the original args either way.
                LogFile.AppendLogFile("DeviceInterface: Installed Modules = " + e.ToString().TrimEnd('\n'));
            }
           
            OnInstalledModules(e);
        }

        private void _deviceFactory_OnVersionHistoryEvent(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(e.ToString()))
            {
                // Same rule as installed modules: only non-empty text is logged, trailing newlines
                // are trimmed, and the args are forwarded unchanged.
                LogFile.AppendLogFile("DeviceInterface: Version History = " + e.ToString().TrimEnd('\n'));
            }
           
            OnVersionHistory(e);
        }
    }
}
