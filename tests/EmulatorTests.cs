/*
 * Tests the device emulator with the EmulatedDevice.xml shipped in the Device folder. The file is
 * written beside the test program, where CheckForEmulatorFile and the factory look for it, and is
 * deleted in finally whatever the outcome. One factory is reused for upload, live test and
 * calibration through DeviceJobTests.Follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Device;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The device emulator: its data file beside the host program, and the jobs it replays.
    /// </summary>
    [Collection("Device")]
    public class EmulatorTests
    {
        private static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EmulatedDevice.xml");

        private static string ShippedFile()
        {
            // Script("x") is only used to find the stubs folder; the shipped file sits in the
            // Device folder next to it.
            return File.ReadAllText(Path.Combine(Path.GetDirectoryName(DeviceStandIn.Script("x")), "..", "Device", "EmulatedDevice.xml"));
        }

        /// <summary>
        /// Answers the factory's question "launch the emulator?" with Yes, as a user would.
        /// </summary>
        private static void PressYesWhenAsked()
        {
            // Polls up to 100 times at 100 ms, about ten seconds, for a form titled Spirometry PC
            // Software. It sets that form's DialogResult to Yes on the form's own thread, which
            // closes a modal form. If no such form appears, the thread simply ends.
            new Thread(() =>
            {
                for (int i = 0; i < 100; i++)
                {
                    Thread.Sleep(100);
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Spirometry PC Software");
                    if (box != null)
                    {
                        box.Invoke((MethodInvoker)(() => box.DialogResult = DialogResult.Yes));
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
        }

        [Fact]
        public void LoaderAcceptsTheShippedFileAndRefusesMismatchedCurves()
        {
            try
            {
                File.WriteAllText(FilePath, ShippedFile());
                Assert.True(EmulatedDevice.CheckForEmulatorFile());
                // Raising the declared count from 30 to 31 makes it disagree with the curve data,
                // and the loader must then refuse the file.
                File.WriteAllText(FilePath, ShippedFile().Replace("<NumberOfDataPoints>30<", "<NumberOfDataPoints>31<"));
                Assert.False(EmulatedDevice.CheckForEmulatorFile());
            }
            finally
            {
                File.Delete(FilePath);
            }
        }

        [Fact]
        public void EmulatorReplaysUploadLiveAndCalibration()
        {
            try
            {
                File.WriteAllText(FilePath, ShippedFile());
                DeviceFactory factory = new DeviceFactory();
                List<string> connected = new List<string>();
                factory.OnDevConEvent += (s, e) => connected.Add(e.ToString());
                // The answering thread starts before IsDeviceConnected, because that call asks the
                // question and waits for the reply.
                PressYesWhenAsked();
                Assert.NotNull(factory.IsDeviceConnected(DeviceFactory.EDeviceType.DT_MICROLOOP, "USB"));
                Assert.StartsWith("Device Connected,EMU,Emulator,13", connected[0]);

                List<string> upload = DeviceJobTests.Follow(factory, f => f.UploadAll(0), "message: E_UPLOADCOMPLETE");
                Assert.Contains("patients: 1", upload);
                Assert.Contains(upload, e => e.Contains("<id>EMU001</id>"));
                List<string> live = DeviceJobTests.Follow(factory, f => f.Live(0, 3), "exam:");
                // Thirty live lines, matching the shipped file's NumberOfDataPoints of 30.
                Assert.Equal(30, live.Count(e => e.StartsWith("live:")));
                Assert.Contains("<title>FEV1</title><value>3.57</value>", live.Last());
                Assert.Equal("calibration: 3,2.95,4.2", DeviceJobTests.Follow(factory, f => f.Calibration(1), "calibration:").Last());
            }
            finally
            {
                File.Delete(FilePath);
            }
        }
    }
}
