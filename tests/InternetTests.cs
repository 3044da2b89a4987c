using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Upgrade_Utility;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Upgrade Utility's internet jobs against the web site and browser engine stand-ins.
    /// Each runs in a domain of its own: the jobs keep their lists and modes in static fields.
    /// </summary>
    [Collection("Device")]
    public class InternetTests
    {
        /// <summary>
        /// Points the program at the site stand-in as http_proxy does, with Mono's browser engine
        /// stand-in, then asks for the upgrade list and collects the messages.
        /// </summary>
        internal static string ListUpgrades(string deviceName, bool develop)
        {
            WebRequest.DefaultWebProxy = new WebProxy(Environment.GetEnvironmentVariable("TEST_SITE_PROXY"));
            Environment.SetEnvironmentVariable("MONO_BROWSER_ENGINE", "webkit");
            Upgrade_Utility.DeviceInterface.DeviceName = deviceName;
            UpgradeUtilityDlg.DevelopmentMode = develop;
            InternetInterface internet = new InternetInterface();
            string message = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // The handler keeps the latest message and signals. The wait returns at the first
            // message or after 30 seconds, so a job that never reports gives a null message
            // instead of hanging.
            internet.InternetMessage += (s, e) => { message = e.ToString(); done.Set(); };
            internet.GetInternetUpgradesList();
            done.WaitOne(30000);
            // In development mode AllUpgrades is read, otherwise UpgradeList. A list that was
            // never filled is joined as empty, which leaves just "message: ".
            string[] list = develop ? InternetInterface.AllUpgrades : InternetInterface.UpgradeList;
            return message + ": " + string.Join(",", list ?? new string[0]);
        }

        private static SiteStandIn Site(params string[] packages)
        {
            SiteStandIn site = new SiteStandIn();
            foreach (string package in packages)
            {
                string[] parts = package.Split('|');
                // Each spec reads "file|device name", with an optional third part holding extra
                // packaging options such as "--date 31/31/2010". The built package is copied into
                // the site's package folder under that file name.
                File.Copy(UpgradeJobs.MakePackage(parts[0], parts[1], true, parts.Length > 2 ? parts[2] : ""), Path.Combine(site.Packages, parts[0]));
            }
            Environment.SetEnvironmentVariable("TEST_SITE_PROXY", site.Url("/"));
            return site;
        }

        public static string MatchingPackage()
        {
            string result = ListUpgrades("MicroLoop Mk6", false);
            // The fourth line of the downloaded description holds the text checked, for example
            // "Firmware 5.20 for MicroLoop Mk6".
            return result + " | " + new InternetInterface().DownloadDescriptionFile(InternetInterface.UpgradeList[0]).Split('\n')[3].Trim();
        }

        [Fact]
        public void ListOffersTheDevicesPackageWithItsDescription()
        {
            using (Site("MicroLoop_Mk6.mdu|MicroLoop Mk6", "MicroLab_Mk8.mdu|MicroLab Mk8"))
            {
                // Only the MicroLoop package matches the device name, so the MicroLab package must
                // not appear in the list.
                Assert.Equal("Upgrade Downloaded: MicroLoop_Mk6.mdu | Firmware 5.20 for MicroLoop Mk6", Isolated.Run(typeof(InternetTests), "MatchingPackage"));
            }
        }

        public static string SiteDown()
        {
            // Points the proxy at a local port where nothing is expected to answer, so the list
            // request fails.
            Environment.SetEnvironmentVariable("TEST_SITE_PROXY", "http://127.0.0.1:9");
            return ListUpgrades("MicroLoop Mk6", false);
        }

        [Fact]
        public void SiteDownReportsTheListNotDownloaded()
        {
            Assert.StartsWith("Upgrade Not Downloaded", Isolated.Run(typeof(InternetTests), "SiteDown"));
        }

        public static string DevelopList()
        {
            return ListUpgrades("MicroLoop Mk6", true);
        }

        [Fact]
        public void DevelopModeListsEveryPackage()
        {
            using (Site("MicroLoop_Mk6.mdu|MicroLoop Mk6", "MicroLab_Mk8.mdu|MicroLab Mk8"))
            {
                // Development mode lists both packages whatever the device name is.
                Assert.Equal("Upgrade Downloaded: MicroLab_Mk8.mdu,MicroLoop_Mk6.mdu", Isolated.Run(typeof(InternetTests), "DevelopList"));
            }
        }

        public static string DevelopChoiceChanged()
        {
            ListUpgrades("MicroLoop Mk6", true);
            InternetInterface internet = new InternetInterface();
            // Choosing MicroLab and then MicroLoop checks that the description follows the latest
            // choice rather than the first one added.
            internet.AddUpgradeToList("MicroLab_Mk8.mdu");
            string first = internet.GetInternetUpgradeDescription(false);
            internet.AddUpgradeToList("MicroLoop_Mk6.mdu");
            return first + " | " + internet.GetInternetUpgradeDescription(false);
        }

        [Fact]
        public void DevelopModeShowsTheDescriptionOfTheLatestChoice()
        {
            using (Site("MicroLoop_Mk6.mdu|MicroLoop Mk6", "MicroLab_Mk8.mdu|MicroLab Mk8"))
            {
                Assert.Equal("Firmware 5.20 for MicroLab Mk8 | Firmware 5.20 for MicroLoop Mk6", Isolated.Run(typeof(InternetTests), "DevelopChoiceChanged"));
            }
        }

        public static string ChooseSecondPulseTracePackage()
        {
            // With two matching packages a PTDownload dialog appears; the helper checks the second
            // button and sets DialogResult to OK, which closes the modal dialog. The device name
            // matches packages named in lowercase.
            FenvoRoLibraryTests.WhenShown<PTDownload>(dialog =>
            {
                dialog.radioButton2.Checked = true;
                dialog.DialogResult = DialogResult.OK;
            });
            return ListUpgrades("PulseTrace 1000", false);
        }

        [Fact]
        public void OneOrTwoPulseTracePackagesAreOfferedAndTheChosenOneKept()
        {
            using (Site("pt1000_a.mdu|pulsetrace 1000", "pt1000_b.mdu|pulsetrace 1000"))
            {
                Assert.Equal("Upgrade Downloaded: pt1000_b.mdu", Isolated.Run(typeof(InternetTests), "ChooseSecondPulseTracePackage"));
            }
            using (Site("pt1000_a.mdu|pulsetrace 1000"))
            {
                // With a single package the same job must keep that package.
                Assert.Equal("Upgrade Downloaded: pt1000_a.mdu", Isolated.Run(typeof(InternetTests), "ChooseSecondPulseTracePackage"));
            }
        }

        public static string InternetUpgrade()
        {
            Upgrade_Utility.DeviceInterface device = new Upgrade_Utility.DeviceInterface();
            UpgradeJobs.Messages(device, () => device.FindUSBDevice(), "E_UPLOADCOMPLETE");
            ListUpgrades("MicroLoop Mk6", false);
            InternetInterface internet = new InternetInterface();
            ManualResetEvent closed = new ManualResetEvent(false);
            internet.CloseProgressBox += (s, e) => closed.Set();
            internet.GetInternetUpgrade();
            // IsDownloadSuccessful is read only after CloseProgressBox, which is raised when the
            // download ends.
            closed.WaitOne(30000);
            Assert.True(internet.IsDownloadSuccessful);
            // The job's result is the text returned by sending the downloaded kernel, for example
            // "Upgrade Complete".
            string result = UpgradeJobs.RunDownload(FileInterface.DownloadKernel, false, false);
            new FileInterface().RemoveAllUpgrades();
            return result;
        }

        public static string UnreadablePackage()
        {
            ListUpgrades("MicroLoop Mk6", false);
            InternetInterface internet = new InternetInterface();
            ManualResetEvent closed = new ManualResetEvent(false);
            internet.CloseProgressBox += (s, e) => closed.Set();
            // The unreadable package details raise the library's error dialog, which the helper
            // closes so the job can go on. "True|False" means the progress box closed in time but
            // the download did not count as successful.
            FenvoRoLibraryTests.WhenShown<FenvoRo.WindowsForms.ErrorReporting.ExceptionForm>(form => form.Close());
            internet.GetInternetUpgrade();
            return closed.WaitOne(30000) + "|" + internet.IsDownloadSuccessful;
        }

        [Fact]
        public void PackageWithUnreadableDetailsIsNotDownloaded()
        {
            // 31/31/2010 is an impossible date, which makes the package details unreadable.
            using (Site("MicroLoop_Mk6.mdu|MicroLoop Mk6|--date 31/31/2010"))
            {
                Assert.Equal("True|False", Isolated.Run(typeof(InternetTests), "UnreadablePackage"));
            }
        }

        [Fact]
        public void InternetUpgradeDownloadsExtractsAndUpgradesTheDevice()
        {
            using (Site("MicroLoop_Mk6.mdu|MicroLoop Mk6"))
            using (DeviceStandIn standIn = new DeviceStandIn("MicroLoop V5.10"))
            {
                Assert.Equal("Upgrade Complete", Isolated.Run(typeof(InternetTests), "InternetUpgrade"));
                Assert.Contains("\"history\": [\"V5_20 5.20 2/1/2010 12:0\"]", standIn.State);
                Assert.Contains("\"dev0/SPIRO/spiro.txt\": 22", standIn.State);
            }
        }
    }
}

