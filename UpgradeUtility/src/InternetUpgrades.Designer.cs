namespace Upgrade_Utility
{
    partial class InternetUpgrades
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.InternetUpgradePanel = new System.Windows.Forms.Panel();
            this._radioListBox1 = new Upgrade_Utility.RadioListBox();
            this.UpgradeDescptLbl = new System.Windows.Forms.Label();
            this.UpgradeDescriptionLbl = new System.Windows.Forms.Label();
            this.CancelBtn = new System.Windows.Forms.Button();
            this.OKBtn = new System.Windows.Forms.Button();
            this.InternetUpgradePanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // InternetUpgradePanel
            // 
            this.InternetUpgradePanel.BackColor = System.Drawing.Color.White;
            this.InternetUpgradePanel.Controls.Add(this._radioListBox1);
            this.InternetUpgradePanel.Controls.Add(this.UpgradeDescptLbl);
            this.InternetUpgradePanel.Controls.Add(this.UpgradeDescriptionLbl);
            this.InternetUpgradePanel.Location = new System.Drawing.Point(7, 12);
            this.InternetUpgradePanel.Name = "InternetUpgradePanel";
            this.InternetUpgradePanel.Size = new System.Drawing.Size(349, 261);
            this.InternetUpgradePanel.TabIndex = 0;
            // 
            // _radioListBox1
            // 
            this._radioListBox1.BackColor = System.Drawing.Color.Transparent;
            this._radioListBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this._radioListBox1.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this._radioListBox1.Enabled = false;
            this._radioListBox1.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this._radioListBox1.FormattingEnabled = true;
            this._radioListBox1.ItemHeight = 16;
            this._radioListBox1.Location = new System.Drawing.Point(101, 117);
            this._radioListBox1.Name = "_radioListBox1";
            this._radioListBox1.Size = new System.Drawing.Size(146, 128);
            this._radioListBox1.TabIndex = 2;
            // 
            // UpgradeDescptLbl
            // 
            this.UpgradeDescptLbl.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.UpgradeDescptLbl.ForeColor = System.Drawing.Color.DimGray;
            this.UpgradeDescptLbl.Location = new System.Drawing.Point(16, 38);
            this.UpgradeDescptLbl.MinimumSize = new System.Drawing.Size(200, 60);
            this.UpgradeDescptLbl.Name = "UpgradeDescptLbl";
            this.UpgradeDescptLbl.Size = new System.Drawing.Size(316, 76);
            this.UpgradeDescptLbl.TabIndex = 1;
            // 
            // UpgradeDescriptionLbl
            // 
            this.UpgradeDescriptionLbl.AutoSize = true;
            this.UpgradeDescriptionLbl.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.UpgradeDescriptionLbl.ForeColor = System.Drawing.Color.DimGray;
            this.UpgradeDescriptionLbl.Location = new System.Drawing.Point(16, 9);
            this.UpgradeDescriptionLbl.Name = "UpgradeDescriptionLbl";
            this.UpgradeDescriptionLbl.Size = new System.Drawing.Size(175, 19);
            this.UpgradeDescriptionLbl.TabIndex = 0;
            this.UpgradeDescriptionLbl.Text = "Upgrade Description";
            // 
            // CancelBtn
            // 
            this.CancelBtn.BackColor = System.Drawing.Color.White;
            this.CancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelBtn.Location = new System.Drawing.Point(184, 279);
            this.CancelBtn.Name = "CancelBtn";
            this.CancelBtn.Size = new System.Drawing.Size(88, 36);
            this.CancelBtn.TabIndex = 2;
            this.CancelBtn.Text = "Cancel";
            this.CancelBtn.UseVisualStyleBackColor = false;
            // 
            // OKBtn
            // 
            this.OKBtn.BackColor = System.Drawing.Color.White;
            this.OKBtn.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.OKBtn.Location = new System.Drawing.Point(90, 279);
            this.OKBtn.Name = "OKBtn";
            this.OKBtn.Size = new System.Drawing.Size(88, 36);
            this.OKBtn.TabIndex = 3;
            this.OKBtn.Text = "OK";
            this.OKBtn.UseVisualStyleBackColor = false;
            // 
            // InternetUpgrades
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(363, 323);
            this.ControlBox = false;
            this.Controls.Add(this.OKBtn);
            this.Controls.Add(this.CancelBtn);
            this.Controls.Add(this.InternetUpgradePanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "InternetUpgrades";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Upgrade Utility";
            this.InternetUpgradePanel.ResumeLayout(false);
            this.InternetUpgradePanel.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel InternetUpgradePanel;
        private System.Windows.Forms.Label UpgradeDescriptionLbl;
        private System.Windows.Forms.Label UpgradeDescptLbl;
        private System.Windows.Forms.Button CancelBtn;
        internal Upgrade_Utility.RadioListBox _radioListBox1;
        private System.Windows.Forms.Button OKBtn;
    }
}
