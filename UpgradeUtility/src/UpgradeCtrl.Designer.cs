using System.ComponentModel;
using System.Windows.Forms;
using Upgrade_Utility.Properties;

namespace Upgrade_Utility
{
	partial class UpgradeCtrl
	{

		/// <summary>
        /// Required designer variable.
		/// </summary>
        private IContainer components;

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

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.UpgradeDrptLbl = new System.Windows.Forms.Label();
            this.BrowseTxt = new System.Windows.Forms.TextBox();
            this.FindDevBtn = new System.Windows.Forms.Button();
            this.ExitBtn = new System.Windows.Forms.Button();
            this.UpgradeBtn = new System.Windows.Forms.Button();
            this.FormatWarnLbl = new System.Windows.Forms.Label();
            this.HistoryLbl = new System.Windows.Forms.Label();
            this.ButtonPanel = new System.Windows.Forms.Panel();
            this.setDeviceManuallyBtn = new System.Windows.Forms.Button();
            this.CancelSearchBtn = new System.Windows.Forms.Button();
            this.SelectUpgradePanel = new System.Windows.Forms.Panel();
            this.PathToUpgradeLbl = new System.Windows.Forms.Label();
            this.busy = new System.Windows.Forms.PictureBox();
            this.SelectUpgradeLbl = new System.Windows.Forms.Label();
            this.LocalUpgradeRB = new System.Windows.Forms.RadioButton();
            this.InternetUpgradeRB = new System.Windows.Forms.RadioButton();
            this.ConfigureUpgradePanel = new System.Windows.Forms.Panel();
            this.FormatUnitCB = new System.Windows.Forms.CheckBox();
            this.SetRTCCB = new System.Windows.Forms.CheckBox();
            this.DeviceDetailsPanel = new System.Windows.Forms.Panel();
            this.bigTick = new Upgrade_Utility.TransparentControl();
            this.deviceDetailsListView = new Upgrade_Utility.DeviceDetailsListView();
            this.DeviceLbl = new System.Windows.Forms.Label();
            this.UnitPicture = new System.Windows.Forms.PictureBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.mainToolStrip = new System.Windows.Forms.ToolStrip();
            this.optionsToolStripDropDownButton = new System.Windows.Forms.ToolStripDropDownButton();
            this.removeAllUpgradeFilesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.helpToolStripDropDownButton = new System.Windows.Forms.ToolStripDropDownButton();
            this.emailLogFileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.checkForUpdatesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpContentsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutUpgradeUtilityToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.label1 = new System.Windows.Forms.Label();
            this.Logo = new System.Windows.Forms.PictureBox();
            this.lineCtrl2 = new Upgrade_Utility.LineCtrl();
            this.lineCtrl1 = new Upgrade_Utility.LineCtrl();
            this.ButtonPanel.SuspendLayout();
            this.SelectUpgradePanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.busy)).BeginInit();
            this.ConfigureUpgradePanel.SuspendLayout();
            this.DeviceDetailsPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.UnitPicture)).BeginInit();
            this.panel1.SuspendLayout();
            this.mainToolStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Logo)).BeginInit();
            this.SuspendLayout();
            // 
            // UpgradeDrptLbl
            // 
            this.UpgradeDrptLbl.BackColor = System.Drawing.Color.Transparent;
            this.UpgradeDrptLbl.Font = new System.Drawing.Font("Tahoma", 9F);
            this.UpgradeDrptLbl.ForeColor = System.Drawing.Color.DimGray;
            this.UpgradeDrptLbl.Location = new System.Drawing.Point(15, 45);
            this.UpgradeDrptLbl.MinimumSize = new System.Drawing.Size(200, 60);
            this.UpgradeDrptLbl.Name = "UpgradeDrptLbl";
            this.UpgradeDrptLbl.Size = new System.Drawing.Size(311, 86);
            this.UpgradeDrptLbl.TabIndex = 28;
            // 
            // BrowseTxt
            // 
            this.BrowseTxt.Location = new System.Drawing.Point(159, 271);
            this.BrowseTxt.Name = "BrowseTxt";
            this.BrowseTxt.Size = new System.Drawing.Size(174, 20);
            this.BrowseTxt.TabIndex = 49;
            this.BrowseTxt.Visible = false;
            // 
            // FindDevBtn
            // 
            this.FindDevBtn.BackColor = System.Drawing.Color.White;
            this.FindDevBtn.Font = new System.Drawing.Font("Tahoma", 9F);
            this.FindDevBtn.Location = new System.Drawing.Point(372, 3);
            this.FindDevBtn.Name = "FindDevBtn";
            this.FindDevBtn.Size = new System.Drawing.Size(115, 36);
            this.FindDevBtn.TabIndex = 50;
            this.FindDevBtn.Text = "FindDevice";
            this.FindDevBtn.UseVisualStyleBackColor = false;
            this.FindDevBtn.Visible = false;
            this.FindDevBtn.Click += new System.EventHandler(this.BeginBtn_Click);
            // 
            // ExitBtn
            // 
            this.ExitBtn.BackColor = System.Drawing.Color.White;
            this.ExitBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ExitBtn.Enabled = false;
            this.ExitBtn.Font = new System.Drawing.Font("Tahoma", 9F);
            this.ExitBtn.ImageKey = "(none)";
            this.ExitBtn.Location = new System.Drawing.Point(3, 3);
            this.ExitBtn.Name = "ExitBtn";
            this.ExitBtn.Size = new System.Drawing.Size(115, 36);
            this.ExitBtn.TabIndex = 9;
            this.ExitBtn.Text = "Exit";
            this.ExitBtn.UseVisualStyleBackColor = false;
            this.ExitBtn.Visible = false;
            this.ExitBtn.Click += new System.EventHandler(this.ExitBtn_Click);
            // 
            // UpgradeBtn
            // 
            this.UpgradeBtn.BackColor = System.Drawing.Color.White;
            this.UpgradeBtn.Enabled = false;
            this.UpgradeBtn.Font = new System.Drawing.Font("Tahoma", 9F);
            this.UpgradeBtn.Location = new System.Drawing.Point(372, 3);
            this.UpgradeBtn.Name = "UpgradeBtn";
            this.UpgradeBtn.Size = new System.Drawing.Size(115, 36);
            this.UpgradeBtn.TabIndex = 8;
            this.UpgradeBtn.Text = "Begin Upgrade";
            this.UpgradeBtn.UseVisualStyleBackColor = false;
            this.UpgradeBtn.Click += new System.EventHandler(this.UpgradeBtn_Click);
            // 
            // FormatWarnLbl
            // 
            this.FormatWarnLbl.AutoSize = true;
            this.FormatWarnLbl.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormatWarnLbl.ForeColor = System.Drawing.Color.Red;
            this.FormatWarnLbl.Location = new System.Drawing.Point(172, 402);
            this.FormatWarnLbl.Name = "FormatWarnLbl";
            this.FormatWarnLbl.Size = new System.Drawing.Size(248, 16);
            this.FormatWarnLbl.TabIndex = 35;
            this.FormatWarnLbl.Text = "Warning! your unit will be formatted";
            this.FormatWarnLbl.Visible = false;
            // 
            // HistoryLbl
            // 
            this.HistoryLbl.AutoSize = true;
            this.HistoryLbl.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.HistoryLbl.Location = new System.Drawing.Point(24, 226);
            this.HistoryLbl.Name = "HistoryLbl";
            this.HistoryLbl.Size = new System.Drawing.Size(90, 13);
            this.HistoryLbl.TabIndex = 37;
            this.HistoryLbl.Text = "VersionHistory";
            // 
            // ButtonPanel
            // 
            this.ButtonPanel.Controls.Add(this.setDeviceManuallyBtn);
            this.ButtonPanel.Controls.Add(this.FindDevBtn);
            this.ButtonPanel.Controls.Add(this.ExitBtn);
            this.ButtonPanel.Controls.Add(this.UpgradeBtn);
            this.ButtonPanel.Controls.Add(this.CancelSearchBtn);
            this.ButtonPanel.Location = new System.Drawing.Point(11, 421);
            this.ButtonPanel.Name = "ButtonPanel";
            this.ButtonPanel.Size = new System.Drawing.Size(773, 43);
            this.ButtonPanel.TabIndex = 42;
            // 
            // setDeviceManuallyBtn
            // 
            this.setDeviceManuallyBtn.BackColor = System.Drawing.Color.White;
            this.setDeviceManuallyBtn.Enabled = false;
            this.setDeviceManuallyBtn.Font = new System.Drawing.Font("Tahoma", 9F);
            this.setDeviceManuallyBtn.Location = new System.Drawing.Point(251, 3);
            this.setDeviceManuallyBtn.Name = "setDeviceManuallyBtn";
            this.setDeviceManuallyBtn.Size = new System.Drawing.Size(115, 36);
            this.setDeviceManuallyBtn.TabIndex = 51;
            this.setDeviceManuallyBtn.Text = "Set Device Manually";
            this.setDeviceManuallyBtn.UseVisualStyleBackColor = false;
            this.setDeviceManuallyBtn.Visible = false;
            this.setDeviceManuallyBtn.Click += new System.EventHandler(this.setDeviceManuallyBtn_Click);
            // 
            // CancelSearchBtn
            // 
            this.CancelSearchBtn.BackColor = System.Drawing.Color.White;
            this.CancelSearchBtn.Enabled = false;
            this.CancelSearchBtn.Font = new System.Drawing.Font("Tahoma", 9F);
            this.CancelSearchBtn.Location = new System.Drawing.Point(493, 3);
            this.CancelSearchBtn.Name = "CancelSearchBtn";
            this.CancelSearchBtn.Size = new System.Drawing.Size(115, 36);
            this.CancelSearchBtn.TabIndex = 35;
            this.CancelSearchBtn.Text = "Cancel";
            this.CancelSearchBtn.UseVisualStyleBackColor = false;
            this.CancelSearchBtn.Visible = false;
            // 
            // SelectUpgradePanel
            // 
            this.SelectUpgradePanel.BackColor = System.Drawing.Color.White;
            this.SelectUpgradePanel.Controls.Add(this.PathToUpgradeLbl);
            this.SelectUpgradePanel.Controls.Add(this.busy);
            this.SelectUpgradePanel.Controls.Add(this.UpgradeDrptLbl);
            this.SelectUpgradePanel.Controls.Add(this.SelectUpgradeLbl);
            this.SelectUpgradePanel.Controls.Add(this.LocalUpgradeRB);
            this.SelectUpgradePanel.Controls.Add(this.InternetUpgradeRB);
            this.SelectUpgradePanel.Controls.Add(this.BrowseTxt);
            this.SelectUpgradePanel.Controls.Add(this.ConfigureUpgradePanel);
            this.SelectUpgradePanel.Location = new System.Drawing.Point(442, 81);
            this.SelectUpgradePanel.Name = "SelectUpgradePanel";
            this.SelectUpgradePanel.Size = new System.Drawing.Size(342, 318);
            this.SelectUpgradePanel.TabIndex = 43;
            // 
            // PathToUpgradeLbl
            // 
            this.PathToUpgradeLbl.AutoSize = true;
            this.PathToUpgradeLbl.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.PathToUpgradeLbl.Location = new System.Drawing.Point(31, 274);
            this.PathToUpgradeLbl.Name = "PathToUpgradeLbl";
            this.PathToUpgradeLbl.Size = new System.Drawing.Size(99, 13);
            this.PathToUpgradeLbl.TabIndex = 24;
            this.PathToUpgradeLbl.Text = "PathToLocalFile";
            this.PathToUpgradeLbl.Visible = false;
            // 
            // busy
            // 
            this.busy.Enabled = false;
            this.busy.Image = global::Upgrade_Utility.Properties.Resources.Busy;
            this.busy.Location = new System.Drawing.Point(121, 157);
            this.busy.Name = "busy";
            this.busy.Size = new System.Drawing.Size(100, 99);
            this.busy.TabIndex = 36;
            this.busy.TabStop = false;
            this.busy.Visible = false;
            // 
            // SelectUpgradeLbl
            // 
            this.SelectUpgradeLbl.AutoSize = true;
            this.SelectUpgradeLbl.BackColor = System.Drawing.Color.Transparent;
            this.SelectUpgradeLbl.Font = new System.Drawing.Font("Tahoma", 14.25F);
            this.SelectUpgradeLbl.ForeColor = System.Drawing.Color.DimGray;
            this.SelectUpgradeLbl.Location = new System.Drawing.Point(30, 4);
            this.SelectUpgradeLbl.Name = "SelectUpgradeLbl";
            this.SelectUpgradeLbl.Size = new System.Drawing.Size(138, 23);
            this.SelectUpgradeLbl.TabIndex = 44;
            this.SelectUpgradeLbl.Text = "Select Upgrade";
            // 
            // LocalUpgradeRB
            // 
            this.LocalUpgradeRB.AutoSize = true;
            this.LocalUpgradeRB.Enabled = false;
            this.LocalUpgradeRB.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.LocalUpgradeRB.Location = new System.Drawing.Point(85, 150);
            this.LocalUpgradeRB.Name = "LocalUpgradeRB";
            this.LocalUpgradeRB.Size = new System.Drawing.Size(90, 17);
            this.LocalUpgradeRB.TabIndex = 3;
            this.LocalUpgradeRB.TabStop = true;
            this.LocalUpgradeRB.Text = "LocalUpgrade";
            this.LocalUpgradeRB.UseVisualStyleBackColor = true;
            // 
            // InternetUpgradeRB
            // 
            this.InternetUpgradeRB.AutoSize = true;
            this.InternetUpgradeRB.Enabled = false;
            this.InternetUpgradeRB.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.InternetUpgradeRB.Location = new System.Drawing.Point(85, 134);
            this.InternetUpgradeRB.Name = "InternetUpgradeRB";
            this.InternetUpgradeRB.Size = new System.Drawing.Size(106, 17);
            this.InternetUpgradeRB.TabIndex = 2;
            this.InternetUpgradeRB.TabStop = true;
            this.InternetUpgradeRB.Text = "InternetUpgrade";
            this.InternetUpgradeRB.UseVisualStyleBackColor = true;
            // 
            // ConfigureUpgradePanel
            // 
            this.ConfigureUpgradePanel.BackColor = System.Drawing.Color.Transparent;
            this.ConfigureUpgradePanel.Controls.Add(this.FormatUnitCB);
            this.ConfigureUpgradePanel.Controls.Add(this.SetRTCCB);
            this.ConfigureUpgradePanel.Location = new System.Drawing.Point(1, 293);
            this.ConfigureUpgradePanel.Name = "ConfigureUpgradePanel";
            this.ConfigureUpgradePanel.Size = new System.Drawing.Size(341, 25);
            this.ConfigureUpgradePanel.TabIndex = 45;
            // 
            // FormatUnitCB
            // 
            this.FormatUnitCB.AutoSize = true;
            this.FormatUnitCB.Enabled = false;
            this.FormatUnitCB.Location = new System.Drawing.Point(128, 6);
            this.FormatUnitCB.Name = "FormatUnitCB";
            this.FormatUnitCB.Size = new System.Drawing.Size(92, 17);
            this.FormatUnitCB.TabIndex = 6;
            this.FormatUnitCB.Text = "FormatDevice";
            this.FormatUnitCB.UseVisualStyleBackColor = true;
            this.FormatUnitCB.Visible = false;
            // 
            // SetRTCCB
            // 
            this.SetRTCCB.AutoSize = true;
            this.SetRTCCB.Location = new System.Drawing.Point(21, 6);
            this.SetRTCCB.Name = "SetRTCCB";
            this.SetRTCCB.Size = new System.Drawing.Size(64, 17);
            this.SetRTCCB.TabIndex = 5;
            this.SetRTCCB.Text = "SetRTC";
            this.SetRTCCB.UseVisualStyleBackColor = true;
            // 
            // DeviceDetailsPanel
            // 
            this.DeviceDetailsPanel.Controls.Add(this.bigTick);
            this.DeviceDetailsPanel.Controls.Add(this.deviceDetailsListView);
            this.DeviceDetailsPanel.Controls.Add(this.DeviceLbl);
            this.DeviceDetailsPanel.Controls.Add(this.UnitPicture);
            this.DeviceDetailsPanel.Controls.Add(this.HistoryLbl);
            this.DeviceDetailsPanel.Location = new System.Drawing.Point(11, 81);
            this.DeviceDetailsPanel.Name = "DeviceDetailsPanel";
            this.DeviceDetailsPanel.Size = new System.Drawing.Size(418, 318);
            this.DeviceDetailsPanel.TabIndex = 47;
            // 
            // bigTick
            // 
            this.bigTick.BackColor = System.Drawing.Color.Transparent;
            this.bigTick.Image = global::Upgrade_Utility.Properties.Resources.BigTick;
            this.bigTick.Location = new System.Drawing.Point(32, 59);
            this.bigTick.Name = "bigTick";
            this.bigTick.Size = new System.Drawing.Size(116, 127);
            this.bigTick.TabIndex = 51;
            this.bigTick.TabStop = false;
            this.bigTick.Visible = false;
            // 
            // deviceDetailsListView
            // 
            this.deviceDetailsListView.BackColor = System.Drawing.Color.White;
            this.deviceDetailsListView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.deviceDetailsListView.FullRowSelect = true;
            this.deviceDetailsListView.Location = new System.Drawing.Point(164, 34);
            this.deviceDetailsListView.Name = "deviceDetailsListView";
            this.deviceDetailsListView.OwnerDraw = true;
            this.deviceDetailsListView.Size = new System.Drawing.Size(245, 180);
            this.deviceDetailsListView.TabIndex = 50;
            this.deviceDetailsListView.TabStop = false;
            this.deviceDetailsListView.UseCompatibleStateImageBehavior = false;
            this.deviceDetailsListView.View = System.Windows.Forms.View.Details;
            this.deviceDetailsListView.Visible = false;
            // 
            // DeviceLbl
            // 
            this.DeviceLbl.AutoSize = true;
            this.DeviceLbl.Font = new System.Drawing.Font("Tahoma", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.DeviceLbl.ForeColor = System.Drawing.Color.DarkBlue;
            this.DeviceLbl.Location = new System.Drawing.Point(24, 4);
            this.DeviceLbl.Name = "DeviceLbl";
            this.DeviceLbl.Size = new System.Drawing.Size(73, 23);
            this.DeviceLbl.TabIndex = 49;
            this.DeviceLbl.Text = "Device";
            // 
            // UnitPicture
            // 
            this.UnitPicture.Location = new System.Drawing.Point(24, 34);
            this.UnitPicture.Name = "UnitPicture";
            this.UnitPicture.Size = new System.Drawing.Size(133, 180);
            this.UnitPicture.TabIndex = 48;
            this.UnitPicture.TabStop = false;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.mainToolStrip);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.Logo);
            this.panel1.Controls.Add(this.lineCtrl2);
            this.panel1.Location = new System.Drawing.Point(11, 4);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(773, 71);
            this.panel1.TabIndex = 49;
            // 
            // mainToolStrip
            // 
            this.mainToolStrip.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.mainToolStrip.BackColor = System.Drawing.Color.White;
            this.mainToolStrip.Dock = System.Windows.Forms.DockStyle.None;
            this.mainToolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.mainToolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.optionsToolStripDropDownButton,
            this.toolStripSeparator1,
            this.helpToolStripDropDownButton,
            this.toolStripSeparator2});
            this.mainToolStrip.Location = new System.Drawing.Point(582, 20);
            this.mainToolStrip.Name = "mainToolStrip";
            this.mainToolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.mainToolStrip.Size = new System.Drawing.Size(145, 25);
            this.mainToolStrip.TabIndex = 3;
            this.mainToolStrip.Text = "toolStrip1";
            // 
            // optionsToolStripDropDownButton
            // 
            this.optionsToolStripDropDownButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.removeAllUpgradeFilesToolStripMenuItem});
            this.optionsToolStripDropDownButton.Image = global::Upgrade_Utility.Properties.Resources.OptionsIcon;
            this.optionsToolStripDropDownButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.optionsToolStripDropDownButton.Name = "optionsToolStripDropDownButton";
            this.optionsToolStripDropDownButton.Size = new System.Drawing.Size(73, 22);
            this.optionsToolStripDropDownButton.Text = "&Options";
            // 
            // removeAllUpgradeFilesToolStripMenuItem
            // 
            this.removeAllUpgradeFilesToolStripMenuItem.Name = "removeAllUpgradeFilesToolStripMenuItem";
            this.removeAllUpgradeFilesToolStripMenuItem.Size = new System.Drawing.Size(191, 22);
            this.removeAllUpgradeFilesToolStripMenuItem.Text = "&Remove all upgrade files";
            this.removeAllUpgradeFilesToolStripMenuItem.Click += new System.EventHandler(this.removeAllUpgradeFilesToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // helpToolStripDropDownButton
            // 
            this.helpToolStripDropDownButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.emailLogFileToolStripMenuItem,
            this.checkForUpdatesToolStripMenuItem,
            this.helpContentsToolStripMenuItem,
            this.aboutUpgradeUtilityToolStripMenuItem});
            this.helpToolStripDropDownButton.Image = global::Upgrade_Utility.Properties.Resources.HelpIcon;
            this.helpToolStripDropDownButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.helpToolStripDropDownButton.Name = "helpToolStripDropDownButton";
            this.helpToolStripDropDownButton.Size = new System.Drawing.Size(57, 22);
            this.helpToolStripDropDownButton.Text = "&Help";
            // 
            // emailLogFileToolStripMenuItem
            // 
            this.emailLogFileToolStripMenuItem.Name = "emailLogFileToolStripMenuItem";
            this.emailLogFileToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
            this.emailLogFileToolStripMenuItem.Text = "&Email log file";
            this.emailLogFileToolStripMenuItem.Click += new System.EventHandler(this.emailLogFileToolStripMenuItem_Click);
            // 
            // checkForUpdatesToolStripMenuItem
            // 
            this.checkForUpdatesToolStripMenuItem.Name = "checkForUpdatesToolStripMenuItem";
            this.checkForUpdatesToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
            this.checkForUpdatesToolStripMenuItem.Text = "&Check for updates";
            this.checkForUpdatesToolStripMenuItem.Click += new System.EventHandler(this.checkForUpdatesToolStripMenuItem_Click);
            // 
            // helpContentsToolStripMenuItem
            // 
            this.helpContentsToolStripMenuItem.Name = "helpContentsToolStripMenuItem";
            this.helpContentsToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
            this.helpContentsToolStripMenuItem.Text = "&Help contents";
            this.helpContentsToolStripMenuItem.Click += new System.EventHandler(this.helpContentsToolStripMenuItem_Click);
            // 
            // aboutUpgradeUtilityToolStripMenuItem
            // 
            this.aboutUpgradeUtilityToolStripMenuItem.Name = "aboutUpgradeUtilityToolStripMenuItem";
            this.aboutUpgradeUtilityToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
            this.aboutUpgradeUtilityToolStripMenuItem.Text = "&About Upgrade Utility";
            this.aboutUpgradeUtilityToolStripMenuItem.Click += new System.EventHandler(this.aboutUpgradeUtilityToolStripMenuItem_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Tahoma", 14.25F);
            this.label1.ForeColor = System.Drawing.Color.DimGray;
            this.label1.Location = new System.Drawing.Point(187, 22);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(133, 23);
            this.label1.TabIndex = 48;
            this.label1.Text = "Upgrade Utility";
            // 
            // Logo
            // 
            this.Logo.Image = global::Upgrade_Utility.Properties.Resources.BraraZo;
            this.Logo.InitialImage = null;
            this.Logo.Location = new System.Drawing.Point(20, 12);
            this.Logo.Name = "Logo";
            this.Logo.Size = new System.Drawing.Size(160, 47);
            this.Logo.TabIndex = 1;
            this.Logo.TabStop = false;
            // 
            // lineCtrl2
            // 
            this.lineCtrl2.ForeColor = System.Drawing.Color.DarkGray;
            this.lineCtrl2.Location = new System.Drawing.Point(0, 67);
            this.lineCtrl2.Name = "lineCtrl2";
            this.lineCtrl2.Size = new System.Drawing.Size(782, 1);
            this.lineCtrl2.TabIndex = 0;
            this.lineCtrl2.TabStop = false;
            // 
            // lineCtrl1
            // 
            this.lineCtrl1.ForeColor = System.Drawing.Color.DarkGray;
            this.lineCtrl1.Location = new System.Drawing.Point(435, 111);
            this.lineCtrl1.Name = "lineCtrl1";
            this.lineCtrl1.Size = new System.Drawing.Size(1, 250);
            this.lineCtrl1.TabIndex = 48;
            this.lineCtrl1.TabStop = false;
            // 
            // UpgradeCtrl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.lineCtrl1);
            this.Controls.Add(this.FormatWarnLbl);
            this.Controls.Add(this.DeviceDetailsPanel);
            this.Controls.Add(this.SelectUpgradePanel);
            this.Controls.Add(this.ButtonPanel);
            this.Name = "UpgradeCtrl";
            this.Size = new System.Drawing.Size(795, 470);
            this.ButtonPanel.ResumeLayout(false);
            this.SelectUpgradePanel.ResumeLayout(false);
            this.SelectUpgradePanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.busy)).EndInit();
            this.ConfigureUpgradePanel.ResumeLayout(false);
            this.ConfigureUpgradePanel.PerformLayout();
            this.DeviceDetailsPanel.ResumeLayout(false);
            this.DeviceDetailsPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.UnitPicture)).EndInit();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.mainToolStrip.ResumeLayout(false);
            this.mainToolStrip.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Logo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

        internal RadioButton InternetUpgradeRB;
        internal RadioButton LocalUpgradeRB;
        internal TextBox BrowseTxt;
        internal CheckBox SetRTCCB;
        internal CheckBox FormatUnitCB;
        private Label UpgradeDrptLbl;
        private Button FindDevBtn;
        private Button ExitBtn;
        public Button UpgradeBtn;
        private Label FormatWarnLbl;
        private Button CancelSearchBtn;
        private PictureBox busy;
        private Label HistoryLbl;
        private Panel ButtonPanel;
        private Panel SelectUpgradePanel;
        private Label SelectUpgradeLbl;
        private Label PathToUpgradeLbl;
        private Panel ConfigureUpgradePanel;
        private Panel DeviceDetailsPanel;
        private PictureBox UnitPicture;
        private LineCtrl lineCtrl1;
        private Panel panel1;
        private PictureBox Logo;
        private LineCtrl lineCtrl2;
        private Label label1;
        private Label DeviceLbl;
        private ToolStrip mainToolStrip;
        private ToolStripDropDownButton helpToolStripDropDownButton;
        private ToolStripDropDownButton optionsToolStripDropDownButton;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator2;
        private DeviceDetailsListView deviceDetailsListView;
        private TransparentControl bigTick;
        private ToolStripMenuItem removeAllUpgradeFilesToolStripMenuItem;
        private ToolStripMenuItem emailLogFileToolStripMenuItem;
        private ToolStripMenuItem checkForUpdatesToolStripMenuItem;
        private ToolStripMenuItem helpContentsToolStripMenuItem;
        private ToolStripMenuItem aboutUpgradeUtilityToolStripMenuItem;
        private Button setDeviceManuallyBtn;
    }
}
