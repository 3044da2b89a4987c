/*
 * Carries a device name and port as one object, so ManualDeviceSet in DeviceInterface can pass
 * both to the RunManually worker thread through the single object argument of Thread.Start. Both
 * values are stored exactly as given.
 */
namespace Upgrade_Utility
{
    class DeviceDetails
    {
        #region Variables

        private string _deviceName;
        private string _port;

        #endregion

        #region Properties

        internal string DeviceName
        {
            get { return _deviceName; }
            set { _deviceName = value; }
        }

        internal string Port
        {
            get { return _port; }
            set { _port = value; }
        }     

        #endregion

        /// <summary>
        ///  Device connection details.
        /// </summary>
        /// <param name="deviceName"></param>
        /// <param name="port"></param>
        public DeviceDetails(string deviceName, string port)
        {
            DeviceName = deviceName;
            Port = port;
        }
    }
}
