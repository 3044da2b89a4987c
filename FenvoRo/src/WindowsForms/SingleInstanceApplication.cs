/*
 * Runs a given form under the Visual Basic application base with a single instance and visual
 * styles on, and exits once that form closes.
 */
using System.Windows.Forms;
using Microsoft.VisualBasic.ApplicationServices;

namespace FenvoRo.WindowsForms
{
    public class SingleInstanceApplication : WindowsFormsApplicationBase
    {
        System.Windows.Forms.Form theMainForm;

        public SingleInstanceApplication(Form mainForm)
        {
            theMainForm = mainForm;
            this.IsSingleInstance = true;
            this.EnableVisualStyles = true;
            this.ShutdownStyle = ShutdownMode.AfterMainFormCloses;
        }

        protected override void OnCreateMainForm()
        {
            // The base class asks for the main form here and gets the form passed to the
            // constructor.
            MainForm = theMainForm;
        }
    }
}
