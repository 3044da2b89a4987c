using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
                // Modules arrive through their own event and are kept here as text; messages are
                // collected until the upload completes or the device is reported missing.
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
            // Points the USB search at a path that does not exist, so no device is found.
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
                // The state must show the kernel, the base file, no .scc file, one history line,
                // the clock set and a test count of zero.
                Assert.Contains("\"kernel\": {\"writer\": 1024, \"length\": 1300", state);
                Assert.Contains("\"dev0/BASE/base.bin\": 700", state);
                Assert.DoesNotContain(".scc", state);
                Assert.Contains("\"history\": [\"V5_20 5.20 2/1/2010 12:0\"]", state);
                Assert.Contains("\"clock_set\": true", state);
                Assert.Contains("\"tests\": 0", state);
            }
        }

        /// <summary>
        /// Finds the device, browses a package built for the devices named, lists and extracts it,
        /// then runs the download.
        /// </summary>
        private static string UpgradeFromPackage(string package, string devices, bool backup, bool format = false, bool setRtc = false)
        {
            Upgrade_Utility.DeviceInterface device = new Upgrade_Utility.DeviceInterface();
            // The device is found first, waiting for the upload-complete message, before any
            // package work starts.
            UpgradeJobs.Messages(device, () => device.FindUSBDevice(), "E_UPLOADCOMPLETE");
            FileInterface file = new FileInterface();
            file.RemoveAllUpgrades();
            Assert.True(file.CopyFileToLocalDirectory(UpgradeJobs.MakePackage(package, devices, backup)));
            Assert.True(file.GetUpgradeFiles());
            Assert.Contains(package, FileInterface.UpgradeList);
            Assert.True(file.GetLocalUpgrade(package));
            // DownloadKernel is expected to be set only when the package was built without a
            // backup.
            Assert.Equal(!backup, FileInterface.DownloadKernel);
            string result = UpgradeJobs.RunDownload(FileInterface.DownloadKernel, format, setRtc);
            file.RemoveAllUpgrades();
            return result;
        }

        /// <summary>
        /// A package with kernel, upgraded with format and clock.
        /// </summary>
        public static string LocalUpgrade()
        {
            // Asks for format and clock setting, the two flags the other upgrades leave off.
            return UpgradeFromPackage("MicroLoop_Mk6.mdu", "MicroLoop Mk6", false, true, true);
        }

        /// <summary>
        /// Questions the download asked; each is answered with Yes (or OK), as a user retrying would.
        /// </summary>
        private static int s_questions;

        public static string RetriedUpgrade()
        {
            // Each message box the download shows is answered by the helper and counted here.
            // Because each Isolated run gets a new domain, the static counter starts at zero.
            DeviceJobTests.AnswerMessageBoxes(() => s_questions++);
            // Reports "questions" if at least one box was answered, so the test can tell that the
            // retry passed through a question.
            return UpgradeFromPackage("MicroLoop_Mk6.mdu", "MicroLoop Mk6", true) + " after " + (s_questions > 0 ? "questions" : "none");
        }

        [Fact]
        public void UpgradeInterruptedByTheDeviceIsRetriedToCompletion()
        {
            using (DeviceStandIn standIn = new DeviceStandIn("MicroLoop V5.10", "--stop-at PT_DOWNLOAD_FILE --resume-after 5"))
            {
                Assert.Equal("Upgrade Complete after questions", Isolated.Run(typeof(UpgradeDeviceTests), "RetriedUpgrade"));
                Assert.Contains("\"dev0/BASE/base.bin\": 700", standIn.State);
            }
        }

        public static string Mk8Upgrade()
        {
            return UpgradeFromPackage("MicroLab_Mk8.mdu", "MicroLab Mk8", false);
        }

        [Fact]
        public void Mk8UpgradeSendsKernelFilesAndHistory()
        {
            using (DeviceStandIn standIn = new DeviceStandIn("MicroLab mk8 V2.40"))
            {
                Assert.Equal("Upgrade Complete", Isolated.Run(typeof(UpgradeDeviceTests), "Mk8Upgrade"));
                Assert.Contains("\"kernel\": {\"writer\": 1024, \"length\": 1300", standIn.State);
                Assert.Contains("\"history\": [\"V5_20 5.20 2/1/2010 12:0\"]", standIn.State);
                Assert.Contains("\"dev0/SPIRO/spiro.txt\": 22", standIn.State);
            }
        }

        public static string CancelledSearch()
        {
            Upgrade_Utility.DeviceInterface device = new Upgrade_Utility.DeviceInterface();
            return string.Join(",", UpgradeJobs.Messages(device, () =>
            {
                // Starts a full search, lets it run for 300 ms, then cancels it; the wait ends on
                // the cancelled message or on either search result.
                device.FullDeviceSearch();
                System.Threading.Thread.Sleep(300);
                device.CancelDeviceSearch();
            }, "E_SEARCHCANCELLED", "Device Not Connected", "Compatible"));
        }

        [Fact]
        public void SearchCanBeCancelled()
        {
            using (new DeviceStandIn("MicroLoop V5.10", "--stop-after 0"))
            {
                Assert.Contains("E_SEARCHCANCELLED", Isolated.Run(typeof(UpgradeDeviceTests), "CancelledSearch"));
            }
        }

        public static string ManualDeviceThenUpgrade()
        {
            // Development mode is switched on before the dialog is built, and the dialog's model
            // and port are filled in and accepted as soon as it is shown.
            UpgradeUtilityDlg.DevelopmentMode = true;
            DeviceDetailsDlg dialog = new DeviceDetailsDlg();
            FenvoRoLibraryTests.WhenShown<DeviceDetailsDlg>(d =>
            {
                d.ModelCombo.SelectedItem = "MicroLoop Mk6";
                d.PortCombo.Text = "USB";
                ((System.Windows.Forms.Button)d.AcceptButton).PerformClick();
            });
            Assert.Equal(System.Windows.Forms.DialogResult.OK, dialog.ShowDialog());
            Upgrade_Utility.DeviceInterface device = new Upgrade_Utility.DeviceInterface();
            // The modules and history are read after "Compatible"; the upgrade starts once they are in.
            Assert.Contains("Compatible", UpgradeJobs.Messages(device, () => device.ManualDeviceSet(), "E_UPLOADCOMPLETE", "Device Not Connected"));
            FileInterface file = new FileInterface();
            file.RemoveAllUpgrades();
            // The package names a different device and is built with a backup, yet the job expects
            // the download to complete for the device set by hand.
            Assert.True(file.CopyFileToLocalDirectory(UpgradeJobs.MakePackage("Any.mdu", "Some Other Device", true)));
            Assert.True(file.GetLocalUpgrade("Any.mdu"));
            string result = UpgradeJobs.RunDownload(FileInterface.DownloadKernel, false, false);
            file.RemoveAllUpgrades();
            return result;
        }

        [Fact]
        public void DevelopModeSetsTheDeviceByHandAndUpgradesIt()
        {
            using (DeviceStandIn standIn = new DeviceStandIn("MicroLoop V5.10"))
            {
                Assert.Equal("Upgrade Complete", Isolated.Run(typeof(UpgradeDeviceTests), "ManualDeviceThenUpgrade"));
                Assert.Contains("\"dev0/BASE/base.bin\": 700", standIn.State);
            }
        }
    }
}
