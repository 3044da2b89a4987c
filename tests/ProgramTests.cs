using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Upgrade Utility run from its start, with no device connected.
    /// </summary>
    [Collection("Device")]
    public class ProgramTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test here starts with this USB path
        /// setting.
        /// </summary>
        public ProgramTests()
        {
            Environment.SetEnvironmentVariable("DEVICE_USB_PATH", "/nonexistent/usb");
        }

        [Fact]
        public void StartOffersFindDeviceAndExitThenExitCleansUp()
        {
            // A leftover upgrade file and a non-empty temporary folder are planted so the exit
            // path has something to remove, and both must be gone afterwards.
            string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvoRo", "Upgrade Utility", "Upgrades");
            string temp = Path.Combine(Path.GetTempPath(), "UpgradeUtility");
            Directory.CreateDirectory(local);
            Directory.CreateDirectory(Path.Combine(temp, "dev0"));
            File.WriteAllText(Path.Combine(local, "Left.mdf"), "description");
            Assert.Equal("Find Device|Exit", ProgramRun.Run("StartThenExit"));
            Assert.False(File.Exists(Path.Combine(local, "Left.mdf")));
            Assert.False(Directory.Exists(temp));
        }

        [Fact]
        public void StartFindsTheDeviceAndOffersItsInternetUpgradeEveryTime()
        {
            using (SiteStandIn site = new SiteStandIn())
            using (new DeviceStandIn("MicroLab mk8 V2.40"))
            {
                File.Copy(UpgradeJobs.MakePackage("MicroLab_Mk8.mdu", "MicroLab Mk8", false), Path.Combine(site.Packages, "MicroLab_Mk8.mdu"));
                Environment.SetEnvironmentVariable("http_proxy", site.Url("/"));
                Environment.SetEnvironmentVariable("MONO_BROWSER_ENGINE", "webkit");
                try
                {
                    // Fresh processes: twelve starts catch, in most runs, a request lost at the link's first open.
                    for (int i = 0; i < 12; i++)
                    {
                        Assert.Equal("True|True|False", ProgramRun.Run("StartFindsTheDevice"));
                    }
                }
                finally
                {
                    Environment.SetEnvironmentVariable("http_proxy", null);
                }
            }
        }

        [Fact]
        public void LanguageButtonAppliesAndSavesTheLanguage()
        {
            Assert.Equal("fr-FR|en-GB|English|Exit", ProgramRun.Run("PickFrenchThenEnglish"));
        }

        [Fact]
        public void HelpMenuOpensTheHelpFileAtItsTopic()
        {
            string viewer = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));
            // The viewer is a shell script that appends its arguments, one call per line, to a log
            // beside it.
            File.WriteAllText(viewer, "#!/bin/sh\necho \"$@\" >> " + viewer + ".log\n");
            // ACCESSPERMS grants read, write and execute to everyone, so the script can be started
            // as a program.
            Mono.Unix.Native.Syscall.chmod(viewer, Mono.Unix.Native.FilePermissions.ACCESSPERMS);
            Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", viewer);
            ProgramRun.Run("OpenHelp");
            // The viewer runs as a separate process, so this wait gives it time to write its log
            // before the log is read.
            Thread.Sleep(500);
            Assert.EndsWith("UpgradeUtility.html::/Introduction\n", File.ReadAllText(viewer + ".log"));
        }

        [Fact]
        public void CheckForUpdatesStartsTheUpdaterWithTheLanguage()
        {
            string updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe");
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.log");
            // Deleting both first makes the first run find no updater, which gives "asked", and
            // keeps an old log from satisfying the later check.
            File.Delete(updater);
            File.Delete(log);
            Assert.Equal("asked", ProgramRun.Run("CheckForUpdates"));
            File.Copy(Path.Combine(Path.GetDirectoryName(DeviceStandIn.Script("x")), "Updater", "bin", "Debug", "net48", "Updater.exe"), updater);
            Assert.Equal("exited", ProgramRun.Run("CheckForUpdates"));
            // Polls up to 50 times at 100 ms, about five seconds, for the updater to write the
            // argument it was given.
            for (int i = 0; i < 50 && !File.Exists(log); i++) Thread.Sleep(100);
            Assert.Equal("/LANGUAGE=English", File.ReadAllText(log).Trim());
        }

        [Fact]
        public void AboutBoxNamesTheProgramAndItsVersion()
        {
            string text = ProgramRun.Run("ShowAbout");
            Assert.StartsWith("Upgrade Utility/Version 1.0.0.0", text);
            Assert.Contains("FenvoRo", text);
        }
    }
}
