/*
 * Identifies a PulseTrace 1000: it reports only USB ring support and returns its type, name and
 * firmware string with trailing ']' characters removed.
 */
using System;

namespace Device
{
	internal class MMPulseTrace1000 : FenvoRo
	{
		public override UInt64 GetCapabilities()
		{
			return (UInt32)EDeviceCapabilities.DC_SUPPORTS_USBRING;
		}
		public override object[] DeviceDetails(string firmwareVersion)
		{
			object[] details = {DeviceFactory.EDeviceType.DT_PULSE_TRACE_1000, "PulseTrace 1000", 
				                firmwareVersion.TrimEnd(']')};
			return details;
		}
	}
}