namespace Tests
{
    /// <summary>
    /// E-mailing the log and reporting errors through the vendor's web forms.
    /// </summary>
    [Collection("Device")]
    public class WebFormTests
    {
        public static string EmailLog()
        {
            WebRequest.DefaultWebProxy = new WebProxy(Environment.GetEnvironmentVariable("TEST_SITE_PROXY"));
            LogFile.AppendLogFile("line for the e-mail test");
            EmailLogFileDlg dialog = new EmailLogFileDlg();
            // The subject mixes &, = and %, which must be encoded in the form post to arrive
            // unchanged, as the site's record of "Q&A=yes 100%" checks.
            dialog.SubjectText.Text = "Q&A=yes 100%";
            return dialog.SendLog().ToString();
        }

        [Fact]
        public void LogIsMailedWithItsSubjectAndARefusalIsReported()
        {
            using (SiteStandIn site = new SiteStandIn())
            {
                Environment.SetEnvironmentVariable("TEST_SITE_PROXY", site.Url("/"));
                Assert.Equal("True", Isolated.Run(typeof(WebFormTests), "EmailLog"));
                Assert.Contains("\"txtEmailSubject\": \"Q&A=yes 100%\"", site.Posts);
                Assert.Contains("line for the e-mail test", site.Posts);
            }
            // A site started with --refuse turns the post down, and SendLog then returns False.
            using (SiteStandIn refusing = new SiteStandIn("--refuse"))
            {
                Environment.SetEnvironmentVariable("TEST_SITE_PROXY", refusing.Url("/"));
                Assert.Equal("False", Isolated.Run(typeof(WebFormTests), "EmailLog"));
            }
        }

        [Fact]
        public void RefusedErrorReportIsToldToTheUser()
        {
            using (SiteStandIn refusing = new SiteStandIn("--refuse"))
            {
                string told = null;
                // The message box is matched by its type name, MessageBoxForm, and its title is
                // recorded before it is closed.
                FenvoRoLibraryTests.WhenShown<Form>(box => { told = box.Text; box.Close(); }, f => f.GetType().Name == "MessageBoxForm");
                // The asserts after this call rely on the box having been handled before Report
                // returns.
                new FenvoRo.WindowsForms.ErrorReporting.ErrorWebReporter(refusing.Url("/ErrorReporterPostBack.asp"), "Tests").Report("details");
                Assert.Equal("Error", told);
                Assert.Contains("\"Details\": \"details\"", refusing.Posts);
            }
        }
    }
}
