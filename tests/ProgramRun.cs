using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the Upgrade Utility from Program.Main in a process of its own (this assembly is
    /// also a program: its Main runs the Upgrade Utility with a script), and, once its window is
    /// shown, runs the script against it on a background thread; the script ends the program
    /// and its result is the process's last line of output.
    /// </summary>
    public static class ProgramRun
    {
        private static string s_result;

        [STAThread]
        public static void Main(string[] args)
        {
            if (args[0].StartsWith("Serial"))
            {
                // A serial device job of SerialTests, in a process with the modem-line library.
                Console.WriteLine();
                Console.WriteLine(typeof(SerialTests).GetMethod(args[0]).Invoke(null, null));
                return;
            }
            MethodInvoker script = (MethodInvoker)Delegate.CreateDelegate(typeof(MethodInvoker), typeof(ProgramRun).GetMethod(args[0]));
            new Thread(() =>
            {
                try
                {
                    script();
                }
                catch (ThreadAbortException)
                {
                    // The program ended while the script still waited.
                }
                catch (Exception e)
                {
                    Console.WriteLine();
                    Console.WriteLine("script failed: " + e.GetType().Name + " " + e.Message);
                    Environment.Exit(1);
                }
            }) { IsBackground = true }.Start();
            AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpgradeUtility.exe"), args.Skip(1).ToArray());
            Console.WriteLine();
            Console.WriteLine(s_result);
        }

        internal static string Run(string script, params string[] args)
        {
            return Run(null, script, args);
        }

        internal static string Run(string preload, string script, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tests.exe");
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo("mono",
                string.Format("\"{0}\" {1} {2}", exe, script, string.Join(" ", args))) { UseShellExecute = false, RedirectStandardOutput = true };
            if (preload != null)
            {
                start.EnvironmentVariables["LD_PRELOAD"] = preload;
            }
            System.Diagnostics.Process process = System.Diagnostics.Process.Start(start);
            System.Threading.Tasks.Task<string> output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(180000))
            {
                process.Kill();
                return "timed out";
            }
            return output.Result.TrimEnd().Split('\n').Last().TrimEnd('\r');
        }

        /// <summary>
        /// Waits for a visible open form of type T, and for condition on it, then returns it.
        /// </summary>
        internal static T Wait<T>(Func<T, bool> condition = null) where T : Form
        {
            for (int i = 0; i < 600; i++)
            {
                T form = null;
                try
                {
                    form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                }
                catch (InvalidOperationException)
                {
                }
                if (form != null && (condition == null || (bool)form.Invoke((Func<bool>)(() => condition(form)))))
                {
                    return form;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException(typeof(T).Name);
        }

        internal static Control Find(Form form, string name)
        {
            return form.Controls.Find(name, true)[0];
        }

        internal static ToolStripItem MenuItem(Form form, string name)
        {
            foreach (ToolStrip strip in form.Controls.Find("mainToolStrip", true).OfType<ToolStrip>())
            {
                foreach (ToolStripItem item in strip.Items)
                {
                    if (item.Name == name) return item;
                    ToolStripDropDownItem dropDown = item as ToolStripDropDownItem;
                    if (dropDown != null)
                    {
                        foreach (ToolStripItem sub in dropDown.DropDownItems)
                        {
                            if (sub.Name == name) return sub;
                        }
                    }
                }
            }
            return null;
        }

        internal static void OnUi(Form form, MethodInvoker action)
        {
            form.BeginInvoke(action);
        }

        /// <summary>
        /// Closes a dialog and waits until its modal loop has ended.
        /// </summary>
        internal static void Close(Form dialog)
        {
            OnUi(dialog, dialog.Close);
            for (int i = 0; i < 100 && !dialog.IsDisposed && dialog.Visible; i++) Thread.Sleep(100);
            Thread.Sleep(300);
        }

        // ----- scripts ---------------------------------------------------------------------------

        /// <summary>
        /// No device: after the first search Find Device and Exit are offered; Exit ends the program.
        /// </summary>
        public static void StartThenExit()
        {
            Form main = Wait<Form>(f => f.Text == "Upgrade Utility" && Find(f, "FindDevBtn").Visible && Find(f, "ExitBtn").Visible);
            s_result = (string)main.Invoke((Func<string>)(() => Find(main, "FindDevBtn").Text + "|" + Find(main, "ExitBtn").Text));
            OnUi(main, () => ((Button)Find(main, "ExitBtn")).PerformClick());
        }

        /// <summary>
        /// A device found at the start: its details and the internet upgrade are shown; Exit ends
        /// the program.
        /// </summary>
        public static void StartFindsTheDevice()
        {
            Form main = Wait<Form>(f => f.Text == "Upgrade Utility" && Find(f, "ExitBtn").Visible && ((RadioButton)Find(f, "InternetUpgradeRB")).Checked);
            Thread.Sleep(1000);
            s_result = (string)main.Invoke((Func<string>)(() => Find(main, "deviceDetailsListView").Visible + "|" + Find(main, "InternetUpgradeRB").Visible + "|" + Find(main, "FindDevBtn").Visible));
            OnUi(main, () => ((Button)Find(main, "ExitBtn")).PerformClick());
        }

        /// <summary>
        /// Picks French, then English from the language button, then closes the window.
        /// </summary>
        public static void PickFrenchThenEnglish()
        {
            Form main = Wait<Form>(f => f.Text == "Upgrade Utility" && Find(f, "ExitBtn").Visible);
            main.Invoke((MethodInvoker)(() =>
            {
                ToolStripDropDownItem button = (ToolStripDropDownItem)MenuItem(main, "languageToolStripDropDownButton");
                button.DropDownItems[1].PerformClick();
                s_result = Thread.CurrentThread.CurrentUICulture.Name + "|";
                button.DropDownItems[0].PerformClick();
                s_result += Thread.CurrentThread.CurrentUICulture.Name + "|" + Upgrade_Utility.Properties.Settings.Default.Language + "|" + Find(main, "ExitBtn").Text;
            }));
            OnUi(main, Application.Exit);
        }

        /// <summary>
        /// Help menu, then F1, then closes the window.
        /// </summary>
        public static void OpenHelp()
        {
            Form main = Wait<Form>(f => f.Text == "Upgrade Utility" && Find(f, "ExitBtn").Visible);
            main.Invoke((MethodInvoker)(() => MenuItem(main, "helpContentsToolStripMenuItem").PerformClick()));
            Thread.Sleep(1000);
            OnUi(main, Application.Exit);
        }

        /// <summary>
        /// Help menu, Check for updates: the program starts the updater and exits, or says the
        /// updater is missing (the message is answered and the window closed).
        /// </summary>
        public static void CheckForUpdates()
        {
            Form main = Wait<Form>(f => f.Text == "Upgrade Utility" && Find(f, "ExitBtn").Visible);
            s_result = "exited";
            OnUi(main, () => MenuItem(main, "checkForUpdatesToolStripMenuItem").PerformClick());
            Thread.Sleep(2000);
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != main && f.Visible);
            if (box != null)
            {
                s_result = "asked";
                Close(box);
                OnUi(main, Application.Exit);
            }
        }

        /// <summary>
        /// Help menu, About: reads the box's text, then closes both windows.
        /// </summary>
        public static void ShowAbout()
        {
            Form main = Wait<Form>(f => f.Text == "Upgrade Utility" && Find(f, "ExitBtn").Visible);
            OnUi(main, () => MenuItem(main, "aboutUpgradeUtilityToolStripMenuItem").PerformClick());
            Upgrade_Utility.AboutBox about = Wait<Upgrade_Utility.AboutBox>();
            s_result = about.InfoLabel.Text.Replace(Environment.NewLine, "/");
            Close(about);
            OnUi(main, Application.Exit);
        }
    }
}
