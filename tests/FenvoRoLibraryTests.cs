using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FenvoRo.Common.Controls;
using FenvoRo.WindowsForms;
using FenvoRo.WindowsForms.ErrorReporting;
using FenvoRoExample;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The FenvoRo library's jobs: error reporting, printing, single-instance start, controls.
    /// </summary>
    [Collection("Device")]
    public class FenvoRoLibraryTests
    {
        /// <summary>
        /// Both ReportAndLogException and LogException write to this log, which is read back from
        /// the program folder. The tests only check that it contains their message, so entries from
        /// earlier runs do no harm.
        /// </summary>
        private static readonly string ErrorLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpgradeUtilityErrors.log");

        /// <summary>
        /// Waits for a form of type T to open, then runs the action on its thread.
        /// </summary>
        internal static void WhenShown<T>(Action<T> action, Func<T, bool> which = null) where T : Form
        {
            // Polls every 100 ms for up to 200 tries, about 20 seconds, and does nothing if no
            // form shows. The thread is a background one so that it never keeps the process alive.
            new Thread(() =>
            {
                for (int i = 0; i < 200; i++)
                {
                    Thread.Sleep(100);
                    T form = null;
                    try
                    {
                        // Application.OpenForms can change while this thread enumerates it, which
                        // throws InvalidOperationException; the catch simply skips that round.
                        form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (which == null || which(f)));
                    }
                    catch (InvalidOperationException)
                    {
                        // The list of open windows changed while it was read.
                    }
                    if (form != null)
                    {
                        // A form's controls must be used on the thread that owns them, so the
                        // action runs through Invoke, and the helper thread waits until it has
                        // finished.
                        form.Invoke((MethodInvoker)(() => action(form)));
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
        }

        [Fact]
        public void ReportedErrorIsLoggedShownAndSent()
        {
            using (SiteStandIn site = new SiteStandIn())
            {
                ExceptionReporter.ReporterUrl = site.Url("/update/app_support/ErrorReporting/ErrorReporterPostBack.asp");
                ExceptionReporter.AppName = "Tests";
                string description = null, details = null;
                int expanded = 0;
                // The helper is set up before ReportAndLogException is called. The asserts that
                // follow rely on that call not returning until the dialog has been handled.
                // Ticking chkDetails expands the dialog to 550 pixels high.
                WhenShown<ExceptionForm>(form =>
                {
                    description = form.Description;
                    details = form.Details;
                    ((CheckBox)form.Controls.Find("chkDetails", true)[0]).Checked = true;
                    expanded = form.Height;
                    ((Button)form.Controls.Find("sendButton", true)[0]).PerformClick();
                });
                ExceptionReporter.ReportAndLogException("Saving failed", new IOException("disk full"));
                Assert.Equal("Saving failed", description);
                Assert.Contains("disk full", details);
                Assert.Equal(550, expanded);
                Assert.Contains("\"App\": \"Tests\"", site.Posts);
                Assert.Contains("disk full", site.Posts);
                Assert.Contains("Message: Saving failed", File.ReadAllText(ErrorLog));
            }
        }

        [Fact]
        public void LoggedExceptionShowsNothing()
        {
            ExceptionReporter.LogException(new InvalidOperationException("quietly noted"));
            Assert.Contains("Message: quietly noted", File.ReadAllText(ErrorLog));
            Assert.Empty(Application.OpenForms.OfType<ExceptionForm>());
        }

        /// <summary>
        /// The example's table document, recording the rows each page prints.
        /// </summary>
        private class RecordingDocument : TablePrintDocument
        {
            /// <summary>
            /// Each entry holds the first row and the number of rows for one PrintTableRows call.
            /// </summary>
            public readonly List<int[]> Pages = new List<int[]>();

            public RecordingDocument(int rows) : base(rows)
            {
            }

            public override Size PrintTableRows(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
            {
                // A rowCount of 0 stands for every row from rowOffset to the end, so the remainder
                // is recorded instead; for example, 120 rows from offset 100 gives 20.
                Pages.Add(new[] { rowOffset, rowCount == 0 ? Table.Rows.Count - rowOffset : rowCount });
                return base.PrintTableRows(e, y, rowOffset, rowCount);
            }
        }

        [Fact]
        public void TableLongerThanAPageIsPrintedPageByPage()
        {
            RecordingDocument document = new RecordingDocument(120);
            PreviewPrintController preview = new PreviewPrintController();
            document.PrintController = preview;
            document.Print();
            Assert.Equal(document.Pages.Count, preview.GetPreviewPageInfo().Length);
            Assert.True(document.Pages.Count > 1);
            // The pages must follow one another with no gap or overlap: each starts where the
            // previous one ended, and together they cover all 120 rows.
            int next = 0;
            foreach (int[] page in document.Pages)
            {
                Assert.Equal(next, page[0]);
                next += page[1];
            }
            Assert.Equal(120, next);

            // Printed again, as after a preview: each row once more.
            document.Pages.Clear();
            // The sum being 120 again shows that the document's position in the table starts over
            // for each print job.
            document.Print();
            Assert.Equal(120, document.Pages.Sum(page => page[1]));
        }

        [Fact]
        public void SecondStartOfTheSingleInstanceExampleEndsWhileTheFirstRuns()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FenvoRoExample.exe") + "\" 20") { UseShellExecute = false };
            Process first = Process.Start(start);
            try
            {
                // Once it runs, the first instance listens for the next ones on a local socket.
                for (int i = 0; i < 300 && !File.ReadAllText("/proc/net/unix").Split('\n').Any(l => l.Contains(" 00010000 ") && l.Contains("CoreFxPipe_")); i++)
                {
                    Thread.Sleep(100);
                }
                Process second = Process.Start(start);
                // A second instance with a window of its own would run until that window closed.
                Assert.True(second.WaitForExit(20000));
                Assert.Equal(0, second.ExitCode);
                Assert.False(first.HasExited);
            }
            finally
            {
                // The first instance is killed in finally so that it never outlives a failed
                // assert.
                first.Kill();
            }
        }

        [Fact]
        public void LineControlDrawsItsLineInItsColour()
        {
            // The control is 40 by 1 pixels, so the pixel at (20, 0) lies on the line. Red there
            // rather than the white background shows the line was drawn in ForeColor.
            LineControl line = new LineControl { Size = new Size(40, 1), ForeColor = Color.Red, BackColor = Color.White };
            using (Bitmap bitmap = new Bitmap(40, 1))
            {
                line.DrawToBitmap(bitmap, new Rectangle(0, 0, 40, 1));
                Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(20, 0).ToArgb());
            }
        }
    }
}
