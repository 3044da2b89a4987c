using System.Windows.Forms;

namespace FenvoRo.WindowsForms.Help
{
    /// <summary>
    /// Builds the HelpProvider that opens a help file at a topic when F1 is pressed on a control.
    /// </summary>
    public static class HelpProviderFactory
    {
        public static HelpProvider Create(Control control, string helpFile, string topic)
        {
            HelpProvider provider = new HelpProvider();
            provider.HelpNamespace = helpFile;
            provider.SetHelpNavigator(control, HelpNavigator.Topic);
            provider.SetHelpKeyword(control, topic);
            provider.SetShowHelp(control, true);
            return provider;
        }
    }
}
