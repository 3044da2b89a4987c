/*
 * Overrides the base device to report this model's 64-bit capability mask and its identifying
 * details. The mask starts from fixed flags and adds more per installed option and device version.
 */
using System;

namespace Device
{
	class MicroLoopMk8 : FenvoRoMk8
	{
		override public UInt64 GetCapabilities()
		{
			UInt64 capabilities = (UInt64)EDeviceCapabilities.DC_SENSOR_AIRWAY |
				(UInt64)EDeviceCapabilities.DC_DERIVED_I2E |
				(UInt64)EDeviceCapabilities.DC_DERIVED_FRC;

			if (IsSpirometryInstalled)
				capabilities |= (UInt64)(EDeviceCapabilities.DC_SENSOR_PNEUMO |
					EDeviceCapabilities.DC_DERIVED_FORCED |
					EDeviceCapabilities.DC_DERIVED_FORCED_EX);

			if (IsMVVInstalled)
				capabilities |= (UInt64)EDeviceCapabilities.DC_DERIVED_MVV;

			// The pleth-derived FRC flag is added only when the device version is at least the
			// shared version constant.
			if (FenvoRo.DeviceVersion >= FenvoRo.VERSION)
				capabilities |= (UInt64)EDeviceCapabilities.DC_DERIVED_FRC_PLETH;

			return capabilities;
		}

		override public object[] DeviceDetails(string firmwareVersion)
		{
			// TrimEnd strips every trailing ']', so "2.1]" becomes "2.1".
			object[] deviceDetails = { DeviceFactory.EDeviceType.DT_MICROLOOP_MK8, "MicroLoop Mk8", firmwareVersion.TrimEnd(']') };
			return deviceDetails;
		}
	}
}
