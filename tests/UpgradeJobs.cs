using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Upgrade_Utility;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Helpers that drive the Upgrade Utility's own classes as its screens do.
    /// </summary>
    internal static class UpgradeJobs
    {
        /// <summary>
        /// Builds a test package with tests/make_upgrade.py into a fresh folder.
        /// </summary>
        internal static string MakePackage(string name, string devices, bool backup, string extraArgs = "")
        {
            string folder = Path.Combine(Path.GetTempPath(), "mdu-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            string script = Path.Combine(Path.GetDirectoryName(DeviceStandIn.Script("x")), "..", "tests", "make_upgrade.py");
            Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" --devices \"{2}\"{3} {4}", script, path, devices, backup ? " --backup" : "", extraArgs))
            { UseShellExecute = false }).WaitForExit();
            return path;
        }

        /// <summary>
        /// Runs one device interface call and collects its messages until one of the final ones.
        /// </summary>
        internal static List<string> Messages(Upgrade_Utility.DeviceInterface device, Action start, params string[] final)
        {
            List<string> messages = new List<string>();
            AutoResetEvent done = new AutoResetEvent(false);
            EventHandler<EventArgs> handler = (s, e) => { lock (messages) { messages.Add(e.ToString()); } if (Array.IndexOf(final, e.ToString()) >= 0) done.Set(); };
            device.DeviceMessage += handler;
            start();
            done.WaitOne(60000);
            device.DeviceMessage -= handler;
            return messages;
        }

        /// <summary>
        /// Shows the download progress control in a window, as UpgradeCtrl does, until it reports
        /// the upgrade complete or incomplete.
        /// </summary>
        internal static string RunDownload(bool kernel, bool format, bool setRtc)
        {
            string result = null;
            Thread ui = new Thread(() =>
            {
                Form form = new Form();
                DownloadProgressCtrl control = new DownloadProgressCtrl(kernel, format, setRtc, form);
                control.UpgradeComplete += (s, e) => { result = e.ToString(); form.Close(); };
                form.Controls.Add(control);
                System.Windows.Forms.Timer limit = new System.Windows.Forms.Timer { Interval = 120000 };
                limit.Tick += (s, e) => form.Close();
                limit.Start();
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();
            return result;
        }
    }
}

namespace Tests
{
    /// <summary>
    /// Runs a static test method in an application domain of its own, so the Upgrade Utility's
    /// windows and the handlers they leave on the device library's static events stay there.
    /// </summary>
    public class Isolated : MarshalByRefObject
    {
        public string Invoke(string type, string method)
        {
            return (string)Type.GetType(type).GetMethod(method).Invoke(null, null);
        }

        internal static string Run(Type type, string method)
        {
            AppDomain domain = AppDomain.CreateDomain(method, null, AppDomain.CurrentDomain.SetupInformation);
            Isolated runner = (Isolated)domain.CreateInstanceAndUnwrap(typeof(Isolated).Assembly.FullName, typeof(Isolated).FullName);
            return runner.Invoke(type.AssemblyQualifiedName, method);
        }
    }
}
