/*
 * Builds a fixed-size, centred dialog with a label group and a group holding a date picker and an
 * up-down time picker; the two buttons close it with DialogResult.OK or DialogResult.Cancel.
 */
namespace Device
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class DateTimeConfigDlg :  Form
    {
        private IContainer components;
        internal DateTimePicker datePicker;
        internal Button cancel;
        internal GroupBox DateTimePC;
        internal DateTimePicker timePicker;
        internal Label PCDateTime;
        internal GroupBox DateTimeUnit;
        internal Button OK;

        protected override void Dispose(bool disposing)
        {
            // Releases the container only on explicit disposal, not when called from a finalizer.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout stays suspended while controls are sized and added, then resumes once at the end,
        /// so the form is not laid out again after each step.
        /// </summary>
        private void InitializeComponent()
        {
            this.DateTimePC = new GroupBox();
            this.PCDateTime = new Label();
            this.datePicker = new DateTimePicker();
            this.timePicker = new DateTimePicker();
            this.DateTimeUnit = new GroupBox();
            this.OK = new Button();
            this.cancel = new Button();
            this.DateTimePC.SuspendLayout();
            this.DateTimeUnit.SuspendLayout();
            base.SuspendLayout();
            this.DateTimePC.Controls.Add(this.PCDateTime);
            this.DateTimePC.Location = new Point(12, 0x19);
            this.DateTimePC.Name = "DateTimePC";
            this.DateTimePC.Size = new Size(0x10c, 0x33);
            this.DateTimePC.TabIndex = 0;
            this.DateTimePC.TabStop = false;
            this.PCDateTime.AutoEllipsis = true;
            this.PCDateTime.AutoSize = true;
            this.PCDateTime.Location = new Point(0x4b, 0x16);
            this.PCDateTime.Name = "PCDateTime";
            this.PCDateTime.Size = new Size(0x49, 13);
            this.PCDateTime.TabIndex = 0;
            this.PCDateTime.Text = "PC Date Time";
            this.PCDateTime.TextAlign = ContentAlignment.MiddleCenter;
            this.datePicker.Format = DateTimePickerFormat.Custom;
            this.datePicker.Location = new Point(0x2c, 0x13);
            this.datePicker.Name = "datePicker";
            this.datePicker.Size = new Size(0xbc, 20);
            this.datePicker.TabIndex = 1;
            this.timePicker.Format = DateTimePickerFormat.Time;
            this.timePicker.Location = new Point(0x2c, 0x2d);
            this.timePicker.Name = "timePicker";
            this.timePicker.ShowUpDown = true;
            this.timePicker.Size = new Size(0xbc, 20);
            this.timePicker.TabIndex = 2;
            this.timePicker.Value = new DateTime(0x7d7, 7, 11, 0, 0, 0, 0);
            this.DateTimeUnit.Controls.Add(this.datePicker);
            this.DateTimeUnit.Controls.Add(this.timePicker);
            this.DateTimeUnit.Location = new Point(12, 0x5c);
            this.DateTimeUnit.Name = "DateTimeUnit";
            this.DateTimeUnit.Size = new Size(0x10c, 0x4f);
            this.DateTimeUnit.TabIndex = 3;
            this.DateTimeUnit.TabStop = false;
            this.OK.DialogResult = DialogResult.OK;
            this.OK.Location = new Point(0x38, 0xbb);
            this.OK.Name = "OK";
            this.OK.Size = new Size(0x5f, 0x1a);
            this.OK.TabIndex = 4;
            this.OK.Text = "Set Date/Time";
            this.OK.UseVisualStyleBackColor = true;
            this.cancel.DialogResult = DialogResult.Cancel;
            this.cancel.Location = new Point(0xa3, 0xbb);
            this.cancel.Name = "cancel";
            this.cancel.Size = new Size(0x51, 0x17);
            this.cancel.TabIndex = 5;
            this.cancel.Text = "Cancel";
            this.cancel.UseVisualStyleBackColor = true;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(0x124, 0xe1);
            base.Controls.Add(this.cancel);
            base.Controls.Add(this.OK);
            base.Controls.Add(this.DateTimeUnit);
            base.Controls.Add(this.DateTimePC);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "DateTimeConfigDlg";
            base.SizeGripStyle = SizeGripStyle.Hide;
            base.StartPosition = FormStartPosition.CenterScreen;
            this.DateTimePC.ResumeLayout(false);
            this.DateTimePC.PerformLayout();
            this.DateTimeUnit.ResumeLayout(false);
            base.ResumeLayout(false);
        }

        public DateTimeConfigDlg()
        {
            this.InitializeComponent();
        }
    }
}
