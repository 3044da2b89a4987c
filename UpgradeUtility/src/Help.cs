using System.IO;
using System.Windows.Forms;
using FenvoRo.WindowsForms.Help;

namespace Upgrade_Utility
{
    /// <summary>
    /// The program's help: the HTML help file beside the program, opened at a topic (an anchor of
    /// the page). Under Mono the file opens in the viewer that MONO_HELP_VIEWER names, which is
    /// given "file::/topic".
    /// </summary>
    internal static class Help
    {
        internal const string HELP_FILE = "UpgradeUtility.html";

        internal static HelpProvider GetHelpProvider(Control control, string topic)
        {
            return HelpProviderFactory.Create(control, Path.Combine(Application.StartupPath, HELP_FILE), topic);
        }

        internal static void ShowHelp(Control parent, string helpFile, string topic)
        {
            System.Windows.Forms.Help.ShowHelp(parent, helpFile, topic);
        }
    }
}
