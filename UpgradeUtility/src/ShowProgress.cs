using System;
using System.Drawing;
using System.Windows.Forms;

namespace Upgrade_Utility
{
    /// <summary>
    /// The progress window: modeless while a device is searched for, modal while an upgrade is
    /// downloaded. Its methods may be called from any thread; the work is passed to the parent
    /// form's thread in the order of the calls. A close that comes before the window opens is
    /// remembered, so the window then does not open at all.
    /// </summary>
    internal class ShowProgress : Form
    {
        private readonly Form _parent;
        private readonly TextBox _progressText = new TextBox();
        private readonly Button _cancelButton = new Button();
        private volatile bool _closeRequested;

        internal event EventHandler<EventArgs> CancelPressed;

        internal ShowProgress(Form parent, Control owner)
        {
            _parent = parent;
            _progressText.Multiline = true;
            _progressText.ReadOnly = true;
            _progressText.ScrollBars = ScrollBars.Vertical;
            _progressText.Location = new Point(12, 12);
            _progressText.Size = new Size(360, 110);
            _cancelButton.Text = Properties.Resources.CANCEL;
            _cancelButton.Location = new Point(297, 130);
            _cancelButton.Size = new Size(75, 23);
            _cancelButton.Visible = false;
            _cancelButton.Click += delegate { EventHandler<EventArgs> handler = CancelPressed; if (handler != null) handler(this, EventArgs.Empty); };
            ClientSize = new Size(384, 165);
            Controls.Add(_progressText);
            Controls.Add(_cancelButton);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Upgrade Utility";
        }

        internal bool ShowCancelButton
        {
            set { bool show = value; OnUiThread(delegate { _cancelButton.Visible = show; }); }
        }

        internal void ShowDeviceSearch(string text)
        {
            OnUiThread(delegate
            {
                _progressText.Text = text;
                if (!_closeRequested)
                {
                    Show(_parent);
                }
            });
        }

        /// <summary>
        /// Shows the window modally; returns when it is closed.
        /// </summary>
        internal void ShowInternetProgress(string text)
        {
            _progressText.Text = text;
            if (!_closeRequested)
            {
                ShowDialog(_parent);
            }
        }

        internal void AddText(string text)
        {
            OnUiThread(delegate { _progressText.AppendText(Environment.NewLine + text); });
        }

        internal void AppendText(string text)
        {
            OnUiThread(delegate { _progressText.AppendText(text); });
        }

        internal void CloseDeviceSearchProgress()
        {
            _closeRequested = true;
            OnUiThread(delegate
            {
                if (!IsDisposed)
                {
                    Close();
                }
            });
        }

        private void OnUiThread(MethodInvoker action)
        {
            if (_parent != null && _parent.IsHandleCreated && _parent.InvokeRequired)
            {
                _parent.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
