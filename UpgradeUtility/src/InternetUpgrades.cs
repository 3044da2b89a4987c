/*
 * Shows a dialog that lists every name in InternetInterface.AllUpgrades in a RadioListBox and
 * displays the selected upgrade's short description. The list is filled in OnLoad rather than in
 * the constructor. When the selection changes, the description is looked up locally through
 * FileInterface first, and is downloaded through InternetInterface only if that lookup returns
 * nothing.
 */
using System;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace Upgrade_Utility
{
    public partial class InternetUpgrades : Form
    {
        #region Construction and Initialising methods

        private FileInterface _file = new FileInterface();
        private InternetInterface _internet = new InternetInterface();

        public InternetUpgrades()
        {
            InitializeComponent();
            SetInterfaceText();
            _radioListBox1.Enabled = true;
            // The designer creates the list disabled, so it must be enabled here; while it is
            // disabled, the handler below blanks the description instead of looking one up.
            _radioListBox1.SelectedIndexChanged += new EventHandler(_radioListBox_SelectedIndexChanged);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            FillRadioListBox();
        }

        private void SetInterfaceText()
        {
            UpgradeDescriptionLbl.Text = Properties.Resources.SELECT_UPGRADE;
            CancelBtn.Text = Properties.Resources.CANCEL;
        }

        #endregion
        #region Private methods

        private void _radioListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_radioListBox1.SelectedItem == null)
            {
                return;
            }

            if (!_radioListBox1.Enabled)
            {
                UpgradeDescptLbl.Text = string.Empty;
                return;
            }
            UpgradeDescptLbl.Text = GetInternetUpgradeDescription(false, _radioListBox1.SelectedItem.ToString());
        }

        private void FillRadioListBox()
        {
            try
            {
                _radioListBox1.Items.Clear();
                if (InternetInterface.AllUpgrades.Length > 0)
                {
                        _radioListBox1.Items.AddRange(InternetInterface.AllUpgrades);
                }
                _radioListBox1.InitialiseRadioListBox(200);
            }
            catch {}
        }
        
        private string GetInternetUpgradeDescription(bool isLongDescription, string fileName)
        {
            if (InternetInterface.AllUpgrades.Length > 0)
            {
                // A null or empty local result falls through to downloading the upgrade's whole
                // description file.
                string desc  = _file.FindDescription(fileName, isLongDescription);
                if (string.IsNullOrEmpty(desc))
                {
                    desc = _internet.DownloadDescriptionFile(fileName);
                    if (!isLongDescription)
                    {
                        // The short form is the fourth CRLF-separated line (index 3). For example,
                        // downloaded lines "a", "b", "c", "d" give "d", while three or fewer lines
                        // give an empty string.
                        string[] description = Regex.Split(desc, "\r\n");
                        if (description.Length > 3)
                        {
                            return (description[3]);
                        }
                        else return string.Empty;
                    }
                }
                // Returns either a non-empty local result or, when a long description was
                // requested, the full downloaded text unchanged.
                return desc;
            }
            else return string.Empty;
        }
        #endregion
    }
}
