using System;

namespace Device
{
    /// <summary>
    /// MicroLab Mk6 handler. It only differs from FenvoRo in its capabilities and the details it
    /// reports.
    /// </summary>
    class MicroLabMk6 : FenvoRo
    {
        public override ulong GetCapabilities()
        {
            // The same fixed capability bit mask as the MicroLoop Mk6.
            return 262379ul;
        }

        public override object[] DeviceDetails(string firmwareVersion)
        {
            return new object[] { DeviceFactory.EDeviceType.DT_MICROLAB, "MicroLab Mk6", firmwareVersion.TrimEnd(new[] { ']' }) };
        }
    }
}
