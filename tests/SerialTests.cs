using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Device;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The serial devices, through DeviceFactory against stubs/serial_devices.py on a
    /// pseudo-terminal linked as /dev/ttyUSB9. Each job runs in a process of its own with the
    /// modem-line library (stubs/serial/ptyshim.c) preloaded, as the serial line is part of the
    /// device.
    /// </summary>
    [Collection("Device")]
    public class SerialTests
    {
        private const string Port = "/dev/ttyUSB9";

        /// <summary>
        /// Compiles the shim with gcc only when the shared library is missing from the test output
        /// folder. It waits for gcc so the file exists before its path is returned, and later calls
        /// reuse the built file.
        /// </summary>
        private static string Shim()
        {
            string shim = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ptyshim.so");
            if (!File.Exists(shim))
            {
                Process.Start(new ProcessStartInfo("gcc", string.Format("-shared -fPIC -o \"{0}\" \"{1}\" -ldl", shim,
                    Path.Combine(Path.GetDirectoryName(DeviceStandIn.Script("x")), "serial", "ptyshim.c"))) { UseShellExecute = false }).WaitForExit();
            }
            return shim;
        }

        /// <summary>
        /// Runs a job script of this class in its own process, next to the device stand-in.
        /// </summary>
        private static string RunWith(string device, string script, out string state)
        {
            // A fresh file name for each run keeps one run's state from being read by another.
            string statePath = Path.Combine(Path.GetTempPath(), "serial-" + Guid.NewGuid().ToString("N") + ".json");
            Process standIn = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" --device {1} --link {2} --state \"{3}\"",
                DeviceStandIn.Script("serial_devices.py"), device, Port, statePath)) { UseShellExecute = false, RedirectStandardOutput = true });
            standIn.StandardOutput.ReadLine();
            // Set in this process so the job can find the state file; the configuration job polls
            // this file.
            Environment.SetEnvironmentVariable("SERIAL_STATE", statePath);
            Thread.Sleep(200);
            try
            {
                string result = ProgramRun.Run(Shim(), script);
                state = File.ReadAllText(statePath);
                return result;
            }
            finally
            {
                if (!standIn.HasExited)
                {
                    standIn.Kill();
                }
                standIn.WaitForExit();
            }
        }

        /// <summary>
        /// Connects with the type and port given, runs the job and returns the events, one per line,
        /// up to a final one.
        /// </summary>
        private static string Job(DeviceFactory.EDeviceType type, Action<DeviceFactory> job, params string[] final)
        {
            List<string> events;
            string connected = Job(type, job, out events, final);
            // Events longer than 60 characters are cut to their first 60, which keeps the result
            // short; the tests match only prefixes, counts and short fragments.
            return connected + "/" + string.Join("/", events.Select(e => e.Length > 60 ? e.Substring(0, 60) : e));
        }

        private static string Job(DeviceFactory.EDeviceType type, Action<DeviceFactory> job, out List<string> events, params string[] final)
        {
            DeviceFactory factory = new DeviceFactory();
            List<string> connected = new List<string>();
            factory.OnDevConEvent += (s, e) => connected.Add(e.ToString());
            // The connection must succeed before any job is followed.
            Assert.NotNull(factory.IsDeviceConnected(type, Port));
            events = DeviceJobTests.Follow(factory, job, final);
            // Only the first connection event is returned; if none was raised, indexing throws and
            // the job fails.
            return connected[0];
        }

        public static string SerialSpiroProUploadAll()
        {
            return Job(DeviceFactory.EDeviceType.DT_SPIROPRO, f => f.UploadAll(0), "message: E_UPLOADCOMPLETE");
        }

        [Fact]
        public void SpiroProIsFoundAndUploadsItsPatients()
        {
            string state;
            string events = RunWith("spiropro", "SerialSpiroProUploadAll", out state);
            Assert.StartsWith("Device Connected,/dev/ttyUSB9,SpiroPro,11,V2.00", events);
            Assert.Contains("/patients: 2/", events);
            Assert.Equal(2, events.Split('/').Count(e => e.StartsWith("exam:  <fenvoro><patient><id>SP00")));
            Assert.EndsWith("message: E_UPLOADCOMPLETE", events);
        }

        public static string SerialSpiroProSearch()
        {
            DeviceFactory factory = new DeviceFactory();
            string connected = null;
            factory.OnDevConEvent += (s, e) => connected = e.ToString();
            return factory.DeviceSearch() + "|" + connected;
        }

        [Fact]
        public void DeviceSearchFindsTheSpiroProOnItsSerialPort()
        {
            string state;
            Assert.Equal("True|Device Connected,/dev/ttyUSB9,SpiroPro,11,V2.00", RunWith("spiropro", "SerialSpiroProSearch", out state));
        }

        public static string SerialSpiroProConfiguration()
        {
            string title = null;
            // The host's English texts are set before the factory is built, so the dialog shows
            // them and the test can compare its title and button.
            DeviceFactory.SetTextSource(new DeviceExample.EnglishTexts());
            // A background thread waits for the date and time dialog. Through Invoke, on the
            // dialog's own thread, it reads the title and button text, sets both pickers and
            // presses OK.
            new Thread(() =>
            {
                DateTimeConfigDlg dialog = ProgramRun.Wait<DateTimeConfigDlg>();
                dialog.Invoke((MethodInvoker)(() =>
                {
                    title = dialog.Text + "|" + dialog.OK.Text;
                    dialog.datePicker.Value = new DateTime(2031, 5, 6);
                    dialog.timePicker.Value = new DateTime(2031, 5, 6, 7, 8, 9);
                    dialog.OK.PerformClick();
                }));
            }) { IsBackground = true }.Start();
            DeviceFactory factory = new DeviceFactory();
            factory.IsDeviceConnected(DeviceFactory.EDeviceType.DT_SPIROPRO, Port);
            factory.DeviceConfiguration(null);
            // No event ends the job: it has ended when the stand-in holds the new time.
            string state = Environment.GetEnvironmentVariable("SERIAL_STATE");
            // Polls the state file up to 300 times at 100 ms, about 30 seconds, for the new clock;
            // the title stays null if the dialog never came.
            for (int i = 0; i < 300 && !File.ReadAllText(state).Contains("2031-05-06 07:08"); i++)
            {
                Thread.Sleep(100);
            }
            return title;
        }

        [Fact]
        public void SpiroProConfigurationWithHostTextsSetsTheChosenDateAndTime()
        {
            string state;
            // The dialog takes its texts from the host's text source.
            Assert.Equal("SpiroPro configuration|Set date and time", RunWith("spiropro", "SerialSpiroProConfiguration", out state));
            Assert.Contains("\"clock\": \"2031-05-06 07:08:", state);
        }

        public static string SerialSpiroProLive()
        {
            List<string> events;
            string connected = Job(DeviceFactory.EDeviceType.DT_SPIROPRO, f => f.Live(0, 3), out events, "message: E_UPLOADCOMPLETE");
            // Live points are only counted, and the other events follow, joined with '|'. The test
            // therefore reads the count at index 1 and the exam at index 2.
            return connected + "|" + events.Count(e => e.StartsWith("live:")) + "|" + string.Join("|", events.Where(e => !e.StartsWith("live:")));
        }

        [Fact]
        public void SpiroProLiveTestStreamsItsCurveThenTheResults()
        {
            string state;
            string[] events = RunWith("spiropro --live", "SerialSpiroProLive", out state).Split('|');
            // 1.8 s at 12 ms a point is 150 steps, so there are 151 points counting both ends.
            Assert.Equal("151", events[1]);
            Assert.StartsWith("exam:  <fenvoro><patient><exam><test><test_type><test_title>forced spirometry</test_title>", events[2]);
            // The stand-in's curve: 3.5 (1 - exp(-t / 0.35)) l, 12 ms a point, for 1.8 s.
            Assert.Contains("<title>FVC</title><value>3.48</value>", events[2]);
            // At t = 1 s, 3.5 (1 - exp(-2.86)) = 3.30 l.
            Assert.Contains("<title>FEV1</title><value>3.30</value>", events[2]);
            Assert.Equal("message: E_UPLOADCOMPLETE", events[3]);
            Assert.Contains("\"live\": \"done\"", state);
        }

        /// <summary>
        /// The ultrasonic sensor's live test or calibration check: the number of live points and
        /// the last event.
        /// </summary>
        private static string UltraSonicSensorJob(Action<DeviceFactory> job, string final)
        {
            List<string> events;
            // Timeout and error also end the wait, so a failing job stops early and its last event
            // shows the reason in the assertion.
            string connected = Job(DeviceFactory.EDeviceType.DT_ULTRA_SONIC_SENSOR, job, out events, final, "message: E_TIMEOUT", "message: E_ERROR");
            return connected + "|" + events.Count(e => e.StartsWith("live:")) + "|" + events.Last();
        }

        public static string SerialUltraSonicSensorLive()
        {
            return UltraSonicSensorJob(f => f.Live(0, 3), "exam:");
        }

        [Fact]
        public void UltraSonicSensorIsFoundAndItsLiveBlowGivesCalculatedResults()
        {
            string state;
            string[] events = RunWith("uss", "SerialUltraSonicSensorLive", out state).Split('|');
            Assert.Equal("Device Connected,/dev/ttyUSB9,Ultra Sonic Sensor,15,V1.00", events[0]);
            Assert.True(int.Parse(events[1]) > 1000);
            // 3 l out and 3 l in from the stand-in's manoeuvre, peak flow 3 pi / 2 l/s.
            Assert.Contains("<title>FVC</title><value>3</value>", events[2]);
            // 3 pi / 2 is about 4.712, which rounds to 4.71.
            Assert.Contains("<title>PEF</title><value>4.71</value>", events[2]);
            Assert.Contains("<title>FIVC</title><value>2.99</value>", events[2]);
            Assert.Contains("\"ZV\", \"EI 7\", \"EI 0\"]", state);
        }

        public static string SerialUltraSonicSensorCalibration()
        {
            return UltraSonicSensorJob(f => f.Calibration(1), "calibration:");
        }

        [Fact]
        public void UltraSonicSensorCalibrationCheckGivesBothVolumes()
        {
            string state;
            string[] events = RunWith("uss", "SerialUltraSonicSensorCalibration", out state).Split('|');
            Assert.Equal("calibration: 2.94,2.99,4.46", events[2]);
            Assert.Contains("\"TT 1\", \"ST 0025 0\", \"ZF\"", state);
        }

        public static string SerialFlowScreenUploads()
        {
            DeviceFactory factory = null;
            // The first job stores the factory it was given, so the single upload reuses that
            // connection without connecting again.
            string all = Job(DeviceFactory.EDeviceType.DT_FLOWSCREEN, f => { factory = f; f.UploadAll(0); }, "message: E_UPLOADCOMPLETE");
            string single = string.Join("/", DeviceJobTests.Follow(factory, f => f.UploadSingle("SP002", 0, 0), "message: E_UPLOADCOMPLETE")
                .Select(e => e.Length > 60 ? e.Substring(0, 60) : e));
            // The " | " separator lets the test split the two results into index 0 and index 1.
            return all + " | " + single;
        }

        [Fact]
        public void FlowScreenUploadsAllAndSingle()
        {
            string state;
            string[] events = RunWith("flowscreen", "SerialFlowScreenUploads", out state).Split('|');
            Assert.StartsWith("Device Connected,/dev/ttyUSB9,FlowScreen II,12,1.00", events[0]);
            Assert.Contains("/patients: 2/", events[0]);
            Assert.Contains("<id>SP002</id>", events[1]);
            // Only the requested patient's exam may come back.
            Assert.DoesNotContain("<id>SP001</id>", events[1]);
            Assert.Contains("\"GetTestsRequest\", \"EndTransferRequest\"]", state);
        }
    }
}
