using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Runs stubs/upgrade_site.py on a free loopback port, serving the packages of a folder of
    /// its own, for as long as the object lives.
    /// </summary>
    public sealed class SiteStandIn : IDisposable
    {
        private readonly Process _process;
        public readonly int Port;
        public readonly string Packages = Path.Combine(Path.GetTempPath(), "site-" + Guid.NewGuid().ToString("N"));

        public SiteStandIn(string extraArgs = "")
        {
            Directory.CreateDirectory(Packages);
            TcpListener probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            Port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            // The listener is stopped so the script can bind the same port.
            probe.Stop();
            _process = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" --port {1} --packages \"{2}\" --record \"{3}\" {4}",
                DeviceStandIn.Script("upgrade_site.py"), Port, Packages, RecordPath, extraArgs)) { UseShellExecute = false, RedirectStandardOutput = true });
            _process.StandardOutput.ReadLine();
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Port + path;
        }

        public string RecordPath
        {
            get { return Path.Combine(Packages, "posts.json"); }
        }

        public string Posts
        {
            get { return File.Exists(RecordPath) ? File.ReadAllText(RecordPath) : string.Empty; }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
