/*
 * Runs the device upgrade screen: it finds a connected device, shows its details, installed module
 * versions and version history, lets the user pick an internet or local upgrade file, and then
 * hands over to a download-progress control. The device and internet interface objects raise
 * events, wired up by HookHandlers, whose string messages are marshalled onto the UI thread and
 * dispatched by the switch in OnInvokeUpdateForm, which shows, hides and enables buttons, panels
 * and radio buttons. UpgradeBtn_Click works out the upgrade source, and ShowDownloadPanel then
 * unhooks those events and adds a DownloadProgressCtrl. Its UpgradeComplete event either shows the
 * finished state or restores the selection screen and hooks the events again. Shared state
 * includes _showProgress, which is replaced on each search or download, the format-warning timer
 * with its toggle flag, and UpgradeUtilityDlg.DevelopmentMode, which changes which buttons appear
 * at each step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Device;

using FenvoRo.WindowsForms.ErrorReporting;
using System.Management;
using Upgrade_Utility.Properties;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;


using FenvoRo.WindowsForms.Help;
using FenvoRo.WindowsForms.Localization;


namespace Upgrade_Utility
{
    /// <summary>
    /// Description for UpgradeCtrl.
    /// </summary>
    public partial class UpgradeCtrl : UserControl
    {
        /// <summary>
        /// Each handler hands its own message to the update it invokes.
        /// </summary>
        private delegate void UpdateFormEventHandler(string message);

        /// <summary>
        /// Used with Invoke so that OnInvokeUpdateModules runs on the UI thread with the module
        /// string from the device object.
        /// </summary>
        private delegate void UpdateModulesHandler(string message);

        /// <summary>
        /// Used with Invoke so that OnInvokeUpdateHistory runs on the UI thread with the history
        /// text from the device object.
        /// </summary>
        private delegate void UpdateHistoryHandler(string message);

        /// <summary>
        ///     DeviceInterface.
        /// </summary>
        private DeviceInterface _device = new DeviceInterface();

        /// <summary>
        ///     InternetInterface
        /// </summary>
        private InternetInterface _internet = new InternetInterface();

        /// <summary>
        ///     Shows the progress of the Device search and the upgrade.
        /// </summary>
        private ShowProgress _showProgress;

        /// <summary>
        ///     FileInterface.
        /// </summary>
        private FileInterface _file = new FileInterface();

        /// <summary>
        ///     Format warning text flash timer.
        /// </summary>
        private System.Windows.Forms.Timer _formatWarnFlashTimer = new System.Windows.Forms.Timer();

        //Used to show flash text
        private bool _flashingWarning;

        /// <summary>
        ///     VersionHistoryList.
        /// </summary>
        private VersionHistoryListView _versionHistoryListView = new VersionHistoryListView();

        /// <summary>
        ///     radioListBox.
        /// </summary>
        private RadioListBox _radioListBox = new RadioListBox();

        /// <summary>
        /// Language button on the main menu bar.
        /// </summary>
        private LanguageToolStripDropDownButton _languageToolStripDropDownButton;

        /// <summary>
        /// Shows progress of download and copy.
        /// </summary>
        private DownloadProgressCtrl _downloadProgress;

        /// <summary>
        /// USB interface object.
        /// </summary>
        private USBInterface _usbInterface;
        
        /// <summary>
        /// Parent form
        /// </summary>
        private Form _parent;

        /// <summary>
        /// USB device is found.
        /// </summary>
        private bool _isDone;

        /// <summary>
        /// Help for the control.
        /// </summary>
        private HelpProvider _help;

        /// <summary>
        /// Control constructor.
        /// </summary>
        /// <param name="parent">Parent form used to create the control.</param>
        public UpgradeCtrl(Form parent)
        {
            
            // The stored parent form is passed to every ShowProgress and DownloadProgressCtrl this
            // control creates later.
            _parent = parent;

            //Initialise component.
            InitializeComponent();
            // The provider is kept for helpContentsToolStripMenuItem_Click, which uses its
            // HelpNamespace and skips showing help when it is null.
            _help = Help.GetHelpProvider(this, @"Upgrade_Details");


            //Panels that will be visible later.
            SetVisibilityUpgradeScreen(false);

            //Create the radioListBox.
            _radioListBox.Location = new Point(LocalUpgradeRB.Left + 10, LocalUpgradeRB.Bottom + 5);
            // The radio list is built in code rather than by the designer and placed just under
            // LocalUpgradeRB; with the designer values (Left 85, Top 150, height 17) it lands at
            // (95, 172).
            SelectUpgradePanel.Controls.Add(_radioListBox);
            
            //Create the Version History list view
            _versionHistoryListView.Location = new Point(UnitPicture.Left - 9, HistoryLbl.Bottom + 5);
            // Placed under the history label and slightly left of the picture; with the designer
            // values this gives (24 - 9, 226 + 13 + 5) = (15, 244).
            DeviceDetailsPanel.Controls.Add(_versionHistoryListView);

            //Reset the upgrade description label.
            UpgradeDrptLbl.Text = string.Empty;  
        
            //Set up event handlers.
            HookHandlers();
            // These UI handlers are attached once, here; HookHandlers attaches only the device and
            // internet events, because ShowDownloadPanel removes those and the incomplete-upgrade
            // path adds them back.
            LocalUpgradeRB.CheckedChanged += LocalUpgradeRB_CheckedChanged;
            InternetUpgradeRB.CheckedChanged += InternetUpgradeRB_CheckedChanged;
            _radioListBox.SelectedIndexChanged += radioListBox_SelectedIndexChanged;
            FormatUnitCB.CheckedChanged += FormatUnitCB_CheckedChanged;
            BrowseTxt.TextChanged += BrowseTxt_TextChanged;

            //set up the language bit
            String langstr = Properties.Settings.Default.Language;
            // Enum.Parse throws ArgumentException if the saved setting is not the name of a
            // LanguageType member, and nothing here catches it, so construction would fail.
            LanguageType language = (LanguageType)Enum.Parse(typeof(LanguageType), langstr);
            // SetApplicationLanguage sets the thread's UI culture and already calls Localize, so
            // the texts are in the chosen language before the button exists.
            SetApplicationLanguage(language);
            // The language button is inserted at index 0 of the tool strip, so it must come after
            // InitializeComponent has created mainToolStrip.
            CreateAndAddLanguageButton(language);

            //Set up the text strings on the control.
            Localize();
        }


        #region events

        /// <summary>
        /// Event to notify the form that a device has been connected.
        /// </summary>
        internal event EventHandler<EventArgs> DeviceConnected;
        /// <summary>
        /// Raises DeviceConnected for whatever subscribed; the null test stops an exception when
        /// nobody has subscribed.
        /// </summary>
        protected virtual void OnDeviceConnected(EventArgs e)
        {
            if (DeviceConnected != null)
            {
                DeviceConnected(this, e);
            }
        }

        /// <summary>
        /// Raised through OnUnloadControl with the same null test as DeviceConnected.
        /// </summary>
        internal event EventHandler<EventArgs> UnloadControl;
        protected virtual void OnUnloadControl(EventArgs e)
        {
            if (UnloadControl != null)
            {
                UnloadControl(this, e);
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        ///     Event handler for a message from the device object. Will execute the delegate to update the form or
        ///     show a dialog, depending on the message that was sent.
        /// </summary>
        /// <param name="sender">Object that called the event.</param>
        /// <param name="e">Event args.</param>
        private void _device_DeviceMessage(object sender, EventArgs e)
        {
            // Null or empty messages are dropped.
            string message = e.ToString();

            // The message text is whatever the event args' ToString returns, so the args type sent
            // by the device object decides the switch case; an empty result means there is nothing
            // to dispatch.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            try
            {
                // Device events can arrive on a worker thread, so Invoke runs the update
                // synchronously on the control's UI thread; on the UI thread itself the method is
                // called directly.
                if (InvokeRequired)
                {
                    Invoke(new UpdateFormEventHandler(OnInvokeUpdateForm), message);
                }
                else
                {
                    OnInvokeUpdateForm(message);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from OnInvokeUpdateForm come back through Invoke and are reported
                // here, so they do not escape into the thread that raised the event.
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Event handler for a message from the internet interface object.
        /// </summary>
        /// <param name="sender">Object that called the event.</param>
        /// <param name="e">Event args.</param>
        private void _internet_OnInternetMessage(object sender, EventArgs e)
        {
            // Internet messages go through the same OnInvokeUpdateForm switch as device messages,
            // so both sources share cases such as "Upgrade Downloaded" and "E_TIMEOUT".
            string message = e.ToString();

            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            try
            {
                if (InvokeRequired)
                {
                    Invoke(new UpdateFormEventHandler(OnInvokeUpdateForm), message);
                }
                else
                {
                    OnInvokeUpdateForm(message);
                }
            }
            catch (Exception ex)
            {
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Event handler for the Device object's modules message.
        /// </summary>
        /// <param name="sender">Object that called the event.</param>
        /// <param name="e">Event args.</param>
        private void _device_InstalledModules(object sender, EventArgs e)
        {
            string message = e.ToString();

            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            try
            {
                // Invoke is used without an InvokeRequired test; Control.Invoke also works when it
                // is called on the owning thread, and if the window handle does not exist yet it
                // throws, which is caught below.
                Invoke(new UpdateModulesHandler(OnInvokeUpdateModules), message);
            }
            catch (Exception ex)
            {
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Event handler for the device object list history message.
        /// </summary>
        /// <param name="sender">Object that called the event.</param>
        /// <param name="e">Event args.</param>
        private void _device_VersionHistory(object sender, EventArgs e)
        {
            string message = e.ToString();

            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            try
            {
                // Same pattern as the modules handler: the history text is always marshalled
                // through Invoke.
                Invoke(new UpdateHistoryHandler(OnInvokeUpdateHistory), message);
            }
            catch (Exception ex)
            {
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Event handler for a message from the internet interface object that will update the progress text box.
        /// </summary>
        /// <param name="sender">Object that called the event.</param>
        /// <param name="e">Event args.</param>
        private void _internet_ProgressText(object sender, EventArgs e)
        {
            // Progress text is dropped while no progress dialog has been created yet, that is,
            // before the first search or download click.
            if (_showProgress != null)
            {
                _showProgress.AppendText(e.ToString());
            }
        }

        /// <summary>
        /// Event handler for a message from the internet interface object that will close the progress text box.
        /// </summary>
        /// <param name="sender">Object that called the event.</param>
        /// <param name="e">Event args.</param>
        private void _internet_CloseProgressBox(object sender, EventArgs e)
        {
            try
            {
                if (_showProgress != null)
                {
                    // CloseDeviceSearchProgress closes whichever dialog _showProgress currently
                    // holds, the device-search one or the internet-download one.
                    _showProgress.CloseDeviceSearchProgress();
                }
            }
            catch (Exception ex)
            {
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
            }
        }

        #endregion

        #region delegates

        /// <summary>
        /// Invoke to update the form controls.
        /// </summary>
        private void OnInvokeUpdateForm(string message)
        {
            //We use a switch to determine what the message is(which came from the fdevice object) and what we must do
            switch (message)
            {
              // Nothing changes on connection alone; the screen is only filled in when the
              // "Compatible" message arrives.
              case "Device Connected":
                break;
              // If a search dialog exists, it is closed and the user is told; an OK answer
              // restores Find and Exit (plus Set Device Manually in development mode) and leaves
              // the case. Any other result, or a null _showProgress, falls through to the lines
              // below.
              case "Device Not Connected":

                if (_showProgress != null)
                {
                    _showProgress.CloseDeviceSearchProgress();
                    DialogResult ok;
                    // The message box has only an OK button, and its result decides whether the
                    // early break is taken.
                    ok = MessageBox.Show(Resources.NO_DEV_CONNECT_MSG, "Upgrade Utility",
                                         MessageBoxButtons.OK, MessageBoxIcon.Hand);

                    if (ok == DialogResult.OK)
                    {
                        ShowFindDeviceButton(true, true);
                        ShowExitButton(true, true);
                        if (UpgradeUtilityDlg.DevelopmentMode)
                        {
                            ShowSetDeviceManuallyButton(true, true);
                        }

                        break;
                    }
                }

                //First show the button (needed when showprogress object is null 
                //as there is no dialog showing).
                if (UpgradeUtilityDlg.DevelopmentMode)
                {
                    // On this path development mode shows only the manual-set button, while other
                    // modes show Find Device; the dialog path above shows both in development
                    // mode.
                    ShowSetDeviceManuallyButton(true, true);
                }
                else
                {
                    ShowFindDeviceButton(true, true);
                }
                ShowExitButton(true, true);

                break;
              // The device was found and accepted: the search dialog is closed, the picture and
              // details list are filled, the selection screen is shown and the local upgrade list
              // is loaded.
              case "Compatible":
                if (UpgradeUtilityDlg.DevelopmentMode)
                {
                    //Hide the set device button and keep it disabled.
                    ShowSetDeviceManuallyButton(false, false);
                    // In development mode the format checkbox is enabled here, and the next test
                    // also makes it visible because its condition includes development mode.
                    FormatUnitCB.Enabled = true;
                }
                // The checkbox stays hidden unless the FormatUnit flag or development mode is set.
                if (UpgradeUtilityDlg.FormatUnit || UpgradeUtilityDlg.DevelopmentMode)
                {
                    //Hide the format button if there are file interface problems.
                    FormatUnitCB.Visible = true;
                    FormatUnitCB.Enabled = true;
                }  

                //Found our device and it is compatible so close the show progress dialog.
                if (_showProgress != null)
                {
                    _showProgress.CloseDeviceSearchProgress();
                }

                // A failure to find the device picture is only logged, not reported to the user,
                // so the rest of the screen is still filled in.
                try
                {
                    //Show device picture.
                    UnitPicture.Image = UpgradeUtilities.ShowDevicePicture(DeviceInterface.DeviceName);
                }
                catch (Exception ex)
                {
                  ExceptionReporter.LogException(new Exception(ex.ToString()));
                }

                // The null/empty test keeps Contains from being called on a null name; for names
                // containing the shorter of the two test strings, the format and clock checkboxes
                // and the history label are disabled and hidden.
                if (!string.IsNullOrEmpty(DeviceInterface.DeviceName))
                {
                  if (DeviceInterface.DeviceName.Contains(@"SpiroUSB 2") || 
                      DeviceInterface.DeviceName.Contains(@"SpiroUSB"))
                  {
                      FormatUnitCB.Enabled = false;
                      SetRTCCB.Enabled = false;
                      FormatUnitCB.Visible = false;
                      SetRTCCB.Visible = false;
                      HistoryLbl.Visible = false;
                  }
                }
                
                //Clear device details list view.
                deviceDetailsListView.Clear();

                //Check for SpiroUSB2 and set the device name accordingly.
                if (DeviceInterface.DeviceName.Contains("SpiroUSB"))
                {
                    // For device names containing this string, the name shown comes from
                    // UpgradeUtilities.ConfigureDevName instead of the raw
                    // DeviceInterface.DeviceName.
                    deviceDetailsListView.AddDeviceName(UpgradeUtilities.ConfigureDevName());
                }
                else
                {
                    deviceDetailsListView.AddDeviceName(DeviceInterface.DeviceName);
                }
                // The name, port and serial number entries are all added before CreateListView is
                // called and the list is made visible.
                deviceDetailsListView.AddCommPort(DeviceInterface.Port);
                deviceDetailsListView.AddSerialNumber(_device.SerialNumber);
                deviceDetailsListView.CreateListView();
                deviceDetailsListView.Visible = true;

                ShowFindDeviceButton(false, false);
                if (UpgradeUtilityDlg.DevelopmentMode)
                {
                    ShowSetDeviceManuallyButton(false, false);
                }
                // SetVisibilityUpgradeScreen shows the panels and the Upgrade button, which stays
                // disabled from the designer until a source or file is chosen; FillRadioListBox
                // then loads the local upgrade files.
                SetVisibilityUpgradeScreen(true);
                FillRadioListBox();

                break;
              // Only a message is shown; the Find and Exit buttons stay hidden, as BeginBtn_Click
              // left them.
              case "Not Compatible":
                //Inform user that device is not compatible.
                MessageBox.Show(Resources.DEVICE_NOT_COMPATIBLE, "Upgrade Utility");

                break;
              // The internet upgrade list has arrived (requested by DownloadInternetUpgrades), so
              // the busy image is hidden and the source radio buttons are set up.
              case "Upgrade Downloaded":
                ShowWaitBitmap(false);

                if (!UpgradeUtilityDlg.DevelopmentMode)
                {
                  // If the button was not already checked, this runs
                  // InternetUpgradeRB_CheckedChanged, which in normal mode clears and disables the
                  // local list and sets the description.
                  InternetUpgradeRB.Checked = true;
                  InternetUpgradeRB.Enabled = true;
                  LocalUpgradeRB.Enabled = true;
                  UpgradeBtn.Enabled = true;


                  UpgradeDrptLbl.Text =
                      UpgradeUtilities.FormatString(_internet.GetInternetUpgradeDescription(false));
                  // A true result from CompareUpgrades switches the choice to local and locks out
                  // the internet option; checking LocalUpgradeRB runs its handler, which clears
                  // the description just set and disables the Upgrade button until a local file is
                  // picked.
                  if (_file.CompareUpgrades(_internet.GetInternetUpgradeDescription(true)))
                  {
                    InternetUpgradeRB.Checked = false;
                    InternetUpgradeRB.Enabled = false;

                    LocalUpgradeRB.Checked = true;
                    LocalUpgradeRB.Enabled = true;
                  }
                    else
                    {
                        // The first internet list entry is logged, or an empty string when the
                        // list is empty, so indexing an empty array is avoided.
                        string strTopUpgrade = InternetInterface.UpgradeList.Length > 0
                                                   ? InternetInterface.UpgradeList[0]
                                                   : string.Empty;
                        LogFile.AppendLogFile(String.Format("No local upgrade found: Compatible internet upgrade found - {0}", strTopUpgrade));
                    }
                }
                else if (UpgradeUtilityDlg.DevelopmentMode)
                {
                  // In development mode both sources are enabled and local is selected; choosing
                  // internet later opens a picker dialog in InternetUpgradeRB_CheckedChanged.
                  InternetUpgradeRB.Checked = false;
                  InternetUpgradeRB.Enabled = true;
                  LocalUpgradeRB.Enabled = true;
                  LocalUpgradeRB.Checked = true;
                }

                ShowExitButton(true, true);

                break;
              case "Upgrade Not Downloaded":
                // A Yes answer requests the internet list again, so this case can come round
                // again; No falls back to local upgrades only.
                DialogResult res = MessageBox.Show(UpgradeUtilities.FAILED_INTERNET_DOWNLOAD, "Upgrade Utility",
                                                   MessageBoxButtons.YesNo);

                // On retry the busy image stays as it is and the buttons are left alone until the
                // next internet message arrives.
                if (res == DialogResult.Yes)
                {
                  _internet.GetInternetUpgradesList();
                }
                else
                {
                  ShowExitButton(true, true);
                  InternetUpgradeRB.Checked = false;
                  InternetUpgradeRB.Enabled = false;

                  LocalUpgradeRB.Checked = true;
                  LocalUpgradeRB.Enabled = true;
                  ShowWaitBitmap(false);
                  if (_versionHistoryListView.Items.Count > 0 && !ExitBtn.Enabled)
                  {
                    ShowExitButton(true, true);
                  }
                }

                break;
              // The cancelled search ends here: the dialog closes and the search-stage buttons
              // come back.
              case "E_SEARCHCANCELLED":
                if (_showProgress != null)
                {
                  _showProgress.CloseDeviceSearchProgress();
                }

                ShowFindDeviceButton(true, true);
                ShowExitButton(true, true);
                if (UpgradeUtilityDlg.DevelopmentMode)
                {
                    ShowSetDeviceManuallyButton(true, true);
                }

                break;
              // An error after a device name is already known is treated as happening after
              // detection, and the flow goes on to fetch internet upgrades; without a name the
              // screen is reset to the search stage.
              case "E_ERROR":
                if (_showProgress != null)
                {
                  _showProgress.CloseDeviceSearchProgress();
                }

                // DeviceInterface.DeviceName is the only test used to tell an error after
                // detection from a failed search.
                if (!string.IsNullOrEmpty(DeviceInterface.DeviceName))
                {
                  LogFile.AppendLogFile("UpgradeCtrl: Error! Error occured after device found!");
                  DownloadInternetUpgrades();

                  break;
                }

                LogFile.AppendLogFile("UpgradeCtrl: Error! No device name");
                MessageBox.Show(Resources.DEVICE_ERROR, "Upgrade Utility",
                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
                SetVisibilityUpgradeScreen(false);
                ShowFindDeviceButton(true, true);
                ShowExitButton(true, true);
                if (UpgradeUtilityDlg.DevelopmentMode)
                {
                    ShowSetDeviceManuallyButton(true, true);
                }

                break;
              // A timeout is split the same way as E_ERROR: with a device name the flow continues
              // to the internet list, and without one the user is warned and the search buttons
              // return.
              case "E_TIMEOUT":
                if (!string.IsNullOrEmpty(DeviceInterface.DeviceName))
                {
                  LogFile.AppendLogFile("UpgradeCtrl: Timeout! Timeout occured after device found!");
                  DownloadInternetUpgrades();
                }
                else
                {
                  if (_showProgress != null)
                  {
                    _showProgress.CloseDeviceSearchProgress();
                  }
                  LogFile.AppendLogFile("UpgradeCtrl: Timeout! No device name");
                  MessageBox.Show(Resources.DEVICE_TIMEOUT, "Upgrade Utility",
                      MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                  SetVisibilityUpgradeScreen(false);
                  ShowFindDeviceButton(true, true);
                  ShowExitButton(true, true);
                    if (UpgradeUtilityDlg.DevelopmentMode)
                    {
                        ShowSetDeviceManuallyButton(true, true);
                    }
                }

                break;
              // A clock that is not synchronised is only logged; nothing on screen changes.
              case @"E_CLOCKNOTSYNCHRONISED":
                {
                    LogFile.AppendLogFile("Clock not synchornised");
                    break;
                }
              // The restart prompt appears only for one specific device name (compared
              // case-insensitively) on a port other than "USB"; the internet upgrade list is
              // fetched afterwards in every case.
              case @"E_UPLOADCOMPLETE":
                if ((DeviceInterface.DeviceName.ToLower().Equals("SuperSpiro".ToLower())) && (!DeviceInterface.Port.Equals(@"USB")))
                {
                    MessageBox.Show(Resources.RESTART_DEVICE, "Upgrade Utility",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                DownloadInternetUpgrades();
                break;
                }
        }

        /// <summary>
        /// CheckedChanged fires on both check and uncheck, so work is done only when the button
        /// becomes checked; both radio buttons share SelectUpgradePanel, so checking one unchecks
        /// the other.
        /// </summary>
        private void LocalUpgradeRB_CheckedChanged(object sender, EventArgs e)
        {
            if (LocalUpgradeRB.Checked)
            {
                _radioListBox.Enabled = true;
                UpgradeDrptLbl.Text = string.Empty;
                if (UpgradeBtn.Enabled)
                {
                    UpgradeBtn.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Choosing the internet source enables Upgrade; in development mode a picker dialog
        /// chooses which internet upgrade to use, and Cancel switches back to local and returns
        /// early.
        /// </summary>
        private void InternetUpgradeRB_CheckedChanged(object sender, EventArgs e)
        {
            if (InternetUpgradeRB.Checked)
            {
                if (!UpgradeBtn.Enabled)
                {
                    UpgradeBtn.Enabled = true;
                }
                if (UpgradeUtilityDlg.DevelopmentMode)
                {
                    UpgradeDrptLbl.Text = string.Empty;

                    // Only a selected item with an OK result adds an upgrade to the internet
                    // interface's list; OK with nothing selected switches back to local.
                    InternetUpgrades internet = new InternetUpgrades();
                    internet.ShowDialog();
                    if (internet.DialogResult == DialogResult.OK)
                    {
                        if (internet._radioListBox1.SelectedItem != null)
                        {
                            _internet.AddUpgradeToList(internet._radioListBox1.SelectedItem.ToString());

                            UpgradeDrptLbl.Text =
                                UpgradeUtilities.FormatString(_internet.GetInternetUpgradeDescription(false));

                            UpgradeBtn.Enabled = true;
                        }
                        else
                        {
                            LocalUpgradeRB.Checked = true;
                        }
                    }
                    else if (internet.DialogResult == DialogResult.Cancel)
                    {
                        LocalUpgradeRB.Checked = true;
                        UpgradeBtn.Enabled = false;
                        return;
                    }
                }

                // With the internet source chosen, the local list selection is cleared and
                // disabled, and any browsed path is emptied and hidden.
                _radioListBox.ClearSelected();
                _radioListBox.Enabled = false;  
                                
                if (BrowseTxt.Visible)
                {
                    BrowseTxt.Text = string.Empty;
                    ShowBrowse(false);
                }
                
                // In development mode the description was already set from the picker choice, so
                // it is only set here in normal mode.
                if (!UpgradeUtilityDlg.DevelopmentMode)
                {
                    UpgradeDrptLbl.Text = UpgradeUtilities.FormatString(_internet.GetInternetUpgradeDescription(false));
                }
            }
        }

        /// <summary>
        /// Handles both local file entries and the browse entry of the radio list.
        /// </summary>
        private void radioListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Clearing the selection, as several paths do with ClearSelected, arrives here with a
            // null SelectedItem and is ignored.
            if (_radioListBox.SelectedItem == null)
            {
                return;
            }

            // The browse entry opens a file dialog; every other entry is a file name in the local
            // upgrade directory.
            if (_radioListBox.SelectedItem.ToString().Equals(UpgradeUtilities.BROWSE_TEXT))
            {
                UpgradeDrptLbl.Text = string.Empty;
                OpenFileDialog dlg = new OpenFileDialog();

                dlg.InitialDirectory = UpgradeUtilities.GetLocalDirectoryPath();
                dlg.Filter = @"Upgrade files (*.mdu)|*.mdu";
                dlg.FilterIndex = 2;
                dlg.RestoreDirectory = true;

                // Setting BrowseTxt.Text raises BrowseTxt_TextChanged first; because the
                // description was emptied above, that handler fills it in and enables Upgrade, and
                // the lines below then set the description again from the same file.
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    BrowseTxt.Text = dlg.FileName;
                    ShowBrowse(true);
                    PathToUpgradeLbl.Visible = true;
                    UpgradeDrptLbl.Text = _file.ExtractDescriptionFile(Path.GetFileName(BrowseTxt.Text),
                                                                       Path.GetDirectoryName(BrowseTxt.Text),
                                                                       false);
                    if (!UpgradeBtn.Enabled)
                    {
                        UpgradeBtn.Enabled = true;
                    }
                }
                else
                {
                    // When the dialog is cancelled, the text box is still shown for typing a path;
                    // an empty box keeps Upgrade disabled, and an earlier path keeps its
                    // description.
                    ShowBrowse(true);
                    BrowseTxt.Focus();
                    if (string.IsNullOrEmpty(BrowseTxt.Text))
                    {
                        if (UpgradeBtn.Enabled)
                        {
                            UpgradeBtn.Enabled = false;
                        }
                        PathToUpgradeLbl.Visible = true;
                    }
                    else
                    {
                        UpgradeDrptLbl.Text = _file.ExtractDescriptionFile(Path.GetFileName(BrowseTxt.Text),
                                                                           Path.GetDirectoryName(BrowseTxt.Text),
                                                                           false);

                        if (!UpgradeBtn.Enabled)
                        {
                            UpgradeBtn.Enabled = true;
                        }
                    }
                }
            }
            else
            {
                // For a named local file, the description is read only when the list is enabled,
                // i.e. while the local source is chosen; any browsed path is cleared and hidden.
                UpgradeDrptLbl.Text = string.Empty;

                if (_radioListBox.Enabled)
                {
                    // The list entry text is used as the file name inside the local upgrade
                    // directory.
                    UpgradeDrptLbl.Text = _file.ExtractDescriptionFile(_radioListBox.SelectedItem.ToString(),
                                                                       UpgradeUtilities.GetLocalDirectoryPath(),
                                                                       false);
                }
                if (!UpgradeBtn.Enabled)
                {
                    UpgradeBtn.Enabled = true;
                }
                BrowseTxt.Text = string.Empty;
                ShowBrowse(false);
                PathToUpgradeLbl.Visible = false;
            }
        }

        /// <summary>
        /// Handler for the format checkbox.
        /// </summary>
        /// <param name="sender">Object that called the event.</param>
        /// <param name="e">Event args.</param>
        private void FormatUnitCB_CheckedChanged(object sender, EventArgs e)
        {
            // Checking the box starts the flashing warning; unchecking it stops the timer and
            // hides the label.
            try
            {
                if (FormatUnitCB.Checked)
                {
                    StartWarningFlashing();
                }
                else
                {
                    if (_formatWarnFlashTimer != null)
                    {
                        _formatWarnFlashTimer.Stop();
                    }
                    FormatWarnLbl.Visible = false;
                }
            }
            catch (Exception ex)
            {
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Handler for flashing warning colour.
        /// </summary>
        /// <param name="sender">Object that called the event.</param>
        /// <param name="e">Event args.</param>
        private void _formatWarnFlashTimer_Tick(object sender, EventArgs e)
        {
            // At a 500 ms interval starting from StartWarningFlashing (label shown, flag true): at
            // 500 ms the label stays shown and the flag becomes false, at 1000 ms it hides, at
            // 1500 ms it shows again, so the first visible stretch lasts a full second.
            if (_flashingWarning)
            {
                FormatWarnLbl.Visible = true;
                _flashingWarning = false;
            }
            else
            {
                FormatWarnLbl.Visible = false;
                _flashingWarning = true;
            }
        }

        #endregion

        #region helpers

        /// <summary>
        /// Elements of the screen with details of the device, the upgrades and format message set to not visible.
        /// </summary>
        /// <param name="isVisible">Show or hide the controls.</param>
        internal void SetVisibilityUpgradeScreen(bool isVisible)
        {
            // Shows or hides the whole selection screen in one call, used at start-up, after a
            // compatible device is found and when an upgrade is incomplete.
            UnitPicture.Visible = isVisible;
            DeviceDetailsPanel.Visible = isVisible;
            SelectUpgradeLbl.Visible = isVisible;
            SelectUpgradePanel.Visible = isVisible;
            ConfigureUpgradePanel.Visible = isVisible;
            UpgradeBtn.Visible = isVisible;

            // The history label is hidden whatever isVisible is; only OnInvokeUpdateHistory makes
            // it visible again.
            HistoryLbl.Visible = false;
        }

        /// <summary>
        /// The path text box and its label are always shown or hidden together.
        /// </summary>
        private void ShowBrowse(bool isVisible)
        {
            BrowseTxt.Visible = isVisible;
            PathToUpgradeLbl.Visible = isVisible;
        }

        /// <summary>
        /// Each Show...Button helper sets Visible and Enabled together; callers pass (true, true)
        /// to restore a button and (false, false) to remove it while work is running.
        /// </summary>
        private void ShowFindDeviceButton(bool visible, bool enabled)
        {
            FindDevBtn.Visible = visible;
            FindDevBtn.Enabled = enabled;
        }

        private void ShowSetDeviceManuallyButton(bool visible, bool enabled)
        {
            setDeviceManuallyBtn.Visible = visible;
            setDeviceManuallyBtn.Enabled = enabled;
        }

        private void ShowExitButton(bool visible, bool enabled)
        {
            ExitBtn.Visible = visible;
            ExitBtn.Enabled = enabled;
        }

        /// <summary>
        /// Invoke to update the form controls.
        /// </summary>
        private void OnInvokeUpdateModules(string message)
        {
            // The parser expects entries made of '[', a three-digit version, a name with
            // underscores, and ']'; text without any '[' leaves the details list unchanged.
            if (message.Contains("["))
            {
                string strModuleVer = null;
                string strModuleName = null;
                int iNameLen = 0;

                //Add baseSystem to the start.
                deviceDetailsListView.AddItem(string.Empty);

                // The loop index is moved by hand to the next '[', so the loop steps from entry to
                // entry rather than from character to character.
                for (int i = 0; i < message.Length; i++)
                {
                    // For "[150Flow_Module][203Printer]" at i = 0: the version is "150", the ']'
                    // is at 15, so the name length is 15 - 4 = 11 and the name is "Flow Module".
                    strModuleVer = message.Substring(i + 1, 3);
                    iNameLen = message.IndexOf(@"]", i) - (i + 4);

                    if (iNameLen > 0)
                    {
                        strModuleName = message.Substring(i + 4, iNameLen).Replace('_', ' ');
                    }

                    // Entries whose name equals the configured device name, the connected device
                    // name or one fixed model name are shown as "Base System".
                    if (strModuleName.ToLower().Equals(UpgradeUtilities.ConfigureDevName().ToLower()) ||
                        strModuleName.ToLower().Equals(DeviceInterface.DeviceName.ToLower()) ||
                        strModuleName.ToLower().Equals(@"MicroLab Mk8".ToLower()))
                    {
                        strModuleName = @"Base System";
                    }

                    deviceDetailsListView.AddItem(strModuleName);
                    // The version is divided by 100 and formatted with two decimals: "150" becomes
                    // 1.50 and "203" becomes 2.03.
                    deviceDetailsListView.AddSubItem(string.Format(@"{0,2:f}", (double.Parse(strModuleVer) / 100.0)));
                    // In the example, the next '[' after index 15 is 16, so i becomes 15 and the
                    // loop's i++ lands on it; after the last entry IndexOf returns -1, i becomes
                    // -2 and the loop stops.
                    i = message.IndexOf("[", message.IndexOf("]", i)) - 1;

                    if (i < 0)
                    {
                        break;
                    }                  
                }
                deviceDetailsListView.UpdateColumnWidth();
            }
        }

        /// <summary>
        /// The text is split into lines on CRLF after trailing CR/LF characters are trimmed, and
        /// each line is split on single spaces into fields.
        /// </summary>
        private void OnInvokeUpdateHistory(string message)
        {
            //Split the version history out.
            string[] lines = Regex.Split(message.TrimEnd('\r', '\n'), "\r\n");

            // Making the label visible here undoes the hiding done by SetVisibilityUpgradeScreen,
            // once history is known.
            HistoryLbl.Visible = true;
            _versionHistoryListView.Clear();

            //Look at each line.
            for (int i = 0; i < lines.Length; i++)
            {
                // For the line "A B D T", A becomes the row, B the version, and D and T go through
                // FormatDate and FormatTime; repeated spaces produce empty fields that shift the
                // later columns.
                string[] resultsStr = lines[i].Split(' ');
                // If formatting a field throws, the rest of that line is skipped, but the row
                // already added stays.
                try
                {
                    if (resultsStr.Length > 0)
                    {
                        _versionHistoryListView.AddItem(resultsStr[0]);
                    }
                    //Add the version number.
                    if (resultsStr.Length > 1)
                    {
                        _versionHistoryListView.AddSubItem(resultsStr[1]); 
                    }

                    if (resultsStr.Length > 2)
                    {
                        _versionHistoryListView.AddSubItem(UpgradeUtilities.FormatDate(resultsStr[2]));
                    }

                    if (resultsStr.Length > 3)
                    {
                        _versionHistoryListView.AddSubItem(UpgradeUtilities.FormatTime(resultsStr[3])); 
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }
            // The list is made visible and then built from the rows added above.
            _versionHistoryListView.Visible = true;
            _versionHistoryListView.CreateListView();
        }

        /// <summary>
        /// Textbox event handler.
        /// </summary>
        /// <param name="sender">Object that called the event.</param>
        /// <param name="e">Event args.</param>
        private void BrowseTxt_TextChanged(object sender, EventArgs e)
        {
            // Runs on every text change, whether typed or set by code; for an existing file the
            // description is filled only when it is empty, so an earlier description stays, and
            // Upgrade is enabled.
            if (File.Exists(BrowseTxt.Text))
            {
                if (string.IsNullOrEmpty(UpgradeDrptLbl.Text))
                {
                  UpgradeDrptLbl.Text = _file.ExtractDescriptionFile(Path.GetFileName(BrowseTxt.Text),
                                                                     Path.GetDirectoryName(BrowseTxt.Text), false);
                }
                
                UpgradeBtn.Enabled = true;
                return;
            }

            // A non-empty path to a missing file disables Upgrade; an empty box leaves the button
            // state as it was.
            if (!string.IsNullOrEmpty(BrowseTxt.Text) && !File.Exists(BrowseTxt.Text))
            {
                UpgradeBtn.Enabled = false;
                return;
            }
        }

        /// <summary>
        /// Search for the device.
        /// </summary>
        /// <param name="sender">Object that called the event.</param>
        /// <param name="e">Event args.</param>
        private void BeginBtn_Click(object sender, EventArgs e)   
        {           
            // A new progress dialog is made for each search; the remove-then-add pair keeps
            // exactly one CancelPressed subscription.
            _showProgress = new ShowProgress(_parent, this);
            _showProgress.ShowCancelButton = true;
            _showProgress.CancelPressed -= _deviceSearchProgress_CancelPressed;
            _showProgress.CancelPressed += _deviceSearchProgress_CancelPressed;

            _showProgress.ShowDeviceSearch(UpgradeUtilities.DEVICE_SEARCH_PROGRESS);

            // The search-stage buttons are hidden while the search runs, and the outcome messages
            // in OnInvokeUpdateForm bring them back.
            ShowFindDeviceButton(false, false);
            ShowExitButton(false, false);
            if (UpgradeUtilityDlg.DevelopmentMode)
            {
                ShowSetDeviceManuallyButton(false, false);
            }

            // The outcomes of the search, such as "Compatible", "Device Not Connected" or
            // "E_TIMEOUT", are handled by the switch in OnInvokeUpdateForm.
            _device.FullDeviceSearch();
        }

        /// <summary>
        /// Exits application.
        /// </summary>
        /// <param name="sender">Object that called the event.</param>
        /// <param name="e">Event args.</param>
        private void ExitBtn_Click(object sender, EventArgs e)
        {
            // Description files and the temporary upgrade directory are removed before the
            // application exits.
            _file.RemoveDescriptionFiles();
            _file.RemoveTempUpgradeDirectory();
            Application.Exit();
        }

        /// <summary>
        /// Gets upgrade.
        /// </summary>
        /// <param name="sender">Object that called the event.</param>
        /// <param name="e">Event args.</param>
        private void UpgradeBtn_Click(object sender, EventArgs e)
        {
            // Upgrade is disabled at once to block a second click, and re-enabled on paths that
            // return to the selection screen.
            UpgradeBtn.Enabled = false;
            string strFile = null;
            // With formatting chosen, the user must confirm; No re-enables Upgrade and stops.
            if (FormatUnitCB.Checked)
            {
                if (MessageBox.Show(UpgradeUtilities.FORMAT_UNIT_MSG, "Upgrade Utility", MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Warning) == DialogResult.No)
                {
                    UpgradeBtn.Enabled = true;
                    return;
                }
            }

            //If InternetUpgradeRB is checked get the file from the InternetInterface.GetDeviceUpgrade.
            if (InternetUpgradeRB.Checked)
            {
                try
                {
                    // A failure to start the internet upgrade is reported and Upgrade re-enabled,
                    // but the progress dialog below is still shown.
                    _internet.GetInternetUpgrade();
                }
                catch (Exception ex)
                {
                    ExceptionReporter.ReportAndLogException(ex.Message, ex);
                    UpgradeBtn.Enabled = true;
                }

                _showProgress = new ShowProgress(_parent, this);
                _showProgress.CancelPressed -= _showInternetProgress_CancelPressed;
                _showProgress.CancelPressed += _showInternetProgress_CancelPressed;
                _showProgress.ShowCancelButton = true;
                _showProgress.ShowInternetProgress(UpgradeUtilities.DOWNLOADING_INTERNET_UPGRADE);
                // IsDownloadSuccessful is read after ShowInternetProgress returns; only a
                // successful download moves on to the download panel.
                if (_internet.IsDownloadSuccessful)
                {
                    StopFormatWarningTimer();
                    ShowDownloadPanel(true);
                }
                else
                {
                    UpgradeBtn.Enabled = true;
                }
            }
            //If LocalUpgradeRB is checked get the file according to whether it's browse or an item in the RadioListBox.
            else if (LocalUpgradeRB.Checked)
            {
                //Use the file in the BrowseTxt if Browse is selected.
                if (_radioListBox.SelectedItem.Equals(UpgradeUtilities.BROWSE_TEXT))
                {
                    // An empty browse path returns with Upgrade still disabled from the top of
                    // this method.
                    if (string.IsNullOrEmpty(BrowseTxt.Text))
                    {
                        return;
                    }

                    if (!File.Exists(BrowseTxt.Text))
                    {
                        MessageBox.Show(Resources.FILE_NOT_VALID, "Upgrade Utility", MessageBoxButtons.OK,
                                        MessageBoxIcon.Hand);
                        BrowseTxt.Text = string.Empty;
                        BrowseTxt.Focus();
                        return;
                    }

                    try
                    {
                        // A false result means the file could not be copied because it already
                        // exists; the user can choose to use the existing copy or stop.
                        if (_file.CopyFileToLocalDirectory(BrowseTxt.Text))
                        {
                            strFile = Path.GetFileName(BrowseTxt.Text);
                        }
                        else
                        {
                            if (MessageBox.Show(Resources.FILE_ALREADY_EXISTS, "Upgrade Utility",
                                                MessageBoxButtons.YesNo) == DialogResult.Yes)
                            {
                                strFile = Path.GetFileName(BrowseTxt.Text);
                            }
                            else
                            {
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                      ExceptionReporter.ReportAndLogException(ex.Message, ex);
                      UpgradeBtn.Enabled = true;
                    }

                    // Outside development mode, the chosen file must match the connected device;
                    // otherwise the selection is cleared and Upgrade disabled.
                    if (!UpgradeUtilityDlg.DevelopmentMode && !_file.CompareUpgradeToDevice(strFile))
                    {
                      LogFile.AppendLogFile("Upgrade not compatible: " + strFile);
                      MessageBox.Show(Resources.UPGRADE_AND_DEVICE_NOT_COMPATIBLE, "Upgrade Utility");

                      BrowseTxt.Text = string.Empty;
                      UpgradeDrptLbl.Text = string.Empty;
                      UpgradeBtn.Enabled = false;

                      return;
                    }
                }
                else
                {
                    // For a listed file, the entry text is the file name in the local upgrade
                    // directory.
                    strFile = _radioListBox.SelectedItem.ToString();
                }

                LogFile.AppendLogFile("User selected upgrade file: " + strFile);
                // On success the download panel is shown with the FileInterface.DownloadKernel
                // flag; on failure the selection and description are cleared and the user is told
                // the file is invalid.
                if (_file.GetLocalUpgrade(strFile))
                {
                    StopFormatWarningTimer();
                    ShowDownloadPanel(FileInterface.DownloadKernel);
                }
                else
                {
                    LogFile.AppendLogFile("Get local upgrade failed");
                    _radioListBox.ClearSelected();
                    UpgradeDrptLbl.Text = string.Empty;
                    UpgradeBtn.Enabled = false;
                    MessageBox.Show(Resources.INVALID_UPGRADE_FILE, "Upgrade Utility",
                       MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }

        /// <summary>
        /// Handles the message received from the download upgrade that the upgrade has completed.
        /// </summary>
        /// <param name="sender">Object that called the event.</param>
        /// <param name="e">Event args.</param>
        private void downloadProgress_UpgradeComplete(object sender, EventArgs e)
        {
            // "Upgrade Complete" greys out the details and shows the tick; "Upgrade Incomplete"
            // rebuilds the selection screen so another upgrade can be tried.
            string message = e.ToString();
            switch (message)
            {
                case @"Upgrade Complete":
                LogFile.AppendLogFile("Upgrade successfully complete");
                ShowExitButton(true, true);
                DeviceLbl.ForeColor = Color.Gray;
                deviceDetailsListView.ChangeToGrey();
                _versionHistoryListView.ChangeToGrey();
                HistoryLbl.ForeColor = Color.Gray;
                bigTick.Visible = true;
                break;

                case @"Upgrade Incomplete":
                LogFile.AppendLogFile("Upgrade incomplete");

                //Re-compare upgrades
                if (UpgradeUtilityDlg.DevelopmentMode)
                {
                    InternetUpgradeRB.Enabled = true;
                }
                else
                {
                    // The ternary is the negation of CompareUpgrades: the internet option is
                    // enabled only when the comparison returns false.
                    InternetUpgradeRB.Enabled =
                        _file.CompareUpgrades(_internet.GetInternetUpgradeDescription(true)) ? false : true;
                }


                // ShowDownloadPanel unhooked the device and internet events, so they are hooked
                // again here; calling HookHandlers without that earlier unhook would subscribe
                // each handler twice.
                HookHandlers();
                LocalUpgradeRB.Checked = true;
                UpgradeDrptLbl.Text = string.Empty;
                ShowExitButton(true, true);
                // The finished progress control is removed and the field set to null, so the next
                // ShowDownloadPanel builds a new one.
                this.Controls.Remove(_downloadProgress);
                _downloadProgress = null;
                _radioListBox.ClearSelected();
                // The local list is reloaded, and the format warning flashes again if formatting
                // is still checked.
                FillRadioListBox();
                SetVisibilityUpgradeScreen(true);
                mainToolStrip.Visible = true;
                if (FormatUnitCB.Checked)
                {
                    StartWarningFlashing();
                }
                break;
            }
        }

        /// <summary>
        /// Cancels the device search.
        /// </summary>
        /// <param name="sender">Object that called the event.</param>
        /// <param name="e">Event args.</param>
        private void _deviceSearchProgress_CancelPressed(object sender, EventArgs e)
        {
            // The search dialog shows a cancelling note; the later "E_SEARCHCANCELLED" message
            // restores the buttons, and if cancelling throws they are restored here instead.
            if (_showProgress != null)
            {
                _showProgress.AddText(Resources.CANCELLING_DEVICE_SEARCH);
            }
            try
            {
                // Exceptions from the cancel request are reported, since the normal button restore
                // depends on the device's later message.
                _device.CancelDeviceSearch();
            }
            catch (Exception ex)
            {
                ShowFindDeviceButton(true, true);
                ShowExitButton(true, true);
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Cancels the internet download.
        /// </summary>
        /// <param name="sender">Object that called the event.</param>
        /// <param name="e">Event args.</param>
        private void _showInternetProgress_CancelPressed(object sender, EventArgs e)
        {
            // Cancelling the internet download closes the dialog and re-enables the internet
            // option and the Upgrade button.
            if (_showProgress != null)
            {
                _showProgress.AddText("Cancelling Internet Download");
            }
            try
            {
                // Any exception from the cancel request is swallowed, so the dialog is still
                // closed below.
                _internet.CancelInternetDownload();
            }
            catch (Exception)
            {
            }
            _showProgress.CloseDeviceSearchProgress();
            InternetUpgradeRB.Enabled = true;
            UpgradeBtn.Enabled = true;
        }

        #endregion

        /// <summary>
        /// Start the Format warning timer.
        /// </summary>
        private void StartWarningFlashing()
        {
            // The remove-then-add pair keeps a single Tick subscription however often flashing is
            // restarted, from the checkbox or after an incomplete upgrade.
            _formatWarnFlashTimer.Tick -= _formatWarnFlashTimer_Tick;
            _formatWarnFlashTimer.Tick += _formatWarnFlashTimer_Tick;
            _flashingWarning = true;
            // 500 ms per tick, so the label toggles twice a second.
            _formatWarnFlashTimer.Interval = 500;
            _formatWarnFlashTimer.Enabled = true;
            _formatWarnFlashTimer.Start();
            FormatWarnLbl.Visible = true;
        }

        /// <summary>
        /// Show come wait graphics and waits for internet upgrades.
        /// </summary>
        private void DownloadInternetUpgrades()
        {
            // Requests the internet upgrade list and shows the busy image; the answer arrives as
            // "Upgrade Downloaded" or "Upgrade Not Downloaded" in OnInvokeUpdateForm.
            SelectUpgradePanel.Enabled = true;
            try
            {
                // If the request throws, the busy image is hidden and only the local source is
                // enabled.
                _internet.GetInternetUpgradesList();
                ShowWaitBitmap(true);
            }
            catch (Exception ex)
            {
                ExceptionReporter.ReportAndLogException(ex.Message, ex);
                ShowWaitBitmap(false);
                LocalUpgradeRB.Enabled = true;
            }
        }

        /// <summary>
        /// Let system process events while being busy ie to update some chart.
        /// </summary>
        public static void DoEvnts()
        {
            // Processes pending window messages on the calling thread, so clicks and repaints can
            // run before it returns.
            Application.DoEvents();
        }

        /// <summary>
        /// Fill radio list box with upgrades.
        /// </summary>
        private void FillRadioListBox()
        {
            // The browse entry always ends up last: two local files give [file1, file2, browse],
            // and a failed lookup or a null list gives only [browse].
            _radioListBox.Items.Clear();

            // GetUpgradeFiles fills the static FileInterface.UpgradeList read on the next line.
            if (_file.GetUpgradeFiles())
            {
                string[] upgradeFiles = FileInterface.UpgradeList;

                if (upgradeFiles == null)
                {
                    _radioListBox.Items.Add(UpgradeUtilities.BROWSE_TEXT);
                }
                else
                {
                    _radioListBox.Items.AddRange(upgradeFiles);
                    _radioListBox.Items.Add(UpgradeUtilities.BROWSE_TEXT);
                }
            }
            else
            {
                _radioListBox.Items.Add(UpgradeUtilities.BROWSE_TEXT);
            }

            _radioListBox.InitialiseRadioListBox(100);
        }      

        /// <summary>
        /// Stop the flashing warning.
        /// </summary>
        public void StopFormatWarningTimer()
        {
            // While formatting is checked, flashing stops and the warning stays steadily visible,
            // so it remains on screen during the upgrade; an unchecked box leaves everything as it
            // is.
            if (FormatUnitCB.Checked)
            {
                _flashingWarning = false;
                if (_formatWarnFlashTimer != null)
                {
                    _formatWarnFlashTimer.Stop();
                }
                FormatWarnLbl.Visible = true;
            }
        }

        /// <summary>
        /// Passes the call to the device interface and returns its result unchanged.
        /// </summary>
        internal bool FindUSBDevice()
        {
            return _device.FindUSBDevice();
        }

        internal void FindUSBDeviceManually()
        {
            // The USB interface is created on first use and then reused.
            if (_usbInterface == null)
            {
                _usbInterface = new USBInterface();
            }
            // _isDone is set only here and nothing in this class resets it, so after the first
            // successful manual set every later call takes the else branch and shows the buttons
            // again.
            if (_usbInterface.SearchUsbDeviceList() && !_isDone)
            {               
                _isDone = true;
                _device.ManualDeviceSet();
            }
            else
            {
                ShowSetDeviceManuallyButton(true, true);
                ShowExitButton(true, true);
            }
        }

        #region misc

        /// <summary>
        /// The busy image is shown and enabled together, or hidden and disabled together.
        /// </summary>
        internal void ShowWaitBitmap(bool isShown)
        {
            busy.Visible = isShown;
            busy.Enabled = isShown;
        }

        /// <summary>
        /// Un-register the event handlers
        /// </summary>
        private void UnhookEventHandlers()
        {
            // Removes exactly the six subscriptions made by HookHandlers, so device and internet
            // messages are ignored by this control while the download control is active.
            _device.DeviceMessage -= _device_DeviceMessage;
            _device.VersionHistory -= _device_VersionHistory;
            _device.InstalledModules -= _device_InstalledModules;
            _internet.InternetMessage -= _internet_OnInternetMessage;
            _internet.ProgressText -= _internet_ProgressText;
            _internet.CloseProgressBox -= _internet_CloseProgressBox;
        }

        /// <summary>
        /// Register the event handlers
        /// </summary>
        private void HookHandlers()
        {
            _device.DeviceMessage += _device_DeviceMessage;
            _device.VersionHistory += _device_VersionHistory;
            _device.InstalledModules += _device_InstalledModules;
            _internet.InternetMessage += _internet_OnInternetMessage;
            _internet.ProgressText += _internet_ProgressText;
            _internet.CloseProgressBox += _internet_CloseProgressBox;
        }

        /// <summary>
        /// Set up the text strings on the control.
        /// </summary>
        private void Localize()
        {
            //Labels
            HistoryLbl.Text = Resources.UNIT_VERSION_HISTORY;
            // Resources are read under the thread's CurrentUICulture, so calling this after
            // SetApplicationLanguage shows the newly chosen language.
            SelectUpgradeLbl.Text = Resources.SELECT_UPGRADE;
            InternetUpgradeRB.Text = Resources.INTERNET_UPGRADE;
            LocalUpgradeRB.Text = Resources.LOCAL_UPGRADE;
            PathToUpgradeLbl.Text = Resources.PATH_TO_UPGRADE;
            SetRTCCB.Text = Resources.SET_TIME_ON_UNIT;
            FormatUnitCB.Text = Resources.FORMAT_DEVICE_DURING_UPGRADE;
            FormatWarnLbl.Text = Resources.FORMAT_WARNING;
            //Buttons
            UpgradeBtn.Text = Resources.UPGRADE;
            ExitBtn.Text = Resources.EXIT;
            FindDevBtn.Text = Resources.FIND_DEVICE;
            CancelSearchBtn.Text = Resources.CANCEL;
        }

        /// <summary>
        /// Download or copy the upgrade.
        /// </summary>
        /// <param name="downloadKernel">Which upgrade.</param>
        private void ShowDownloadPanel(bool downloadKernel)
        {  
            // The events are unhooked first so that device or internet messages during the upgrade
            // cannot redraw the selection screen; the selection panel, Upgrade, Exit and the tool
            // strip are then hidden.
            UnhookEventHandlers();
            SelectUpgradePanel.Visible = false;
            UpgradeBtn.Visible = false;
            UpgradeBtn.Enabled = false;
            ShowExitButton(false, false);
            mainToolStrip.Visible = false;
            // The format and clock checkbox states are read once here and passed to the new
            // control; changing them later has no effect on this upgrade.
            _downloadProgress = new DownloadProgressCtrl(downloadKernel, FormatUnitCB.Checked, SetRTCCB.Checked, _parent);
            _downloadProgress.UpgradeComplete -= downloadProgress_UpgradeComplete;
            _downloadProgress.UpgradeComplete += downloadProgress_UpgradeComplete;
            // The progress control takes the place of the selection panel, at its location (442,
            // 81) from the designer.
            _downloadProgress.Location = SelectUpgradePanel.Location;
            Controls.Add(_downloadProgress);          
        }

        /// <summary>
        /// After an OK confirmation the files are removed; at the search stage (Find visible, or
        /// Set Device Manually visible in development mode) nothing else on screen changes.
        /// </summary>
        private void removeAllUpgradeFilesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(Resources.REMOVE_ALL_UPGRADES_WARN, "Upgrade Utility", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
            {
                // In development mode the Find button visibility is not checked; only the
                // manual-set button decides the early return.
                if (UpgradeUtilityDlg.DevelopmentMode)
                {
                    if (setDeviceManuallyBtn.Visible)
                    {
                        _file.RemoveAllUpgrades();
                        return;
                    }
                }
                else if (FindDevBtn.Visible)
                {
                    _file.RemoveAllUpgrades();
                    return;
                }

                
                // Once a device is shown, the internet option is re-enabled in normal mode
                // whenever internet upgrades were listed, since local files are about to
                // disappear.
                if (!UpgradeUtilityDlg.DevelopmentMode && InternetInterface.UpgradeList != null && InternetInterface.UpgradeList.Length > 0)
                {
                    InternetUpgradeRB.Enabled = true;
                }

                if (LocalUpgradeRB.Checked)
                {
                    UpgradeBtn.Enabled = false;
                    UpgradeDrptLbl.Text = string.Empty;
                }

                _file.RemoveAllUpgrades();
                FillRadioListBox();

                // A browse path shown on screen is cleared and hidden, because the list is
                // rebuilt.
                if (PathToUpgradeLbl.Visible && BrowseTxt.Visible)
                {
                    PathToUpgradeLbl.Visible = false;
                    BrowseTxt.Visible = false;
                    BrowseTxt.Text = string.Empty;
                }              
            }           
        }
        #endregion

        /// <summary>
        /// Builds the language drop-down, sets it to the current language and aligns it to the
        /// right of the tool strip.
        /// </summary>
        private void CreateAndAddLanguageButton(LanguageType language)
        {
            _languageToolStripDropDownButton = new LanguageToolStripDropDownButton();
            _languageToolStripDropDownButton.Alignment = ToolStripItemAlignment.Right;
            _languageToolStripDropDownButton.AutoSize = true;
            _languageToolStripDropDownButton.Language = language;
            _languageToolStripDropDownButton.OnLanguageChanged += languageToolStripDropDownButton_OnLanguageChanged;
            // Inserted at index 0, ahead of the Options and Help buttons created by the designer.
            mainToolStrip.Items.Insert(0, _languageToolStripDropDownButton);
        }


        /// <summary>
        /// Applies the new language at once and saves its enum name, which the constructor reads
        /// back with Enum.Parse on the next start.
        /// </summary>
        void languageToolStripDropDownButton_OnLanguageChanged(object sender, EventArgs e)
        {
            SetApplicationLanguage(_languageToolStripDropDownButton.Language);
            // The setting stores the enum member name, such as the text of LanguageType's
            // ToString.
            Properties.Settings.Default.Language = _languageToolStripDropDownButton.Language.ToString();
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Builds a culture for the language through the language provider and applies it to the
        /// control's texts.
        /// </summary>
        private void SetApplicationLanguage(LanguageType language)
        {
            LanguageNameProvider languageNameProvider = new LanguageNameProvider();
            System.Globalization.CultureInfo newCulture = languageNameProvider.CreateCulture(language);

            // Only the current thread's UI culture changes; it affects resource lookups on this
            // thread, not number or date formatting.
            System.Threading.Thread.CurrentThread.CurrentUICulture = newCulture;
            Localize();
        }

        /// <summary>
        /// Modal dialogs; control returns here when they close.
        /// </summary>
        private void aboutUpgradeUtilityToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AboutBox aboutBox = new AboutBox();
            aboutBox.ShowDialog();
        }

        private void emailLogFileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            EmailLogFileDlg emailLogFileDlg = new EmailLogFileDlg();
            emailLogFileDlg.ShowDialog();
        }

        private void checkForUpdatesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The updater path is the startup directory joined with the file name from settings;
            // when it is missing an error message is shown instead.
            string appPath = Application.StartupPath + Path.DirectorySeparatorChar +
                             Settings.Default.UpdateApplication;
            if (File.Exists(appPath))
            {

                // The language is put into the {0} slot of the argument setting, so an argument
                // setting of "-l {0}" with language X gives "-l X".
                string args = String.Format(Settings.Default.UpdateApplicationArgs,
                                            Settings.Default.Language);
                Process.Start(appPath, args);
                // The updater is started and this application exits at once, without the file
                // cleanup that ExitBtn_Click does.
                Application.Exit();
            }
            else
            {
                MessageBox.Show(Resources.UNABLE_TO_FIND_WISE, "Upgrade Utility", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void helpContentsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Help is shown only when the provider was created in the constructor.
            if (_help != null)
            {
                Help.ShowHelp(this, _help.HelpNamespace, @"Introduction");
            }
        }
        /// <summary>
        /// Lets the user enter device details by hand; OK hides Exit and sets the device manually,
        /// with no USB list check and no _isDone flag, unlike FindUSBDeviceManually.
        /// </summary>
        private void setDeviceManuallyBtn_Click(object sender, EventArgs e)
        {
            DeviceDetailsDlg deviceDetailsDlg = new DeviceDetailsDlg();
            // Cancel leaves the buttons as they were, so the user can try again.
            if (deviceDetailsDlg.ShowDialog() == DialogResult.OK)
            {
                ShowExitButton(false, false);
                _device.ManualDeviceSet();
            }           
        }
    }





}
