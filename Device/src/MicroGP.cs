/*
 * Describes one device kind, reporting its type, display name and cleaned firmware version, plus a
 * fixed capability mask.
 */
using System;

namespace Device
{
	internal class MicroGP : FenvoRo
	{
		public override object[] DeviceDetails(string firmwareVersion)
		{
			object[] details = new object[]{DeviceFactory.EDeviceType.DT_MICROGP, "MicroGP", 
												firmwareVersion.TrimEnd('\x5D')};
			return details;
		} //DeviceDetails()

		public override ulong GetCapabilities()
		{
			ulong capabilities = 168;
			return capabilities;
		}
	} //class MicroGP
} //namespace Device
