namespace Device
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// The small window shown on its own thread while a SpiroPro live session runs. The area at
    /// (29,75), 220x58, is left free for the "do not breathe" label MessageThread adds. Cancel
    /// raises OnCancel and closes the window.
    /// </summary>
    public class SpiroProLiveMsg : Form
    {
        internal Label CorrectTestModule;
        internal Button cancel;

        public event EventHandler OnCancel;

        public SpiroProLiveMsg()
        {
            this.CorrectTestModule = new Label();
            this.cancel = new Button();
            base.SuspendLayout();
            this.CorrectTestModule.Location = new Point(29, 15);
            this.CorrectTestModule.Size = new Size(220, 55);
            this.CorrectTestModule.Text = "Please select the correct test on the SpiroPro";
            this.cancel.Location = new Point(102, 140);
            this.cancel.Size = new Size(75, 23);
            this.cancel.Text = "Cancel";
            this.cancel.Click += new EventHandler(this.cancel_Click);
            base.ClientSize = new Size(278, 175);
            base.Controls.Add(this.CorrectTestModule);
            base.Controls.Add(this.cancel);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.StartPosition = FormStartPosition.CenterScreen;
            base.TopMost = true;
            this.Text = "SpiroPro Live Mode";
            base.ResumeLayout(false);
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            if (OnCancel != null)
            {
                OnCancel(this, EventArgs.Empty);
            }
            base.Close();
        }
    }
}
