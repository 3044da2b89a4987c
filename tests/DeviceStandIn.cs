using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Runs stubs/fenvoro_device.py on a pseudo-terminal and points the Device library's USB link
    /// at it for as long as the object lives.
    /// </summary>
    public sealed class DeviceStandIn : IDisposable
    {
        private readonly Process _process;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));

        public DeviceStandIn(string ident, string extraArgs = "")
        {
            Directory.CreateDirectory(Folder);
            string link = Path.Combine(Folder, "usb");
            _process = Process.Start(new ProcessStartInfo("python3",
                string.Format("\"{0}\" --link \"{1}\" --ident \"{2}\" --state \"{3}\" {4}", Script("fenvoro_device.py"), link, ident, StatePath, extraArgs))
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the script prints its first line; the line's content is ignored.
            _process.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("DEVICE_USB_PATH", link);
        }

        public string StatePath
        {
            get { return Path.Combine(Folder, "state.json"); }
        }

        public string State
        {
            get { return File.ReadAllText(StatePath); }
        }

        public static string Script(string name)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the output folder through its parents until one of them holds a stubs
            // folder.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return Path.Combine(dir, "stubs", name);
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }
            _process.WaitForExit();
            Environment.SetEnvironmentVariable("DEVICE_USB_PATH", null);
            Thread.Sleep(100);
        }
    }
}
