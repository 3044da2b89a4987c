/*
 * Describes one device model by overriding two members of its FenvoRo base: a fixed capabilities
 * value and a details array built from the firmware string.
 */
using System;
using System.Windows.Forms;

namespace Device
{
    /// <summary>
    /// 
    /// </summary>

    class MicroLoopMk6 : FenvoRo
    {
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public override ulong GetCapabilities()
        {
            // The same value is returned on every call, whatever the connected unit reports.
            return 262379ul;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="firmwareVersion"></param>
        /// <returns></returns>
        public override object[] DeviceDetails(string firmwareVersion)
        {
            // The array order is type, name, firmware. For example, "1.05]" becomes "1.05".
            object[] tmp = new object[] { DeviceFactory.EDeviceType.DT_MICROLOOP, "MicroLoop Mk6", firmwareVersion.TrimEnd(new[] { ']' }).TrimEnd(new[] { ']' }) };
            return tmp;
        }
    }
}
