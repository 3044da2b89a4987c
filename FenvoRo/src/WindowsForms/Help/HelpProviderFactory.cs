using System.Windows.Forms;

namespace FenvoRo.WindowsForms.Help
{
    /// <summary>
    /// Builds the HelpProvider that opens a help file at a topic when F1 is pressed on a control.
    /// Where the provider itself opens no file (Mono's shows only its help string), F1 opens it
    /// through Help.ShowHelp.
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
            control.HelpRequested += delegate(object sender, HelpEventArgs e)
            {
                if (!e.Handled)
                {
                    System.Windows.Forms.Help.ShowHelp(control, provider.HelpNamespace, topic);
                    e.Handled = true;
                }
            };
            return provider;
        }
    }
}
