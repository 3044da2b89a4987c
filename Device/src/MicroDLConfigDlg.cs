/*
 * Holds the settings form for the MicroDL object passed to the constructor. The constructor reads
 * warning levels, display choices and the target-value option from the current user's registry
 * key, falling back to fixed defaults when the key is absent. The two level boxes keep red at or
 * below yellow through their TextChanged handlers, and each paint redraws a banded preview bitmap
 * from those levels. OK_Click checks the four target boxes, shows an erase prompt, then closes the
 * form and makes four calls on the device object in a fixed order. OnResize re-aligns captions to
 * fit translated text and can restack the target radio buttons and the groups below them.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Resources;
using System.Globalization;
using Microsoft.Win32;

namespace Device
{
    /// <summary>
    /// Settings dialog for the device. It loads saved choices from the registry, checks the target
    /// values against fixed ranges, previews the warning levels and, after an erase warning, hands
    /// over to the device object.
    /// </summary>
    public class MicroDLConfigDlg : System.Windows.Forms.Form
    {
        /// <summary>
        /// Registry.GetValue needs the full path, including the hive name, rather than a subkey.
        /// </summary>
        const string keyName = "HKEY_CURRENT_USER\\Software\\Example Vendor\\Device DLL";
 
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label9;
        /// <summary>
        /// The four best-blow criteria share the BestBlowSelection group, so checking one clears
        /// the others; none of them is read or set anywhere in this class.
        /// </summary>
        private System.Windows.Forms.RadioButton FEV1_FVC;
        private System.Windows.Forms.RadioButton pef;
        private System.Windows.Forms.RadioButton fvc;
        internal System.Windows.Forms.Label HeightText;
        internal System.Windows.Forms.Label AgeText;
        internal System.Windows.Forms.Label IDText;
        internal System.Windows.Forms.Label EthnicText;
        internal System.Windows.Forms.Label SexText;
        internal System.Windows.Forms.GroupBox BestBlowSelection;
        internal System.Windows.Forms.GroupBox PatientDetailsGroup;
        /// <summary>
        /// These two radio buttons share TargetValuesGroup, so checking one, in code or by click,
        /// clears the other; only bestPersonalValues is read from the registry, and predictedValues
        /// is derived from it on load.
        /// </summary>
        internal System.Windows.Forms.RadioButton bestPersonalValues;
        internal System.Windows.Forms.RadioButton predictedValues;
        internal System.Windows.Forms.GroupBox TargetValuesGroup;
        internal System.Windows.Forms.GroupBox DisplayOptionsGroup;
        internal System.Windows.Forms.GroupBox PercentBestGroup;
        internal System.Windows.Forms.GroupBox WarningLevelsGroup;
        internal System.Windows.Forms.Label red;
        internal System.Windows.Forms.Label yellow;
        internal System.Windows.Forms.Button OK;
        internal System.Windows.Forms.Button Cancel;
        internal System.Windows.Forms.CheckBox FEV1Display;
        internal System.Windows.Forms.CheckBox FVCDisplay;
        internal System.Windows.Forms.CheckBox FERDisplay;
        internal System.Windows.Forms.CheckBox PEFDisplay;
        internal System.Windows.Forms.CheckBox PEFp;
        internal System.Windows.Forms.CheckBox FVCp;
        internal System.Windows.Forms.CheckBox FEV1p;
        internal System.Windows.Forms.CheckBox FERp;
        internal System.Windows.Forms.TextBox FERText;
        internal System.Windows.Forms.TextBox PEFText;
        internal System.Windows.Forms.TextBox FVCText;
        internal System.Windows.Forms.TextBox FEV1Text;
        /// <summary>
        /// The level boxes have no KeyPress filter; their TextChanged handlers parse, clamp and
        /// cross-adjust whatever is typed.
        /// </summary>
        internal System.Windows.Forms.TextBox redLevel;
        internal System.Windows.Forms.TextBox yellowLevel;
        /// <summary>
        /// The designer gives this box a size of 210 by 100, and the constructor copies that size
        /// into the preview bitmap.
        /// </summary>
        private System.Windows.Forms.PictureBox levelsGrid;
        internal System.Windows.Forms.Label patientID;
        internal System.Windows.Forms.Label patientAge;
        internal System.Windows.Forms.Label patientHeight;
        internal System.Windows.Forms.Label patientEthnic;
        internal System.Windows.Forms.Label patientSex;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;
        public System.Windows.Forms.RadioButton fev1;
        /// <summary>
        /// The bitmap size is captured once in the constructor, so later size changes to levelsGrid
        /// do not change it.
        /// </summary>
        private int m_width, m_height;
        /// <summary>
        /// Percent heights of the red and yellow bands. Red starts at 40 and yellow at 0 until the
        /// constructor's first assignments to the level boxes run the handlers, which then keep red
        /// no higher than yellow.
        /// </summary>
        private int m_redLevel = 40;
        /// <summary>
        /// m_bmp is the only drawing surface, and m_levelsGraphics, which draws into it, is shared
        /// by DrawLevels and DrawGrid for the life of the form.
        /// </summary>
        private Bitmap m_bmp;
        private Graphics m_levelsGraphics;
        private int m_yellowLevel;
        /// <summary>
        /// Receives the four setup calls in OK_Click; the cast in the constructor throws
        /// InvalidCastException for any non-null object of another type.
        /// </summary>
        MicroDL m_oDl;
        public MicroDLConfigDlg(object oDl)
        {
            //
            // Required for Windows Form Designer support
            //
            m_oDl = (MicroDL)oDl;
            // InitializeComponent must run first, because the size read below and every control
            // assignment after it need the controls to exist.
            InitializeComponent();
            // The preview bitmap takes its size from the picture box once, here. Drawing assumes 1
            // pixel per percent, so it relies on the box being 100 pixels high.
            m_width = levelsGrid.Width;
            m_height = levelsGrid.Height;
            // The bitmap and its Graphics are made once and drawn over on each paint, not
            // recreated.
            m_bmp = new Bitmap(m_width, m_height);
            m_levelsGraphics = System.Drawing.Graphics.FromImage(m_bmp);
            try
            {
                // Registry.GetValue returns null when the key itself is missing, and ToString on
                // that lands in the NullReferenceException handler. A missing value under an
                // existing key returns the default passed in. Yellow is loaded before red because
                // each assignment fires its TextChanged handler, which adjusts the other level.
                yellowLevel.Text = Registry.GetValue(keyName, "yellowLevel", 70).ToString();
                redLevel.Text = Registry.GetValue(keyName, "redLevel", 40).ToString();
                // When the key exists but a value is missing, the default passed is the box's
                // current Checked state, which is the designer's unchecked value, so that box
                // stays cleared; only a missing key reaches the all-checked defaults in the catch
                // block.
                FEV1Display.Checked = bool.Parse(Registry.GetValue(keyName, "DisplayFEV1", FEV1Display.Checked).ToString());
                FVCDisplay.Checked = bool.Parse(Registry.GetValue(keyName, "DisplayFVC", FVCDisplay.Checked).ToString());
                PEFDisplay.Checked = bool.Parse(Registry.GetValue(keyName, "DisplayPEF", PEFDisplay.Checked).ToString());
                FERDisplay.Checked = bool.Parse(Registry.GetValue(keyName, "DisplayFER", FERDisplay.Checked).ToString());
                FEV1p.Checked = bool.Parse(Registry.GetValue(keyName, "BestFEV1", FEV1p.Checked).ToString());
                FVCp.Checked = bool.Parse(Registry.GetValue(keyName, "BestFVC", FVCp.Checked).ToString());
                PEFp.Checked = bool.Parse(Registry.GetValue(keyName, "BestPEF", PEFp.Checked).ToString());
                FERp.Checked = bool.Parse(Registry.GetValue(keyName, "BestFER", FERp.Checked).ToString());
                bestPersonalValues.Checked = bool.Parse(Registry.GetValue(keyName, "UseBestPersonal", 
                                            bestPersonalValues.Checked).ToString());
                // Clearing one radio button does not check its partner, so predicted values is
                // checked explicitly to keep one option selected.
                if(!bestPersonalValues.Checked)
                {
                    predictedValues.Checked = true;
                }
            }
            catch (NullReferenceException)
            {
                // Fallback for an absent key: levels 70 and 40 as in the defaults above, every
                // check box on, and best personal values selected, which clears predictedValues
                // through the shared group.
                yellowLevel.Text = "70";
                redLevel.Text = "40";
                FEV1Display.Checked = true;
                FVCDisplay.Checked = true;
                PEFDisplay.Checked = true;
                FERDisplay.Checked = true;
                FEV1p.Checked = true;
                FVCp.Checked = true;
                PEFp.Checked = true;
                FERp.Checked = true;
                bestPersonalValues.Checked = true;
            }
            // Removing before adding leaves exactly one subscription per box.
            FEV1Text.KeyPress -= Text_KeyPress;
            FEV1Text.KeyPress += Text_KeyPress;
            FVCText.KeyPress -= Text_KeyPress;
            FVCText.KeyPress += Text_KeyPress;
            PEFText.KeyPress -= Text_KeyPress;
            PEFText.KeyPress += Text_KeyPress;
            FERText.KeyPress -= Text_KeyPress;
            FERText.KeyPress += Text_KeyPress;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed-pixel layout that OnResize later adjusts. It wires OK to OK_Click and
        /// both level boxes to their TextChanged handlers. Cancel has no handler and carries
        /// DialogResult.Cancel, which closes the form when it is shown with ShowDialog.
        /// </summary>
        private void InitializeComponent()
        {
            this.PatientDetailsGroup = new System.Windows.Forms.GroupBox();
            this.EthnicText = new System.Windows.Forms.Label();
            this.SexText = new System.Windows.Forms.Label();
            this.HeightText = new System.Windows.Forms.Label();
            this.AgeText = new System.Windows.Forms.Label();
            this.IDText = new System.Windows.Forms.Label();
            this.patientEthnic = new System.Windows.Forms.Label();
            this.patientSex = new System.Windows.Forms.Label();
            this.patientHeight = new System.Windows.Forms.Label();
            this.patientAge = new System.Windows.Forms.Label();
            this.patientID = new System.Windows.Forms.Label();
            this.OK = new System.Windows.Forms.Button();
            this.Cancel = new System.Windows.Forms.Button();
            this.TargetValuesGroup = new System.Windows.Forms.GroupBox();
            this.predictedValues = new System.Windows.Forms.RadioButton();
            this.bestPersonalValues = new System.Windows.Forms.RadioButton();
            this.label9 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.FERText = new System.Windows.Forms.TextBox();
            this.PEFText = new System.Windows.Forms.TextBox();
            this.FVCText = new System.Windows.Forms.TextBox();
            this.FEV1Text = new System.Windows.Forms.TextBox();
            this.DisplayOptionsGroup = new System.Windows.Forms.GroupBox();
            this.PercentBestGroup = new System.Windows.Forms.GroupBox();
            this.FERp = new System.Windows.Forms.CheckBox();
            this.PEFp = new System.Windows.Forms.CheckBox();
            this.FVCp = new System.Windows.Forms.CheckBox();
            this.FEV1p = new System.Windows.Forms.CheckBox();
            this.FERDisplay = new System.Windows.Forms.CheckBox();
            this.PEFDisplay = new System.Windows.Forms.CheckBox();
            this.FVCDisplay = new System.Windows.Forms.CheckBox();
            this.FEV1Display = new System.Windows.Forms.CheckBox();
            this.BestBlowSelection = new System.Windows.Forms.GroupBox();
            this.pef = new System.Windows.Forms.RadioButton();
            this.fvc = new System.Windows.Forms.RadioButton();
            this.fev1 = new System.Windows.Forms.RadioButton();
            this.FEV1_FVC = new System.Windows.Forms.RadioButton();
            this.WarningLevelsGroup = new System.Windows.Forms.GroupBox();
            this.redLevel = new System.Windows.Forms.TextBox();
            this.yellowLevel = new System.Windows.Forms.TextBox();
            this.red = new System.Windows.Forms.Label();
            this.yellow = new System.Windows.Forms.Label();
            this.levelsGrid = new System.Windows.Forms.PictureBox();
            this.PatientDetailsGroup.SuspendLayout();
            this.TargetValuesGroup.SuspendLayout();
            this.DisplayOptionsGroup.SuspendLayout();
            this.PercentBestGroup.SuspendLayout();
            this.BestBlowSelection.SuspendLayout();
            this.WarningLevelsGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.levelsGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // PatientDetailsGroup
            // 
            this.PatientDetailsGroup.Controls.Add(this.EthnicText);
            this.PatientDetailsGroup.Controls.Add(this.SexText);
            this.PatientDetailsGroup.Controls.Add(this.HeightText);
            this.PatientDetailsGroup.Controls.Add(this.AgeText);
            this.PatientDetailsGroup.Controls.Add(this.IDText);
            this.PatientDetailsGroup.Controls.Add(this.patientEthnic);
            this.PatientDetailsGroup.Controls.Add(this.patientSex);
            this.PatientDetailsGroup.Controls.Add(this.patientHeight);
            this.PatientDetailsGroup.Controls.Add(this.patientAge);
            this.PatientDetailsGroup.Controls.Add(this.patientID);
            this.PatientDetailsGroup.Location = new System.Drawing.Point(12, 12);
            this.PatientDetailsGroup.Name = "PatientDetailsGroup";
            this.PatientDetailsGroup.Size = new System.Drawing.Size(368, 98);
            this.PatientDetailsGroup.TabIndex = 0;
            this.PatientDetailsGroup.TabStop = false;
            this.PatientDetailsGroup.Text = "Patient Details";
            // 
            // EthnicText
            // 
            this.EthnicText.AutoSize = true;
            this.EthnicText.Location = new System.Drawing.Point(269, 67);
            this.EthnicText.Name = "EthnicText";
            this.EthnicText.Size = new System.Drawing.Size(0, 13);
            this.EthnicText.TabIndex = 9;
            // 
            // SexText
            // 
            this.SexText.AutoSize = true;
            this.SexText.Location = new System.Drawing.Point(269, 43);
            this.SexText.Name = "SexText";
            this.SexText.Size = new System.Drawing.Size(0, 13);
            this.SexText.TabIndex = 8;
            // 
            // HeightText
            // 
            this.HeightText.AutoSize = true;
            this.HeightText.Location = new System.Drawing.Point(98, 67);
            this.HeightText.Name = "HeightText";
            this.HeightText.Size = new System.Drawing.Size(0, 13);
            this.HeightText.TabIndex = 7;
            // 
            // AgeText
            // 
            this.AgeText.AutoSize = true;
            this.AgeText.Location = new System.Drawing.Point(98, 43);
            this.AgeText.Name = "AgeText";
            this.AgeText.Size = new System.Drawing.Size(0, 13);
            this.AgeText.TabIndex = 6;
            // 
            // IDText
            // 
            this.IDText.AutoSize = true;
            this.IDText.Location = new System.Drawing.Point(98, 21);
            this.IDText.Name = "IDText";
            this.IDText.Size = new System.Drawing.Size(0, 13);
            this.IDText.TabIndex = 5;
            // 
            // patientEthnic
            // 
            this.patientEthnic.AutoSize = true;
            this.patientEthnic.Location = new System.Drawing.Point(172, 67);
            this.patientEthnic.MaximumSize = new System.Drawing.Size(150, 0);
            this.patientEthnic.Name = "patientEthnic";
            this.patientEthnic.Size = new System.Drawing.Size(91, 13);
            this.patientEthnic.TabIndex = 4;
            this.patientEthnic.Text = "Ethinc Correction:";
            // 
            // patientSex
            // 
            this.patientSex.AutoSize = true;
            this.patientSex.Location = new System.Drawing.Point(235, 43);
            this.patientSex.MaximumSize = new System.Drawing.Size(150, 0);
            this.patientSex.Name = "patientSex";
            this.patientSex.Size = new System.Drawing.Size(28, 13);
            this.patientSex.TabIndex = 3;
            this.patientSex.Text = "Sex:";
            // 
            // patientHeight
            // 
            this.patientHeight.AutoSize = true;
            this.patientHeight.Location = new System.Drawing.Point(55, 67);
            this.patientHeight.MaximumSize = new System.Drawing.Size(80, 0);
            this.patientHeight.Name = "patientHeight";
            this.patientHeight.Size = new System.Drawing.Size(41, 13);
            this.patientHeight.TabIndex = 2;
            this.patientHeight.Text = "Height:";
            // 
            // patientAge
            // 
            this.patientAge.AutoSize = true;
            this.patientAge.Location = new System.Drawing.Point(61, 43);
            this.patientAge.MaximumSize = new System.Drawing.Size(80, 0);
            this.patientAge.Name = "patientAge";
            this.patientAge.Size = new System.Drawing.Size(29, 13);
            this.patientAge.TabIndex = 1;
            this.patientAge.Text = "Age:";
            // 
            // patientID
            // 
            this.patientID.AutoSize = true;
            this.patientID.Location = new System.Drawing.Point(69, 21);
            this.patientID.MaximumSize = new System.Drawing.Size(80, 0);
            this.patientID.Name = "patientID";
            this.patientID.Size = new System.Drawing.Size(21, 13);
            this.patientID.TabIndex = 0;
            this.patientID.Text = "ID:";
            // 
            // OK
            // 
            this.OK.Cursor = System.Windows.Forms.Cursors.Default;
            this.OK.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            this.OK.Location = new System.Drawing.Point(87, 520);
            this.OK.Name = "OK";
            this.OK.Size = new System.Drawing.Size(99, 23);
            this.OK.TabIndex = 1;
            this.OK.Text = "OK";
            this.OK.UseVisualStyleBackColor = true;
            this.OK.Click += new System.EventHandler(this.OK_Click);
            // 
            // Cancel
            // 
            this.Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.Cancel.Location = new System.Drawing.Point(208, 520);
            this.Cancel.Name = "Cancel";
            this.Cancel.Size = new System.Drawing.Size(99, 23);
            this.Cancel.TabIndex = 2;
            this.Cancel.Text = "Cancel";
            this.Cancel.UseVisualStyleBackColor = true;
            // 
            // TargetValuesGroup
            // 
            this.TargetValuesGroup.Controls.Add(this.predictedValues);
            this.TargetValuesGroup.Controls.Add(this.bestPersonalValues);
            this.TargetValuesGroup.Controls.Add(this.label9);
            this.TargetValuesGroup.Controls.Add(this.label8);
            this.TargetValuesGroup.Controls.Add(this.label7);
            this.TargetValuesGroup.Controls.Add(this.label6);
            this.TargetValuesGroup.Controls.Add(this.FERText);
            this.TargetValuesGroup.Controls.Add(this.PEFText);
            this.TargetValuesGroup.Controls.Add(this.FVCText);
            this.TargetValuesGroup.Controls.Add(this.FEV1Text);
            this.TargetValuesGroup.Location = new System.Drawing.Point(12, 117);
            this.TargetValuesGroup.Name = "TargetValuesGroup";
            this.TargetValuesGroup.Size = new System.Drawing.Size(368, 70);
            this.TargetValuesGroup.TabIndex = 4;
            this.TargetValuesGroup.TabStop = false;
            this.TargetValuesGroup.Text = "Target Values";
            // 
            // predictedValues
            // 
            this.predictedValues.AutoSize = true;
            this.predictedValues.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.predictedValues.Location = new System.Drawing.Point(208, 43);
            this.predictedValues.Name = "predictedValues";
            this.predictedValues.Size = new System.Drawing.Size(127, 17);
            this.predictedValues.TabIndex = 9;
            this.predictedValues.TabStop = true;
            this.predictedValues.Text = "Use Predicted Values";
            this.predictedValues.UseVisualStyleBackColor = true;
            // 
            // bestPersonalValues
            // 
            this.bestPersonalValues.AutoSize = true;
            this.bestPersonalValues.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bestPersonalValues.Location = new System.Drawing.Point(23, 43);
            this.bestPersonalValues.Name = "bestPersonalValues";
            this.bestPersonalValues.Size = new System.Drawing.Size(147, 17);
            this.bestPersonalValues.TabIndex = 8;
            this.bestPersonalValues.TabStop = true;
            this.bestPersonalValues.Text = "Use Best Personal Values";
            this.bestPersonalValues.UseVisualStyleBackColor = true;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(266, 21);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(41, 13);
            this.label9.TabIndex = 7;
            this.label9.Text = "FEV1%";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(181, 21);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(27, 13);
            this.label8.TabIndex = 6;
            this.label8.Text = "PEF";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(95, 21);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(27, 13);
            this.label7.TabIndex = 5;
            this.label7.Text = "FVC";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(6, 21);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(33, 13);
            this.label6.TabIndex = 4;
            this.label6.Text = "FEV1";
            // 
            // FERText
            // 
            this.FERText.Location = new System.Drawing.Point(313, 16);
            this.FERText.Name = "FERText";
            this.FERText.Size = new System.Drawing.Size(46, 20);
            this.FERText.TabIndex = 3;
            // 
            // PEFText
            // 
            this.PEFText.Location = new System.Drawing.Point(214, 16);
            this.PEFText.Name = "PEFText";
            this.PEFText.Size = new System.Drawing.Size(46, 20);
            this.PEFText.TabIndex = 2;
            // 
            // FVCText
            // 
            this.FVCText.Location = new System.Drawing.Point(128, 16);
            this.FVCText.Name = "FVCText";
            this.FVCText.Size = new System.Drawing.Size(46, 20);
            this.FVCText.TabIndex = 1;
            // 
            // FEV1Text
            // 
            this.FEV1Text.Location = new System.Drawing.Point(44, 16);
            this.FEV1Text.Name = "FEV1Text";
            this.FEV1Text.Size = new System.Drawing.Size(46, 20);
            this.FEV1Text.TabIndex = 0;
            // 
            // DisplayOptionsGroup
            // 
            this.DisplayOptionsGroup.Controls.Add(this.PercentBestGroup);
            this.DisplayOptionsGroup.Controls.Add(this.FERDisplay);
            this.DisplayOptionsGroup.Controls.Add(this.PEFDisplay);
            this.DisplayOptionsGroup.Controls.Add(this.FVCDisplay);
            this.DisplayOptionsGroup.Controls.Add(this.FEV1Display);
            this.DisplayOptionsGroup.Location = new System.Drawing.Point(12, 197);
            this.DisplayOptionsGroup.Name = "DisplayOptionsGroup";
            this.DisplayOptionsGroup.Size = new System.Drawing.Size(368, 106);
            this.DisplayOptionsGroup.TabIndex = 5;
            this.DisplayOptionsGroup.TabStop = false;
            this.DisplayOptionsGroup.Text = "Display Options";
            // 
            // PercentBestGroup
            // 
            this.PercentBestGroup.Controls.Add(this.FERp);
            this.PercentBestGroup.Controls.Add(this.PEFp);
            this.PercentBestGroup.Controls.Add(this.FVCp);
            this.PercentBestGroup.Controls.Add(this.FEV1p);
            this.PercentBestGroup.Location = new System.Drawing.Point(9, 48);
            this.PercentBestGroup.Name = "PercentBestGroup";
            this.PercentBestGroup.Size = new System.Drawing.Size(350, 48);
            this.PercentBestGroup.TabIndex = 6;
            this.PercentBestGroup.TabStop = false;
            this.PercentBestGroup.Text = "Percentage of Best Blow";
            // 
            // FERp
            // 
            this.FERp.AutoSize = true;
            this.FERp.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.FERp.Location = new System.Drawing.Point(266, 19);
            this.FERp.Name = "FERp";
            this.FERp.Size = new System.Drawing.Size(60, 17);
            this.FERp.TabIndex = 3;
            this.FERp.Text = "FEV1%";
            this.FERp.UseVisualStyleBackColor = true;
            // 
            // PEFp
            // 
            this.PEFp.AutoSize = true;
            this.PEFp.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.PEFp.Location = new System.Drawing.Point(187, 19);
            this.PEFp.Name = "PEFp";
            this.PEFp.Size = new System.Drawing.Size(46, 17);
            this.PEFp.TabIndex = 2;
            this.PEFp.Text = "PEF";
            this.PEFp.UseVisualStyleBackColor = true;
            // 
            // FVCp
            // 
            this.FVCp.AutoSize = true;
            this.FVCp.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.FVCp.Location = new System.Drawing.Point(104, 20);
            this.FVCp.Name = "FVCp";
            this.FVCp.Size = new System.Drawing.Size(46, 17);
            this.FVCp.TabIndex = 1;
            this.FVCp.Text = "FVC";
            this.FVCp.UseVisualStyleBackColor = true;
            // 
            // FEV1p
            // 
            this.FEV1p.AutoSize = true;
            this.FEV1p.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.FEV1p.Location = new System.Drawing.Point(22, 20);
            this.FEV1p.Name = "FEV1p";
            this.FEV1p.Size = new System.Drawing.Size(52, 17);
            this.FEV1p.TabIndex = 0;
            this.FEV1p.Text = "FEV1";
            this.FEV1p.UseVisualStyleBackColor = true;
            // 
            // FERDisplay
            // 
            this.FERDisplay.AutoSize = true;
            this.FERDisplay.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.FERDisplay.Location = new System.Drawing.Point(275, 25);
            this.FERDisplay.Name = "FERDisplay";
            this.FERDisplay.Size = new System.Drawing.Size(60, 17);
            this.FERDisplay.TabIndex = 3;
            this.FERDisplay.Text = "FEV1%";
            this.FERDisplay.UseVisualStyleBackColor = true;
            // 
            // PEFDisplay
            // 
            this.PEFDisplay.AutoSize = true;
            this.PEFDisplay.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.PEFDisplay.Location = new System.Drawing.Point(196, 25);
            this.PEFDisplay.Name = "PEFDisplay";
            this.PEFDisplay.Size = new System.Drawing.Size(46, 17);
            this.PEFDisplay.TabIndex = 2;
            this.PEFDisplay.Text = "PEF";
            this.PEFDisplay.UseVisualStyleBackColor = true;
            // 
            // FVCDisplay
            // 
            this.FVCDisplay.AutoSize = true;
            this.FVCDisplay.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.FVCDisplay.Location = new System.Drawing.Point(113, 25);
            this.FVCDisplay.Name = "FVCDisplay";
            this.FVCDisplay.Size = new System.Drawing.Size(46, 17);
            this.FVCDisplay.TabIndex = 1;
            this.FVCDisplay.Text = "FVC";
            this.FVCDisplay.UseVisualStyleBackColor = true;
            // 
            // FEV1Display
            // 
            this.FEV1Display.AutoSize = true;
            this.FEV1Display.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.FEV1Display.Location = new System.Drawing.Point(31, 25);
            this.FEV1Display.Name = "FEV1Display";
            this.FEV1Display.Size = new System.Drawing.Size(52, 17);
            this.FEV1Display.TabIndex = 0;
            this.FEV1Display.Text = "FEV1";
            this.FEV1Display.UseVisualStyleBackColor = true;
            // 
            // BestBlowSelection
            // 
            this.BestBlowSelection.Controls.Add(this.pef);
            this.BestBlowSelection.Controls.Add(this.fvc);
            this.BestBlowSelection.Controls.Add(this.fev1);
            this.BestBlowSelection.Controls.Add(this.FEV1_FVC);
            this.BestBlowSelection.Location = new System.Drawing.Point(12, 312);
            this.BestBlowSelection.Name = "BestBlowSelection";
            this.BestBlowSelection.Size = new System.Drawing.Size(368, 45);
            this.BestBlowSelection.TabIndex = 6;
            this.BestBlowSelection.TabStop = false;
            this.BestBlowSelection.Text = "Best Blow Selection Criteria";
            // 
            // pef
            // 
            this.pef.AutoSize = true;
            this.pef.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.pef.Location = new System.Drawing.Point(290, 19);
            this.pef.Name = "pef";
            this.pef.Size = new System.Drawing.Size(45, 17);
            this.pef.TabIndex = 3;
            this.pef.TabStop = true;
            this.pef.Text = "PEF";
            this.pef.UseVisualStyleBackColor = true;
            // 
            // fvc
            // 
            this.fvc.AutoSize = true;
            this.fvc.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.fvc.Location = new System.Drawing.Point(197, 19);
            this.fvc.Name = "fvc";
            this.fvc.Size = new System.Drawing.Size(45, 17);
            this.fvc.TabIndex = 2;
            this.fvc.TabStop = true;
            this.fvc.Text = "FVC";
            this.fvc.UseVisualStyleBackColor = true;
            // 
            // fev1
            // 
            this.fev1.AutoSize = true;
            this.fev1.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.fev1.Location = new System.Drawing.Point(108, 19);
            this.fev1.Name = "fev1";
            this.fev1.Size = new System.Drawing.Size(51, 17);
            this.fev1.TabIndex = 1;
            this.fev1.TabStop = true;
            this.fev1.Text = "FEV1";
            this.fev1.UseVisualStyleBackColor = true;
            // 
            // FEV1_FVC
            // 
            this.FEV1_FVC.AutoSize = true;
            this.FEV1_FVC.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.FEV1_FVC.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.FEV1_FVC.Location = new System.Drawing.Point(6, 19);
            this.FEV1_FVC.Name = "FEV1_FVC";
            this.FEV1_FVC.Size = new System.Drawing.Size(77, 17);
            this.FEV1_FVC.TabIndex = 0;
            this.FEV1_FVC.TabStop = true;
            this.FEV1_FVC.Text = "FEV1+FVC";
            this.FEV1_FVC.UseVisualStyleBackColor = true;
            // 
            // WarningLevelsGroup
            // 
            this.WarningLevelsGroup.Controls.Add(this.redLevel);
            this.WarningLevelsGroup.Controls.Add(this.yellowLevel);
            this.WarningLevelsGroup.Controls.Add(this.red);
            this.WarningLevelsGroup.Controls.Add(this.yellow);
            this.WarningLevelsGroup.Controls.Add(this.levelsGrid);
            this.WarningLevelsGroup.Location = new System.Drawing.Point(12, 368);
            this.WarningLevelsGroup.Name = "WarningLevelsGroup";
            this.WarningLevelsGroup.Size = new System.Drawing.Size(368, 132);
            this.WarningLevelsGroup.TabIndex = 7;
            this.WarningLevelsGroup.TabStop = false;
            this.WarningLevelsGroup.Text = "Warning Levels";
            // 
            // redLevel
            // 
            this.redLevel.Location = new System.Drawing.Point(301, 92);
            this.redLevel.Name = "redLevel";
            this.redLevel.Size = new System.Drawing.Size(46, 20);
            this.redLevel.TabIndex = 4;
            this.redLevel.TextChanged += new System.EventHandler(this.redLevel_TextChanged);
            // 
            // yellowLevel
            // 
            this.yellowLevel.Location = new System.Drawing.Point(301, 53);
            this.yellowLevel.Name = "yellowLevel";
            this.yellowLevel.Size = new System.Drawing.Size(46, 20);
            this.yellowLevel.TabIndex = 3;
            this.yellowLevel.TextChanged += new System.EventHandler(this.yellowLevel_TextChanged);
            // 
            // red
            // 
            this.red.AutoSize = true;
            this.red.Location = new System.Drawing.Point(244, 95);
            this.red.MaximumSize = new System.Drawing.Size(70, 0);
            this.red.Name = "red";
            this.red.Size = new System.Drawing.Size(55, 13);
            this.red.TabIndex = 2;
            this.red.Text = "Red level:";
            // 
            // yellow
            // 
            this.yellow.AutoSize = true;
            this.yellow.Location = new System.Drawing.Point(233, 56);
            this.yellow.MaximumSize = new System.Drawing.Size(70, 0);
            this.yellow.Name = "yellow";
            this.yellow.Size = new System.Drawing.Size(66, 13);
            this.yellow.TabIndex = 1;
            this.yellow.Text = "Yellow level:";
            // 
            // levelsGrid
            // 
            this.levelsGrid.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.levelsGrid.Location = new System.Drawing.Point(9, 19);
            this.levelsGrid.Name = "levelsGrid";
            this.levelsGrid.Size = new System.Drawing.Size(210, 100);
            this.levelsGrid.TabIndex = 0;
            this.levelsGrid.TabStop = false;
            // 
            // MicroDLConfigDlg
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(389, 555);
            this.Controls.Add(this.WarningLevelsGroup);
            this.Controls.Add(this.BestBlowSelection);
            this.Controls.Add(this.DisplayOptionsGroup);
            this.Controls.Add(this.TargetValuesGroup);
            this.Controls.Add(this.Cancel);
            this.Controls.Add(this.OK);
            this.Controls.Add(this.PatientDetailsGroup);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MicroDLConfigDlg";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MicroDL Configuration";
            this.PatientDetailsGroup.ResumeLayout(false);
            this.PatientDetailsGroup.PerformLayout();
            this.TargetValuesGroup.ResumeLayout(false);
            this.TargetValuesGroup.PerformLayout();
            this.DisplayOptionsGroup.ResumeLayout(false);
            this.DisplayOptionsGroup.PerformLayout();
            this.PercentBestGroup.ResumeLayout(false);
            this.PercentBestGroup.PerformLayout();
            this.BestBlowSelection.ResumeLayout(false);
            this.BestBlowSelection.PerformLayout();
            this.WarningLevelsGroup.ResumeLayout(false);
            this.WarningLevelsGroup.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.levelsGrid)).EndInit();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// The captions are AutoSize, so their width follows the translated text. Each caption is
        /// right-aligned against the left edge of the label or box it describes.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Example: IDText sits at x 98 and the caption "ID:" is 21 pixels wide, so patientID
            // moves to x 77 on the same row. The value labels start empty with zero width, so only
            // their left edge matters.
            patientID.Location = new Point(IDText.Left - patientID.Width, IDText.Top);
            patientAge.Location = new Point(AgeText.Left - patientAge.Width, AgeText.Top);
            patientHeight.Location = new Point(HeightText.Left - patientHeight.Width, HeightText.Top);
            patientEthnic.Location = new Point(EthnicText.Left - patientEthnic.Width, EthnicText.Top);
            patientSex.Location = new Point(SexText.Left - patientSex.Width, SexText.Top);
            red.Location = new Point(redLevel.Left - red.Width, redLevel.Top);
            yellow.Location = new Point(yellowLevel.Left - yellow.Width, yellowLevel.Top);

            //the maximum length of radio button is 150px, if text exceeds, move the radio button and its text
            if (bestPersonalValues.Width > 150 || predictedValues.Width > 150)
            {
                // Chinese UI cultures space the stacked radio buttons and groups by font height.
                // Other cultures use fixed pixel gaps.
                int groupTop = 0;
                int top = 0;
                if (Thread.CurrentThread.CurrentUICulture.Name.Equals("zh-CHS") || Thread.CurrentThread.CurrentUICulture.Name.Equals("zh-CHT"))
                {
                    groupTop = WarningLevelsGroup.Font.Height + 3;
                    top = bestPersonalValues.Font.Height + 6;
                }
                else
                {
                    groupTop = 6;
                    top = 17;
                }
                
                // The target group grows by 17 pixels to make room for the second radio button
                // below the first. The groups beneath are then moved down in turn.
                TargetValuesGroup.Size = new Size(TargetValuesGroup.Width, TargetValuesGroup.Height + 17);
                // Each group is placed from the Bottom of the one above it, so these lines must
                // run top to bottom; in another order a group would be placed against a position
                // that has not moved yet.
                DisplayOptionsGroup.Location = new Point(DisplayOptionsGroup.Left, TargetValuesGroup.Bottom + groupTop);
                BestBlowSelection.Location = new Point(BestBlowSelection.Left, DisplayOptionsGroup.Bottom + groupTop);
                WarningLevelsGroup.Location = new Point(WarningLevelsGroup.Left, BestBlowSelection.Bottom + groupTop);
                // Moves predictedValues under bestPersonalValues at the same left edge, one row
                // lower.
                predictedValues.Location = new Point(bestPersonalValues.Left, bestPersonalValues.Top + top);

                // Moving the checks to the left lines both stacked buttons up on their boxes.
                predictedValues.CheckAlign = ContentAlignment.MiddleLeft;
                bestPersonalValues.CheckAlign = ContentAlignment.MiddleLeft;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The bitmap is redrawn on every paint, so any level change followed by Invalidate
            // shows up in the preview.
            DrawLevels();
            DrawGrid();
            levelsGrid.Image = m_bmp;

        }

        void DrawLevels()
        {
            Color green = Color.LimeGreen;
            Color yellow = Color.Yellow;
            Color red = Color.Red;

            SolidBrush greenBrush = new SolidBrush(green);
            SolidBrush yellowBrush = new SolidBrush(yellow);
            SolidBrush redBrush = new SolidBrush(red);

            // The bands are filled from the bottom up, and red is drawn last so it covers the
            // lower part of yellow. Example: height 100, yellow 70, red 40 gives green for y 0–30,
            // yellow for 30–60 and red for 60–100.
            m_levelsGraphics.FillRectangle(greenBrush, 0, 0, m_width, m_height - m_yellowLevel);
            m_levelsGraphics.FillRectangle(yellowBrush, 0, m_height - m_yellowLevel, m_width, m_yellowLevel);
            // If red ever exceeded yellow, this band would also cover the lower part of the green
            // band; the TextChanged handlers keep red at or below yellow, so the three bands stay
            // ordered.
            m_levelsGraphics.FillRectangle(redBrush, 0, m_height - m_redLevel, m_width, m_redLevel);
        }

        void DrawGrid()
        {
            Pen p = new Pen(Color.Black);

            int i;
            // Horizontal grid lines stop at a fixed 100, which matches the picture box height.
            for (i = 10; i < 100; i += 10)
            {
                // With a 100-pixel height this draws 9 lines, at y 10 through 90.
                m_levelsGraphics.DrawLine(p, 0, i, m_width, i);
            }
            for (i = 10; i < m_width; i += 10)
            {
                // With a width of 210 this draws 20 vertical lines, at x 10 through 200.
                m_levelsGraphics.DrawLine(p, i, 0, i, m_height);
            }

            Pen pline = new Pen(Color.Blue);
            pline.Width = 2.0F;
            // The blue trace uses fixed points and does not depend on any measurement. Only its
            // last point follows the bitmap width.
            Point[] points = 
            {
                new Point(0, 30), 
                new Point(40, 10),
                new Point(80, 40),
                new Point(120, 15),
                new Point(170, 50), 
                new Point(m_width, 30)
            };

            // DrawLines joins the six points into one open line, drawn over the bands and the
            // grid.
            m_levelsGraphics.DrawLines(pline, points);
        }

        /// <summary>
        /// The level is clamped to 0–100. Writing the clamped text back fires redLevel_TextChanged
        /// again with the in-range value.
        /// </summary>
        void SetRedLevel(int level)
        {
            // The raw value is stored before the range check, so an in-range level keeps exactly
            // what was parsed. Example: 150 is stored, then replaced by 100, and the box text
            // becomes "100".
            m_redLevel = level;
            if (m_redLevel < 0)
            {
                redLevel.Text = "0";
                m_redLevel = 0;
            }
            else if (m_redLevel > 100)
            {
                redLevel.Text = "100";
                m_redLevel = 100;
            }

            // Invalidate repaints the form, and OnPaint rebuilds the whole preview from both
            // levels.
            Invalidate();
        }

        /// <summary>
        /// The level is clamped to 0–100. Writing the clamped text back fires
        /// yellowLevel_TextChanged again with the in-range value.
        /// </summary>
        void SetYellowLevel(int level)
        {
            // Example: -5 is stored, then the box text becomes "0", which re-enters the handler
            // with level 0 and stores 0.
            m_yellowLevel = level;
            if (m_yellowLevel < 0)
            {
                yellowLevel.Text = "0";
                m_yellowLevel = 0;
            }
            else if (m_yellowLevel > 100)
            {
                yellowLevel.Text = "100";
                m_yellowLevel = 100;
            }

            // Uses the same repaint path as SetRedLevel.
            Invalidate();
        }

        /// <summary>
        /// Keeps yellow at or above red. Example: red is 40 and the user types 30. Red is lowered
        /// to 30 first, and the nested red handler sees the old yellow above 30, so it only sets
        /// red. Yellow then becomes 30.
        /// </summary>
        private void yellowLevel_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // An empty box leaves the stored level unchanged, so clearing the field does not
                // redraw the preview.
                if(string.IsNullOrEmpty(yellowLevel.Text))
                {
                    return;
                }
                // The typed text is parsed first and compared with the stored red level. Setting
                // redLevel.Text here re-enters redLevel_TextChanged.
                int level = Int32.Parse(yellowLevel.Text, NumberFormatInfo.InvariantInfo);
                if (level < m_redLevel)
                {
                    m_redLevel = level;
                    redLevel.Text = m_redLevel.ToString(CultureInfo.InvariantCulture);
                    SetRedLevel(m_redLevel);
                }
                SetYellowLevel(level);
            }
            catch (FormatException)
            {
                // Text that does not parse is replaced by the last accepted yellow level.
                yellowLevel.Text = m_yellowLevel.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Mirrors yellowLevel_TextChanged and keeps red at or below yellow. Example: yellow is 70
        /// and the user types 80. Yellow is raised to 80 first, then red is set to 80, so the
        /// preview shows green above and red covering the whole yellow band.
        /// </summary>
        private void redLevel_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // As with yellow, clearing the box leaves m_redLevel unchanged.
                if (string.IsNullOrEmpty(redLevel.Text))
                {
                    return;
                }
                // The typed text is parsed first and compared with the stored yellow level.
                // Setting yellowLevel.Text here re-enters yellowLevel_TextChanged.
                int level = Int32.Parse(redLevel.Text, NumberFormatInfo.InvariantInfo);
                if (m_yellowLevel < level)
                {
                    m_yellowLevel = level;
                    yellowLevel.Text = m_yellowLevel.ToString(CultureInfo.InvariantCulture);
                    SetYellowLevel(m_yellowLevel);
                }
                SetRedLevel(level);
            }
            catch (FormatException)
            {
                // Text that does not parse is replaced by the last accepted red level.
                redLevel.Text = m_redLevel.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The accepted ranges are FEV1 and FVC 0–10, PEF 0–1200 and FEV1% 0–100, with both bounds
        /// allowed. The first failing field shows its message and takes focus, and nothing is sent
        /// to the device.
        /// </summary>
        private void OK_Click(object sender, System.EventArgs e)
        {
            // The title and messages are looked up by key through LanguageInterface before any
            // field is checked.
            string title = LanguageInterface.GetString("Device_MicroDLConfig", LanguageText.textSource);
            string error1 = LanguageInterface.GetString(string.Format("PleaseEnterNumberBetween", 0, 10), LanguageText.textSource);
            string error2 = LanguageInterface.GetString(string.Format("PleaseEnterNumberBetween", 0, 1200), LanguageText.textSource);
            string error3 = LanguageInterface.GetString(string.Format("PleaseEnterNumberBetween", 0, 100), LanguageText.textSource);

            //Decimal seperator
            NumberFormatInfo invariantInfo = CultureInfo.InvariantCulture.NumberFormat;
            // The invariant culture's separator is always ".", so the key filter and the parsing
            // below work the same way in every user culture.
            string numberDecimalSeparator = invariantInfo.NumberDecimalSeparator;
            // A '.' sends the text to double parsing. Without one it is parsed as an integer, and
            // empty text fails there with the range message.
            if (FEV1Text.Text.Contains(numberDecimalSeparator))//this is a decimal number
            {
                double fev1Value;
                // Example: "1.5" parses to 1.5 and passes, while "10.5" or a lone "." fails.
                // NumberStyles.Float also allows a sign and an exponent, so "-0.5" parses but
                // fails the lower bound.
                if (!double.TryParse(FEV1Text.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fev1Value) || fev1Value < 0 || fev1Value > 10)
                {
                    MessageBox.Show(error1, title);
                    FEV1Text.Focus();
                    return;
                }
            }
            else
            {
                try
                {
                    // Example: "7" passes and "12" shows error1.
                    if (int.Parse(FEV1Text.Text, CultureInfo.InvariantCulture) < 0 || int.Parse(FEV1Text.Text, CultureInfo.InvariantCulture) > 10)
                    {
                        MessageBox.Show(error1, title);
                        FEV1Text.Focus();
                        return;
                    }
                }
                catch (FormatException)
                {
                    MessageBox.Show(error1, title);
                    FEV1Text.Focus();
                    return;
                }
            }

            if (FVCText.Text.Contains(numberDecimalSeparator))//this is a decimal number
            {
                double fvcValue;
                // Uses the same two-branch check as FEV1, with the same 0–10 range and message.
                if (!double.TryParse(FVCText.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fvcValue) || (fvcValue < 0) || (fvcValue > 10))
                {
                    MessageBox.Show(error1, title);
                    FVCText.Focus();
                    return;
                }
            }
            else
            {
                try
                {
                    if ((Int32.Parse(FVCText.Text, CultureInfo.InvariantCulture) < 0) || (Int32.Parse(FVCText.Text, CultureInfo.InvariantCulture) > 10))
                    {
                        MessageBox.Show(error1, title);
                        FVCText.Focus();
                        return;
                    }
                }
                catch (FormatException)
                {
                    MessageBox.Show(error1, title);
                    FVCText.Focus();
                    return;
                } 
            }

            if (PEFText.Text.Contains(numberDecimalSeparator))//this is a decimal number
            {
                double pefValue;
                // AllowThousands lets "1,000.0" through here as 1000.
                if (!double.TryParse(PEFText.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out pefValue) || (pefValue < 0) || (pefValue > 1200))
                {
                    MessageBox.Show(error2, title);
                    PEFText.Focus();
                    return;
                }
            }
            else
            {
                try
                {
                    // The default integer style rejects a thousands separator, so "1,000" fails
                    // here with error2 even though "1,000.0" passes the decimal branch.
                    if ((Int32.Parse(PEFText.Text, CultureInfo.InvariantCulture) < 0) || (Int32.Parse(PEFText.Text, CultureInfo.InvariantCulture) > 1200))
                    {
                        MessageBox.Show(error2, title);
                        PEFText.Focus();
                        return;
                    }
                }
                catch (FormatException)
                {
                    MessageBox.Show(error2, title);
                    PEFText.Focus();
                    return;
                }
            }

            if (FERText.Text.Contains(numberDecimalSeparator))//this is a decimal number
            {
                double ferValue;
                // FEV1% uses the 0–100 range and error3; it is the last check before the erase
                // prompt.
                if (!double.TryParse(FERText.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out ferValue) || ferValue < 0 || ferValue > 100)
                {
                    MessageBox.Show(error3, title);
                    FERText.Focus();
                    return;
                }
            }
            else
            {
                try
                {
                    if (int.Parse(FERText.Text, CultureInfo.InvariantCulture) < 0 || int.Parse(FERText.Text, CultureInfo.InvariantCulture) > 100)
                    {
                        MessageBox.Show(error3, title);
                        FERText.Focus();
                        return;
                    }
                }
                catch (FormatException)
                {
                    MessageBox.Show(error3, title);
                    FERText.Focus();
                    return;
                }
            }

            // Device setup starts only after the user accepts the erase warning. Cancel leaves the
            // dialog open with the values as entered.
            string text = LanguageInterface.GetString("Device_EraseAllStoredDataPrompt", LanguageText.textSource);
            // MessageBox.Show blocks until the user answers, and only OK lets setup go ahead.
            DialogResult boxResult = MessageBox.Show(text, title, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            if (boxResult == DialogResult.OK)
            {
                // The dialog closes first. The device calls then run in this order: registry
                // values, configuration, warning levels, download.
                Close();
                // None of the four calls takes an argument from the dialog. They are made one
                // after another on this thread before OK_Click returns, after the form has already
                // closed.
                m_oDl.SetRegistryValues();
                m_oDl.SetConfigParameters();
                m_oDl.SetWarningLevels();
                m_oDl.StartDownload();
            }
        }

        /// <summary>
        /// Only digits, the invariant '.' and backspace reach the box, so a minus sign cannot be
        /// typed. Pasted text skips this filter and is checked only in OK_Click.
        /// </summary>
        private void Text_KeyPress(object sender, KeyPressEventArgs e)
        {
            string keyCode = e.KeyChar.ToString();
            //Decimal seperator
            NumberFormatInfo invariantInfo = CultureInfo.InvariantCulture.NumberFormat;
            string numberDecimalSeparator = invariantInfo.NumberDecimalSeparator;
            // Char.IsDigit also accepts non-ASCII Unicode digits.
            if (Char.IsDigit(e.KeyChar))//numbers
            {
                return;
            }
            else if (keyCode.Equals(numberDecimalSeparator))//decimal number seperator
            {
                return;
            }
            else if (e.KeyChar == (char)8)//backspace
            {
                return;
            }
            // Marking the event handled keeps the character out of the text box, for example
            // letters, spaces, "-" and ",".
            e.Handled = true;
        }

        /// <summary>
        /// Runs the layout in OnResize without a real resize event.
        /// </summary>
        public void ResizeControl()
        {
            // OnResize receives null, so base.OnResize passes null EventArgs to any Resize
            // subscribers; the layout code here never reads the argument.
            OnResize(null);
        }
    }
}
