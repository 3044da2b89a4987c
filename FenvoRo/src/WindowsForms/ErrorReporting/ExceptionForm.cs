/*
 * Shows a modal error dialog with a description and read-only details, which the user can expand
 * and either send to a web reporter or close. The static Show method fills both texts, then
 * returns the modal result.
 */
using System;
using System.Web;
using System.Windows.Forms;
using FenvoRo.WindowsForms.ErrorReporting;

namespace FenvoRo.WindowsForms.ErrorReporting
{
    public partial class ExceptionForm : Form
    {
        private bool showDetails = false;

        public static DialogResult Show(string description, string details)
        {
            ExceptionForm dialog = new ExceptionForm();
            dialog.Description = description;
            dialog.Details = details;

            DialogResult result = dialog.ShowDialog();
            return result;
        }

        public ExceptionForm()
        {
            InitializeComponent();

             pleaseReportLabel.Text = "Please report this problem to " + Application.CompanyName;
        }

        public string Description
        {
            get { return lblDescription.Text; }
            set { lblDescription.Text = value; }
        }

        public string Details
        {
            get { return txtDetails.Text; }
            set { txtDetails.Text = value; }
        }

        /// <summary>
        /// Handles the details checkbox's CheckedChanged; it flips its own flag instead of reading
        /// Checked, switching the height between 550 and 260.
        /// </summary>
        private void btnShowDetails_Click(object sender, EventArgs e)
        {
            showDetails = !showDetails;
            if (showDetails)
                Height = 550;
            else
                Height = 260;
        }

        /// <summary>
        /// Hides the dialog before the report call, so it is off screen while the details text is
        /// sent.
        /// </summary>
        private void sendButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Hide();
            ErrorWebReporter reporter = new ErrorWebReporter(ExceptionReporter.ReporterUrl, ExceptionReporter.AppName);
            reporter.Report(txtDetails.Text);
        }

        /// <summary>
        /// The button's own result is Cancel; this handler sets OK instead.
        /// </summary>
        private void closeButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }
    }
}
