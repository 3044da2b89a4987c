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
    /// The Device library's jobs for a host program, through DeviceFactory against the FenvoRo
    /// family stand-in.
    /// </summary>
    [Collection("Device")]
    public class DeviceJobTests
    {
        /// <summary>
        /// Connects on USB, runs the job and collects "event: text" lines until one of them
        /// starts with a final text.
        /// </summary>
        internal static List<string> Run(Action<DeviceFactory> job, params string[] final)
        {
            DeviceFactory factory = new DeviceFactory();
            Assert.NotNull(factory.SearchUSB());
            return Follow(factory, job, final);
        }

        /// <summary>
        /// Runs the job on a connected factory and collects its events.
        /// </summary>
        internal static List<string> Follow(DeviceFactory factory, Action<DeviceFactory> job, params string[] final)
        {
            List<string> events = new List<string>();
            ManualResetEvent done = new ManualResetEvent(false);
            // Every handler goes through add. A line ends the wait when it starts with any of the
            // final prefixes: with final "exam:", the line "exam: <...>" sets done. Handlers are
            // never removed, so if one factory is passed to several Follow calls, each earlier
            // list keeps receiving events too.
            Action<string, object> add = (name, e) =>
            {
                string line = name + ": " + e;
                // Events can be raised on threads other than the one that called the job, so
                // appends are serialised by a lock on the list.
                lock (events) { events.Add(line); }
                if (final.Any(f => line.StartsWith(f))) done.Set();
            };
            factory.OnCommsMsgEvent += (s, e) => add("message", e);
            factory.OnExamDataEvent += (s, e) => add("exam", e);
            factory.OnPatientEvent += (s, e) => add("patients", e);
            factory.OnLiveEvent += (s, e) => add("live", e);
            factory.OnCalibrationEvent += (s, e) => add("calibration", e);
            // Only the Time of TidalStableEventArgs is kept, so a tidal line is "tidal: " followed
            // by that time.
            factory.OnTidalStableEvent += (s, e) => add("tidal", ((TidalStableEventArgs)e).Time);
            factory.OnIdLengthExceededEvent += (s, e) => add("id too long", e);
            job(factory);
            // WaitOne returns false once 30000 ms have passed; the assertion message then shows
            // every line collected so far, one per line, to show how far the job got.
            Assert.True(done.WaitOne(30000), string.Join("\n", events));
            // The job's last steps after its final event (closing the port) end before another job opens it.
            Thread.Sleep(500);
            return events;
        }

        [Fact]
        public void UploadAllThenUploadNewGiveThePatientsOnce()
        {
            using (new DeviceStandIn("MicroLoop V5.10"))
            {
                List<string> all = Run(f => f.UploadAll(0), "message: E_UPLOADCOMPLETE");
                Assert.Contains("patients: 2", all);
                Assert.Equal(2, all.Count(e => e.StartsWith("exam:") && e.Contains("<title>FVC</title><value>4</value>")));
                Assert.Contains(all, e => e.Contains("<id>P0002</id>"));
                List<string> fresh = Run(f => f.Upload(0), "message: E_UPLOADCOMPLETE");
                Assert.Contains("patients: 0", fresh);
                Assert.DoesNotContain(fresh, e => e.StartsWith("exam:"));
            }
        }

        [Fact]
        public void Mk8UploadSingleGivesThatPatientOnly()
        {
            using (new DeviceStandIn("MicroLab mk8 V2.40"))
            {
                // The packet type enum is cast to int for the call. Single throws unless exactly
                // one exam line came back, and that line must be P0002's.
                List<string> events = Run(f => f.UploadSingle("P0002", (int)MMPacket.PacketType.PT_UPLOAD_ALL_STUFF, 0), "message: E_UPLOADCOMPLETE");
                Assert.Contains("patients: 1", events);
                string exam = events.Single(e => e.StartsWith("exam:"));
                Assert.Contains("<id>P0002</id>", exam);
                Assert.Contains("<title>FVC</title><value>4</value>", exam);
            }
        }

        [Fact]
        public void LiveForcedTestStreamsPointsThenItsResults()
        {
            using (new DeviceStandIn("MicroLoop V5.10"))
            {
                // Type 3 is the forced test, the same number CalculateResultsTests uses for forced
                // spirometry. The wait ends on the first exam line, which is why Last is taken to
                // be the results.
                List<string> events = Run(f => f.Live(0, 3), "exam:");
                Assert.Contains("message: E_BEGINTEST", events);
                // More than 100 live lines are required, so the curve has to arrive as many
                // streamed points and not only as final results.
                Assert.True(events.Count(e => e.StartsWith("live:")) > 100);
                string exam = events.Last();
                Assert.Contains("<title>FVC</title><value>4</value>", exam);
                Assert.Contains("<title>PEF</title><value>8.89</value>", exam);
            }
        }

        [Fact]
        public void TidalTestReportsStableBreathingAndCancelStopsALiveTest()
        {
            using (new DeviceStandIn("MicroLoop V5.10"))
            {
                // Type 4 runs the tidal test, and any tidal line passes. The second job starts a
                // forced test, waits half a second, then calls the static LiveCancel; its wait
                // ends on E_LIVECANCEL, and no exam line may appear.
                Assert.Contains(Run(f => f.Live(0, 4), "exam:"), e => e.StartsWith("tidal:"));
                List<string> cancelled = Run(f => { f.Live(0, 3); Thread.Sleep(500); DeviceFactory.LiveCancel(); }, "message: E_LIVECANCEL");
                Assert.DoesNotContain(cancelled, e => e.StartsWith("exam:"));
            }
        }

        [Fact]
        public void Mk8LiveForcedTestGivesTheResultsOfTheStreamedCurve()
        {
            using (new DeviceStandIn("MicroLab mk8 V2.40"))
            {
                string exam = Run(f => f.Live(0, 3), "exam:").Last();
                Assert.Contains("<title>FVC</title><value>4</value>", exam);
                Assert.Contains("<title>FEV1</title><value>3.57</value>", exam);
            }
        }

        [Fact]
        public void Mk8RelaxedTestGivesTheVolumeBreathedOut()
        {
            using (new DeviceStandIn("MicroLoop mk8 V1.90"))
            {
                // On the mk8 MicroLoop, type 1 gives the relaxed test, which is recognised by its
                // test_title tag; its EVC is checked.
                string exam = Run(f => f.Live(0, 1), "exam:").Last();
                Assert.Contains("<test_title>relaxed spirometry</test_title>", exam);
                Assert.Contains("<title>EVC</title><value>3.5</value>", exam);
            }
        }

        /// <summary>
        /// Runs the Device library's example as a program and returns what it printed.
        /// </summary>
        private static string Example(string arguments)
        {
            // DeviceExample.exe is run from the test output folder under mono. The path is quoted
            // in case it holds spaces, and the arguments follow unquoted. Redirecting output needs
            // UseShellExecute off.
            Process example = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceExample.exe") + "\" " + arguments)
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Output is read to the end before WaitForExit, so a full pipe cannot stall the child
            // while this thread waits for it to exit.
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            return output;
        }

        [Fact]
        public void ConnectStraightAfterALiveCancelFindsTheDevice()
        {
            using (new DeviceStandIn("MicroLoop V5.10"))
            {
                // Each Example call is a separate process. The second one opens the port straight
                // after the first has cancelled a live test and exited, and it must still find the
                // device and list its modules.
                Assert.Contains("message: E_LIVECANCEL", Example("usb livecancel 4"));
                Assert.Contains("modules: [510MicroLoop_Mk6][110Spirometry]", Example("usb modules"));
            }
        }

        [Theory]
        [InlineData("MicroLoop V5.10")]
        [InlineData("MicroLoop mk8 V1.90")]
        public void CalibrationCheckGivesTheVolumesOfTheBlow(string ident)
        {
            using (new DeviceStandIn(ident))
            {
                // Substring(13) drops "calibration: ", which is 13 characters. The remaining
                // comma-separated numbers are parsed with the invariant culture, so a locale that
                // uses a decimal comma does not change them. Each is rounded to two places before
                // it is compared with the three expected values.
                string[] values = Run(f => f.Calibration(1), "calibration:").Last().Substring(13).Split(',');
                Assert.Equal(new[] { 3.92, 3.81, 4.06 }, values.Select(v => Math.Round(double.Parse(v, System.Globalization.CultureInfo.InvariantCulture), 2)));
            }
        }

        [Fact]
        public void TodayListAddsUnknownPatientsAndReportsLongIds()
        {
            using (DeviceStandIn standIn = new DeviceStandIn("MicroLab mk8 V2.40"))
            {
                // The list has three patients, one of them with an id longer than the device
                // takes. The job must report that id through its own event. The state must then
                // list P0001, P0002 and NEW42 in that order, without the long id; P0002 was not
                // sent, so it was already on the device.
                string xml = "<list>" + Patient("P0001") + Patient("NEW42") + Patient("ID_THAT_IS_MUCH_TOO_LONG") + "</list>";
                List<string> events = Run(f => f.DownloadTodayList(xml), "message: E_DOWNLOADCOMPLETE");
                Assert.Contains("id too long: ID_THAT_IS_MUCH_TOO_LONG", events);
                Assert.Contains("\"patients\": [\"P0001\", \"P0002\", \"NEW42\"]", standIn.State);
            }
        }

        /// <summary>
        /// Builds one patient's XML with fixed fields; only the id changes.
        /// </summary>
        private static string Patient(string id)
        {
            return "<patient><id>" + id + "</id><first>A</first><last>B</last><gender>male</gender><year>1980</year><month>5</month>" +
                   "<day>6</day><origin>caucasian</origin><height>175</height><weight>70</weight></patient>";
        }

        /// <summary>
        /// MicroDL configuration with the host's texts: the patient's predicted values in the
        /// configuration dialog, the erase warning, then the date and time dialog; every message
        /// box is answered with its first button.
        /// </summary>
        public static string MicroDLConfiguration()
        {
            // SetTextSource is static and is set before the job, so the dialogs and boxes it shows
            // take the example's English texts.
            DeviceFactory.SetTextSource(new DeviceExample.EnglishTexts());
            string shown = null;
            // WhenShown registers the callback before the job runs. The callback reads the title
            // and three fields first. It then arms the message-box answerer and the date dialog's
            // handler, and only after that clicks OK, because the erase warning and the date
            // dialog follow that click.
            FenvoRoLibraryTests.WhenShown<MicroDLConfigDlg>(dialog =>
            {
                shown = dialog.Text + "|" + dialog.IDText.Text + "|" + dialog.FEV1Text.Text + "|" + dialog.PEFText.Text;
                AnswerMessageBoxes();
                FenvoRoLibraryTests.WhenShown<DateTimeConfigDlg>(clock =>
                {
                    clock.datePicker.Value = new DateTime(2031, 5, 6);
                    clock.timePicker.Value = new DateTime(2031, 5, 6, 7, 8, 0);
                    clock.OK.PerformClick();
                });
                dialog.OK.PerformClick();
            });
            string xml = "<fenvoro><patient><id>P0001</id><age>44</age><height>175</height><gender>male</gender><factor>100</factor></patient>" +
                "<patient_predicted_values><result><title>FEV1</title><unit_symbol>l</unit_symbol><predicted_value>3.5</predicted_value></result>" +
                "<result><title>PEF</title><unit_symbol>l/min</unit_symbol><predicted_value>8</predicted_value></result></patient_predicted_values></fenvoro>";
            // The wait ends on completion, error or timeout. A failed configuration therefore
            // returns its last message in the result string instead of using up the whole 30
            // seconds.
            string last = Run(f => f.DeviceConfiguration(xml), "message: E_DOWNLOADCOMPLETE", "message: E_ERROR", "message: E_TIMEOUT").Last();
            return shown + "|" + last;
        }

        /// <summary>
        /// From now on answers every message box with its first button (Yes, or OK where that is
        /// the only one), as a user agreeing would; answered is told of each.
        /// </summary>
        internal static void AnswerMessageBoxes(Action answered = null)
        {
            // A background thread polls every 200 ms for a visible form whose type name is
            // MessageBoxForm. It clicks the form's first button on the form's own thread through
            // Invoke, then pauses 500 ms so the same box is not clicked again while it closes. The
            // loop never ends; being a background thread, it does not keep the process alive.
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(200);
                    try
                    {
                        Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
                        if (box != null)
                        {
                            box.Invoke((MethodInvoker)(() => box.Controls.OfType<Button>().First().PerformClick()));
                            if (answered != null) answered();
                            Thread.Sleep(500);
                        }
                    }
                    catch (Exception)
                    {
                        // The list of open windows changed while it was read, or the box closed.
                    }
                }
            }) { IsBackground = true }.Start();
        }

        [Fact]
        public void MicroDLConfigurationSendsThePatientTargetsAndClock()
        {
            using (DeviceStandIn standIn = new DeviceStandIn("MicroDL V1.00"))
            {
                // Isolated.Run returns the string built by MicroDLConfiguration: title, id, FEV1,
                // PEF, then the last message. A predicted PEF of 8 is shown as 480 in the dialog.
                // The FEV1 of 3.5 and PEF of 8 reach the device as levels 350 and 800, a hundred
                // times each.
                Assert.Equal("MicroDL configuration|P0001|3.5|480|message: E_DOWNLOADCOMPLETE", Isolated.Run(typeof(DeviceJobTests), "MicroDLConfiguration"));
                Assert.Contains("\"patient P0001\"", standIn.State);
                Assert.Contains("\"time 07:08 06/05/31\"", standIn.State);
                Assert.Contains("\"level 20 350\", \"level 22 800\"", standIn.State);
            }
        }

        [Fact]
        public void ClockSyncSetsTheMk8Clock()
        {
            using (DeviceStandIn standIn = new DeviceStandIn("MicroLab mk8 V2.40"))
            {
                DeviceFactory factory = new DeviceFactory();
                Assert.NotNull(factory.SearchUSB());
                Assert.Contains("\"clock_set\": false", standIn.State);
                factory.SynchroniseClock();
                Thread.Sleep(500);
                Assert.Contains("\"clock_set\": true", standIn.State);
            }
        }
    }
}
