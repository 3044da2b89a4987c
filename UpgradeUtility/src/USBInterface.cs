using System;
using System.Management;
using FenvoRo.WindowsForms.ErrorReporting;

namespace Upgrade_Utility
{
    /// <summary>
    /// Looks for a known device among the USB devices the system lists (WMI). Where WMI is not
    /// available (under Mono) no device is found.
    /// </summary>
    internal class USBInterface
    {
        /// <summary>
        /// The first device in WMI's order whose name contains a model name fills in
        /// DeviceInterface and ends the search.
        /// </summary>
        internal bool SearchUsbDeviceList()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT Name FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB%'"))
                {
                    foreach (ManagementBaseObject entity in searcher.Get())
                    {
                        // A missing Name becomes an empty string, which contains no non-empty
                        // model name.
                        string name = Convert.ToString(entity["Name"]);
                        foreach (string model in DeviceDetailsDlg.MODEL_NAMES)
                        {
                            if (name.IndexOf(model, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                DeviceInterface.DeviceName = model;
                                DeviceInterface.Port = "USB";
                                return true;
                            }
                        }
                    }
                }
            }
            catch (NotImplementedException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure is logged and gives false, as no match does.
                ExceptionReporter.LogException("USB device list", ex);
            }
            return false;
        }
    }
}
