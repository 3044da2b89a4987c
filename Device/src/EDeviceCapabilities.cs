using System;

namespace Device
{
    /// <summary>
    /// Capabilities of the newer models, named after their sensors and derived parameters. Each
    /// one stands for the DeviceFactory.DEV_* bits that the library serves for it, so a value
    /// built from them is tested against DEV_* like any other capability mask.
    /// </summary>
    [Flags]
    enum EDeviceCapabilities : uint
    {
        DC_SENSOR_AIRWAY = DeviceFactory.DEV_SUPPORT_UPLOADNEW | DeviceFactory.DEV_SUPPORT_UPLOADALL | DeviceFactory.DEV_SUPPORT_CALIB_CHECK,
        DC_DERIVED_I2E = DeviceFactory.DEV_SUPPORT_TODAYLIST | DeviceFactory.DEV_SUPPORT_CLOCK_SYNC,
        DC_DERIVED_FRC = DeviceFactory.DEV_SUPPORT_UPGRADE_UTILITY,
        DC_SENSOR_PNEUMO = DeviceFactory.DEV_SUPPORT_FORCED_TESTS,
        DC_DERIVED_FORCED = DeviceFactory.DEV_SUPPORT_TIDAL,
        DC_DERIVED_FORCED_EX = DeviceFactory.DEV_SUPPORT_EVC | DeviceFactory.DEV_SUPPORT_IVC,
        DC_DERIVED_MVV = DeviceFactory.DEV_SUPPORT_MVV,
        DC_DERIVED_FRC_PLETH = DeviceFactory.DEV_SUPPORT_UPLOAD_SINGLE_PATIENT,
        // The USB ring models are upgraded through the Upgrade Utility.
        DC_SUPPORTS_USBRING = DeviceFactory.DEV_SUPPORT_UPGRADE_UTILITY
    }

    /// <summary>
    /// Test requests sent to the device when a live test or a calibration check starts.
    /// </summary>
    enum TestType
    {
        VC_TEST = 1,
        // The calibration check is a forced manoeuvre (request 3), read without the FVC curve.
        LIVE_NOFVC_TEST = 3
    }
}
