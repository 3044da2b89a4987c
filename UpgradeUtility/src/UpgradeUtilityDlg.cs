using System;
using System.Drawing;
using System.Windows.Forms;

namespace Upgrade_Utility
{
    /// <summary>
    /// The main window. It holds the upgrade screen, starts the first device search once it is
    /// shown, and on close removes the description files and the extraction folder as Exit does.
    /// </summary>
    internal class UpgradeUtilityDlg : Form
    {
        /// <summary>
        /// Set by /DEVELOP: any device and any upgrade can be chosen.
        /// </summary>
        internal static bool DevelopmentMode;

        /// <summary>
        /// Set by /FORMAT: the device may be formatted during the upgrade.
        /// </summary>
        internal static bool FormatUnit;

        private readonly UpgradeCtrl _upgradeCtrl;

        public UpgradeUtilityDlg()
        {
            SuspendLayout();
            _upgradeCtrl = new UpgradeCtrl(this);
            _upgradeCtrl.Location = new Point(0, 0);
            Controls.Add(_upgradeCtrl);
            ClientSize = _upgradeCtrl.Size;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Upgrade Utility";
            ResumeLayout(false);
        }

        internal UpgradeCtrl UpgradeControl
        {
            get { return _upgradeCtrl; }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (DevelopmentMode)
            {
                _upgradeCtrl.FindUSBDeviceManually();
            }
            else
            {
                _upgradeCtrl.FindUSBDevice();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            FileInterface file = new FileInterface();
            file.RemoveDescriptionFiles();
            file.RemoveTempUpgradeDirectory();
            base.OnFormClosed(e);
        }
    }
}
