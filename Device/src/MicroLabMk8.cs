using System;

namespace Device
{
	/// <summary>
	/// MicroLab Mk8 handler. It only differs from FenvoRoMk8 in its capabilities and the details it
	/// reports.
	/// </summary>
	internal class MicroLabMk8 : FenvoRoMk8
	{
		public override UInt64 GetCapabilities()
		{
			UInt64 capabilities = 65536 + 262144 + 4096 + 128 + 2 + 1;
			// Optional bits depend on which modules the device reports as installed and on its
			// firmware version.
			if (FenvoRoMk8.IsSpirometryInstalled) capabilities |= 8 + 16 + 32 + 64;
			if (FenvoRoMk8.IsMVVInstalled) capabilities |= 256 * 64;
			if (FenvoRo.DeviceVersion >= FenvoRo.VERSION) capabilities |= 256 * 32;
			
			return capabilities;
		}

		public override object[] DeviceDetails(String firmwareVersion)
		{
			object[] deviceDetails =
			{
				DeviceFactory.EDeviceType.DT_MICROLAB_MK8,
				"MicroLab Mk8",
				firmwareVersion.TrimEnd(new char[] {']'})
			};
			return deviceDetails;
		}
	}
}
