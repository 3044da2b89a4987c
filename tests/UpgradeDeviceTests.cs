using System;
using System.Collections.Generic;
using System.IO;
using Upgrade_Utility;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Upgrade Utility's device jobs, through its own classes down to the device stand-in.
    /// </summary>
    [Collection("Device")]
    public class UpgradeDeviceTests
    {
        [Fact]
        public void FindsTheDeviceWithItsModulesAndHistory()
        {
            using (new DeviceStandIn("MicroLoop V5.10"))
            {
                Upgrade_Utility.DeviceInterface device = new Upgrade_Utility.DeviceInterface();
                string modules = null;
                device.InstalledModules += (s, e) => modules = e.ToString();
                List<string> messages = UpgradeJobs.Messages(device, () => device.FindUSBDevice(), "E_UPLOADCOMPLETE", "Device Not Connected");
                Assert.Contains("Compatible", messages);
                Assert.Equal("MicroLoop Mk6", Upgrade_Utility.DeviceInterface.DeviceName);
                Assert.Equal("[510MicroLoop_Mk6][110Spirometry]", modules);
            }
        }

        [Fact]
        public void NoDeviceIsReportedNotConnected()
        {
            Environment.SetEnvironmentVariable("DEVICE_USB_PATH", "/nonexistent/usb");
            Upgrade_Utility.DeviceInterface device = new Upgrade_Utility.DeviceInterface();
            Assert.Contains("Device Not Connected", UpgradeJobs.Messages(device, () => device.FindUSBDevice(), "Device Not Connected", "Compatible"));
        }

        [Fact]
        public void LocalUpgradeSendsKernelFormatClockModulesAndHistory()
        {
            using (DeviceStandIn standIn = new DeviceStandIn("MicroLoop V5.10"))
            {
                Assert.Equal("Upgrade Complete", Isolated.Run(typeof(UpgradeDeviceTests), "LocalUpgrade"));
                string state = standIn.State;
                Assert.Contains("\"kernel\": {\"writer\": 1024, \"length\": 1300", state);
                Assert.Contains("\"dev0/BASE/base.bin\": 700", state);
                Assert.DoesNotContain(".scc", state);
                Assert.Contains("\"history\": [\"V5_20 5.20 2/1/2010 12:0\"]", state);
                Assert.Contains("\"clock_set\": true", state);
                Assert.Contains("\"tests\": 0", state);
            }
        }

        /// <summary>
        /// Browse a package, list and extract it, then run the download with format and clock.
        /// </summary>
        public static string LocalUpgrade()
        {
            Upgrade_Utility.DeviceInterface device = new Upgrade_Utility.DeviceInterface();
            UpgradeJobs.Messages(device, () => device.FindUSBDevice(), "E_UPLOADCOMPLETE");
            FileInterface file = new FileInterface();
            file.RemoveAllUpgrades();
            Assert.True(file.CopyFileToLocalDirectory(UpgradeJobs.MakePackage("MicroLoop_Mk6.mdu", "MicroLoop Mk6", false)));
            Assert.True(file.GetUpgradeFiles());
            Assert.Contains("MicroLoop_Mk6.mdu", FileInterface.UpgradeList);
            Assert.True(file.GetLocalUpgrade("MicroLoop_Mk6.mdu"));
            Assert.True(FileInterface.DownloadKernel);
            string result = UpgradeJobs.RunDownload(FileInterface.DownloadKernel, true, true);
            file.RemoveAllUpgrades();
            return result;
        }
    }
}
