/*
 * Runs a device upgrade and shows its progress: when the control loads, it subscribes to the
 * device interface's events and starts the download, optionally after a device search. Each event
 * handler stores the event's text in the shared _message field and marshals to the UI thread,
 * where it sets a progress bar range or runs the message switch that updates labels, bars and the
 * two completion flags. A device error, timeout or cancelled search goes to RestartDownload, which
 * uses those flags to offer a kernel retry, a modules-only retry or a full retry. The run ends by
 * raising UpgradeComplete with "Upgrade Complete" or "Upgrade Incomplete"; on the incomplete paths
 * the device handlers are unhooked first.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using Ionic.Zip;
using FenvoRo.WindowsForms.ErrorReporting;
using System.Drawing;

namespace Upgrade_Utility
{
    /// <summary>
    /// This messageCtrl shows the progress form
    /// </summary>
    public class DownloadProgressCtrl : UserControl
    {
        private const int MAX_RETRIES = 1;

        /// <summary>
        /// Only disposed in Dispose, and only when it is non-null.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Counts kernel file segments; its range comes from the NumberOfKernelFileSegments event
        /// and each E_DOWNLOADKERNELSEGMENT message steps it.
        /// </summary>
        private System.Windows.Forms.ProgressBar baseSystemPB;
        /// <summary>
        /// Counts the segments of the module file being sent; it is stepped per
        /// E_DOWNLOADFILESEGMENT and set back to 1 when each file completes.
        /// </summary>
        private System.Windows.Forms.ProgressBar ModuleDownloadingProgress;
        private System.Windows.Forms.Label BaseSystemProgress;
        private System.Windows.Forms.Label SendingModuleFilesLbl;
        private System.Windows.Forms.Label DownloadingModuleLbl;
        /// <summary>
        /// Counts whole module files; each E_DOWNLOADFILECOMPLETE message steps it once.
        /// </summary>
        private System.Windows.Forms.ProgressBar ModulesDownloadProgress;
        private System.Windows.Forms.Label ModulesDownloadedLbl;
        private System.Windows.Forms.Label DeviceConnectingLbl;
        private System.Windows.Forms.Label formatDeviceLbl;
        private System.Windows.Forms.Label setRtcLbl;
        private System.Windows.Forms.Label titleLbl;

        /// <summary>
        /// Source of every progress event; the same instance is hooked in OnLoad and unhooked in
        /// UnhookEventHandlers, so replacing it would leave handlers on the old one.
        /// </summary>
        private DeviceInterface _device = new DeviceInterface();
        private FileInterface _file = new FileInterface();

        /// <summary>
        /// Every device event handler writes it and the matching OnInvoke method reads it; it holds
        /// either a count such as "40" or a message code such as "E_DOWNLOADKERNELSEGMENT".
        /// </summary>
        private string _message;    // String field for updating controls in the form
        /// <summary>
        /// The three flags are kept for the first download and for a full retry; kernel and module
        /// retries pass their own kernel value.
        /// </summary>
        private bool _downloadKernel;
        private bool _formatDevice;
        private bool _setRTC;

        /// <summary>
        /// Starts false in development mode and true otherwise, so an error before
        /// E_DOWNLOADKERNELBEGIN sends development runs to the kernel retry branch of
        /// RestartDownload and normal runs to the full retry branch.
        /// </summary>
        private bool _isKernelFilesDownloaded = UpgradeUtilityDlg.DevelopmentMode ? false : true;
        /// <summary>
        /// Set false only when the kernel completes and true again when the modules complete, so it
        /// is false only while modules are still pending after a finished kernel.
        /// </summary>
        private bool _isModuleFilesDownloaded = true;

        /// <summary>
        /// Passed to ShowProgress as the owner of the device search window.
        /// </summary>
        private Form _parent;

        /// <summary>
        /// Non-null only while a device search window is open; each close path sets it back to null
        /// so a later DeviceSearch event can open a new one.
        /// </summary>
        private ShowProgress _deviceSearchProgress;

        /// <summary>
        /// Parameterless delegates used with Invoke; the data travels in _message rather than as an
        /// argument.
        /// </summary>
        private delegate void UpdateBaseSystemPBHandler();
        private delegate void UpdateFormEventHandler();
        private delegate void UpdateModuleDownloadingPBHandler();
        private delegate void UpdateModulesDownloadProgressHandler();

        /// <summary>
        /// Main DownloadProgressCtrl constructor
        /// </summary>
        /// <param name="downloadKernel">Flag indicating if the latest DeviceKernel_{0:X04}-b0.s19 file should be downloaded</param>
        /// <param name="formatDevice">Flag indicating whether the device needs to be formatted</param>
        /// <param name="parent">The caller of this object</param>
        public DownloadProgressCtrl(bool downloadKernel, bool formatDevice, bool setRTC, Form parent)
        {
            // Only stores the options; nothing is sent to the device until OnLoad.
            _parent = parent;
            _downloadKernel = downloadKernel;
            _formatDevice = formatDevice;
            _setRTC = setRTC;

            // Localize must run after InitializeComponent because it overwrites the designer
            // texts; titleLbl keeps its designer text until the upgrade completes.
            InitializeComponent();
            Localize();
        }

        /// <summary>
        /// Designer layout: the connection label, kernel bar, format and clock labels and the
        /// module rows are stacked top to bottom, and the format and clock labels start hidden
        /// until their begin messages arrive.
        /// </summary>
        private void InitializeComponent()
        {
            this.baseSystemPB = new System.Windows.Forms.ProgressBar();
            this.ModuleDownloadingProgress = new System.Windows.Forms.ProgressBar();
            this.BaseSystemProgress = new System.Windows.Forms.Label();
            this.SendingModuleFilesLbl = new System.Windows.Forms.Label();
            this.DownloadingModuleLbl = new System.Windows.Forms.Label();
            this.ModulesDownloadProgress = new System.Windows.Forms.ProgressBar();
            this.ModulesDownloadedLbl = new System.Windows.Forms.Label();
            this.DeviceConnectingLbl = new System.Windows.Forms.Label();
            this.formatDeviceLbl = new System.Windows.Forms.Label();
            this.setRtcLbl = new System.Windows.Forms.Label();
            this.titleLbl = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // baseSystemPB
            // 
            this.baseSystemPB.Location = new System.Drawing.Point(9, 99);
            this.baseSystemPB.Name = "baseSystemPB";
            this.baseSystemPB.Size = new System.Drawing.Size(318, 23);
            this.baseSystemPB.TabIndex = 1;
            // 
            // ModuleDownloadingProgress
            // 
            this.ModuleDownloadingProgress.Location = new System.Drawing.Point(9, 264);
            this.ModuleDownloadingProgress.Name = "ModuleDownloadingProgress";
            this.ModuleDownloadingProgress.Size = new System.Drawing.Size(318, 23);
            this.ModuleDownloadingProgress.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.ModuleDownloadingProgress.TabIndex = 2;
            // 
            // BaseSystemProgress
            // 
            this.BaseSystemProgress.AutoSize = true;
            this.BaseSystemProgress.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.BaseSystemProgress.Location = new System.Drawing.Point(6, 81);
            this.BaseSystemProgress.Name = "BaseSystemProgress";
            this.BaseSystemProgress.Size = new System.Drawing.Size(65, 13);
            this.BaseSystemProgress.TabIndex = 5;
            this.BaseSystemProgress.Text = "BaseSystem";
            // 
            // SendingModuleFilesLbl
            // 
            this.SendingModuleFilesLbl.AutoSize = true;
            this.SendingModuleFilesLbl.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SendingModuleFilesLbl.Location = new System.Drawing.Point(6, 177);
            this.SendingModuleFilesLbl.Name = "SendingModuleFilesLbl";
            this.SendingModuleFilesLbl.Size = new System.Drawing.Size(99, 13);
            this.SendingModuleFilesLbl.TabIndex = 6;
            this.SendingModuleFilesLbl.Text = "SendingModules";
            // 
            // DownloadingModuleLbl
            // 
            this.DownloadingModuleLbl.AutoSize = true;
            this.DownloadingModuleLbl.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.DownloadingModuleLbl.Location = new System.Drawing.Point(6, 248);
            this.DownloadingModuleLbl.Name = "DownloadingModuleLbl";
            this.DownloadingModuleLbl.Size = new System.Drawing.Size(107, 13);
            this.DownloadingModuleLbl.TabIndex = 7;
            this.DownloadingModuleLbl.Text = "ModulesDownloading";
            // 
            // ModulesDownloadProgress
            // 
            this.ModulesDownloadProgress.Location = new System.Drawing.Point(9, 215);
            this.ModulesDownloadProgress.Name = "ModulesDownloadProgress";
            this.ModulesDownloadProgress.Size = new System.Drawing.Size(318, 23);
            this.ModulesDownloadProgress.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.ModulesDownloadProgress.TabIndex = 8;
            // 
            // ModulesDownloadedLbl
            // 
            this.ModulesDownloadedLbl.AutoSize = true;
            this.ModulesDownloadedLbl.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ModulesDownloadedLbl.Location = new System.Drawing.Point(6, 199);
            this.ModulesDownloadedLbl.Name = "ModulesDownloadedLbl";
            this.ModulesDownloadedLbl.Size = new System.Drawing.Size(105, 13);
            this.ModulesDownloadedLbl.TabIndex = 9;
            this.ModulesDownloadedLbl.Text = "ModulesDownloaded";
            // 
            // DeviceConnectingLbl
            // 
            this.DeviceConnectingLbl.AutoSize = true;
            this.DeviceConnectingLbl.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.DeviceConnectingLbl.Location = new System.Drawing.Point(6, 55);
            this.DeviceConnectingLbl.Name = "DeviceConnectingLbl";
            this.DeviceConnectingLbl.Size = new System.Drawing.Size(108, 13);
            this.DeviceConnectingLbl.TabIndex = 10;
            this.DeviceConnectingLbl.Text = "DeviceConnecting";
            // 
            // formatDeviceLbl
            // 
            this.formatDeviceLbl.AutoSize = true;
            this.formatDeviceLbl.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.formatDeviceLbl.Location = new System.Drawing.Point(6, 135);
            this.formatDeviceLbl.Name = "formatDeviceLbl";
            this.formatDeviceLbl.Size = new System.Drawing.Size(73, 13);
            this.formatDeviceLbl.TabIndex = 13;
            this.formatDeviceLbl.Text = "FormatDevice";
            this.formatDeviceLbl.Visible = false;
            // 
            // setRtcLbl
            // 
            this.setRtcLbl.AutoSize = true;
            this.setRtcLbl.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.setRtcLbl.Location = new System.Drawing.Point(6, 154);
            this.setRtcLbl.Name = "setRtcLbl";
            this.setRtcLbl.Size = new System.Drawing.Size(43, 13);
            this.setRtcLbl.TabIndex = 14;
            this.setRtcLbl.Text = "SetRTC";
            this.setRtcLbl.Visible = false;
            // 
            // titleLbl
            // 
            this.titleLbl.AutoSize = true;
            this.titleLbl.Font = new System.Drawing.Font("Tahoma", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.titleLbl.ForeColor = System.Drawing.Color.DimGray;
            this.titleLbl.Location = new System.Drawing.Point(5, 7);
            this.titleLbl.Name = "titleLbl";
            this.titleLbl.Size = new System.Drawing.Size(197, 23);
            this.titleLbl.TabIndex = 15;
            this.titleLbl.Text = "Downloading Upgrade";
            // 
            // DownloadProgressCtrl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.titleLbl);
            this.Controls.Add(this.setRtcLbl);
            this.Controls.Add(this.formatDeviceLbl);
            this.Controls.Add(this.DeviceConnectingLbl);
            this.Controls.Add(this.ModulesDownloadedLbl);
            this.Controls.Add(this.ModulesDownloadProgress);
            this.Controls.Add(this.DownloadingModuleLbl);
            this.Controls.Add(this.SendingModuleFilesLbl);
            this.Controls.Add(this.BaseSystemProgress);
            this.Controls.Add(this.ModuleDownloadingProgress);
            this.Controls.Add(this.baseSystemPB);
            this.Name = "DownloadProgressCtrl";
            this.Size = new System.Drawing.Size(348, 296);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

            #region Protected Methods

            /// <summary>
            /// Overriden to dispose components if any
            /// </summary>
            /// <param name="disposing"></param>
            protected override void Dispose(bool disposing)
            {
                if (disposing && (components != null))
                {
                    components.Dispose();
                }

                base.Dispose(disposing);
            }

            /// <summary>
            /// Raises the load event.
            /// </summary>
            /// <param name="e">A <see cref="System.EventArgs">EventArgs</see> that contains the event data.</param>
            protected override void OnLoad(EventArgs e)
            {
                // Base first so Load subscribers run before the download, which may show dialogs
                // and raise events during this call.
                base.OnLoad(e);

                // Handlers are attached before DownloadUpgradeFile because the device can raise
                // events while that call is still running.
                _device.DeviceMessage += new EventHandler<EventArgs>(deviceInterface_DeviceMessage);
                _device.NumberOfKernelFileSegments += new EventHandler<EventArgs>(_deviceInterface_NumberOfKernelFileSegments);
                _device.NumberOfModuleFiles += new EventHandler<EventArgs>(_deviceInterface_NumberOfModuleFiles);
                _device.NumberOfModuleFileSegments += new EventHandler<EventArgs>(_deviceInterface_NumberOfModuleFileSegments);
                _device.DeviceSearch += new EventHandler<EventArgs>(_deviceInterface_DeviceSearch);

                // These two device names have no module rows, so those labels and bars are hidden
                // for them.
                if (DeviceInterface.DeviceName.Equals("SpiroUSB 2") ||
                    DeviceInterface.DeviceName.Equals("SpiroUSB"))
                {
                    SetModuleVisibility(false);
                }

                // Development mode starts without a device search; normal mode asks the device
                // interface to search first.
                if (UpgradeUtilityDlg.DevelopmentMode)
                {
                    DownloadUpgradeFile(_downloadKernel, _formatDevice, _setRTC, false);
                }
                else
                {
                    DownloadUpgradeFile(_downloadKernel, _formatDevice, _setRTC, true);
                }
            }

            #endregion

            /// <summary>
            /// Replaces the designer placeholder texts with resource strings; the label texts set
            /// here are later compared by OnInvokeUpdateForm and RestartDownload.
            /// </summary>
            private void Localize()
            {
                DeviceConnectingLbl.Text = Properties.Resources.CONNECTING_TO_DEVICE;
                BaseSystemProgress.Text = Properties.Resources.SENDING_BASE_SYSTEM;
                formatDeviceLbl.Text = Properties.Resources.FORMATTING_DEVICE;
                setRtcLbl.Text = Properties.Resources.SETTING_DEVICE_CLOCK;
                SendingModuleFilesLbl.Text = Properties.Resources.SENDING_MODULE_FILES;
                ModulesDownloadedLbl.Text = Properties.Resources.MODULE_FILES_DOWNLOADED;
                DownloadingModuleLbl.Text = Properties.Resources.DOWNLOAD_MODULE_FILE;
            }

            /// <summary>
            /// Used to hide the module section; nothing shown calls it with true.
            /// </summary>
            private void SetModuleVisibility(bool IsVisible)
            {
                SendingModuleFilesLbl.Visible = IsVisible;
                ModulesDownloadedLbl.Visible = IsVisible;
                ModulesDownloadProgress.Visible = IsVisible;
                DownloadingModuleLbl.Visible = IsVisible;
                ModuleDownloadingProgress.Visible = IsVisible;
            }

            /// <summary>
            /// Calls the DeviceInterface
            /// DownloadUpgradeFiles function to download the latest version
            /// of DeviceKernel_{0:X04}-b0.s19 and DevicModules_{0:X04}-b0.s19001 through s19999 files
            /// </summary>
            /// <param name="downloadKernel">Download the latest kernel flag</param>
            private void DownloadUpgradeFile(bool downloadKernel, bool formatDevice, bool setRTC, bool doDeviceSearch)
            {
                // Starts or restarts the transfer; it is also called from RestartDownload, that is
                // from inside the message switch on the UI thread.
                try
                {
                    _device.DownloadUpgradeFiles(downloadKernel, formatDevice, setRTC,
                        UpgradeUtilities.TEMP_DIRECTORY_PATH, doDeviceSearch);
                }
                catch (Exception ex)
                {
                    // Any exception from starting the download is reported and logged, then the
                    // run ends as incomplete with the device handlers detached so no late events
                    // update the control.
                    ExceptionReporter.ReportAndLogException(ex.Message, ex);
                    UnhookEventHandlers();
                    OnUpgradeComplete(new MessageEventArgs("Upgrade Incomplete"));                    
                }
            }

            /// <summary>
            /// Raised when the device interface begins searching; opens the search window only if
            /// none is open, so repeated events reuse one window.
            /// </summary>
            private void _deviceInterface_DeviceSearch(object sender, EventArgs e)
            {
                if (_deviceSearchProgress == null)
                {
                    _deviceSearchProgress = new ShowProgress(_parent, this);
                    _deviceSearchProgress.ShowCancelButton = true;
                    // Removing before adding keeps exactly one Cancel subscription; on a freshly
                    // created window the removal does nothing.
                    _deviceSearchProgress.CancelPressed -= new EventHandler<EventArgs>(_deviceSearchProgress_CancelPressed);
                    _deviceSearchProgress.CancelPressed += new EventHandler<EventArgs>(_deviceSearchProgress_CancelPressed);
                    _deviceSearchProgress.ShowDeviceSearch(UpgradeUtilities.DEVICE_SEARCH_PROGRESS);
                }
            }

            /// <summary>
            /// Only requests cancellation and adds a status line; the window is closed when the
            /// E_SEARCHCANCELLED message arrives.
            /// </summary>
            private void _deviceSearchProgress_CancelPressed(object sender, EventArgs e)
            {
                _device.CancelDeviceSearch();
                if (_deviceSearchProgress != null)
                {
                    _deviceSearchProgress.AddText(Properties.Resources.CANCELLING_DEVICE_SEARCH);
                }
            }
  
            #region Module Events

            /// <summary>
            /// Event handler for Module Files Downloading event
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void _deviceInterface_NumberOfModuleFileSegments(object sender, EventArgs e)
            {
                // The event's ToString supplies the segment count of the next module file as text.
                _message = e.ToString();

                if (!string.IsNullOrEmpty(_message))
                {
                    try
                    {
                        // Invoke runs the update on the UI thread and blocks until it returns, so
                        // the update reads the _message just written here.
                        if (this.InvokeRequired)
                        {
                            this.Invoke(new UpdateModuleDownloadingPBHandler(OnInvokeUpdateModuleDownloadingPB));
                        }
                        else
                        {
                            OnInvokeUpdateModuleDownloadingPB();
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }

            /// <summary>
            /// Sets the segment bar range from the count; for "40" the bar runs from 1 to 40 with
            /// step 1, one step per E_DOWNLOADFILESEGMENT.
            /// </summary>
            private void OnInvokeUpdateModuleDownloadingPB()
            {
                try
                {
                    if (!string.IsNullOrEmpty(_message))
                    {
                        // Non-numeric text makes int.Parse throw, which the empty catch swallows,
                        // leaving the previous range in place.
                        ModuleDownloadingProgress.Maximum = int.Parse(_message);
                        ModuleDownloadingProgress.Minimum = 1;
                        ModuleDownloadingProgress.Step = 1;
                    }
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Event handler for number of Module Files event
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void _deviceInterface_NumberOfModuleFiles(object sender, EventArgs e)
            {
                // Here the event's ToString supplies the number of module files to send.
                _message = e.ToString();

                if (!string.IsNullOrEmpty(_message))
                {
                    try
                    {
                        if (this.InvokeRequired)
                        {
                            this.Invoke(new UpdateModulesDownloadProgressHandler(OnInvokeUpdateModulesDownloadProgress));
                        }
                        else
                        {
                            OnInvokeUpdateModulesDownloadProgress();
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }

            /// <summary>
            /// For "12" the files bar runs from 1 to 12 and is stepped once per completed file;
            /// text that does not parse leaves the range unchanged.
            /// </summary>
            private void OnInvokeUpdateModulesDownloadProgress()
            {
                try
                {
                    if (!string.IsNullOrEmpty(_message))
                    {
                        ModulesDownloadProgress.Maximum = int.Parse(_message);
                        ModulesDownloadProgress.Minimum = 1;
                        ModulesDownloadProgress.Step = 1;
                    }
                }
                catch (Exception)
                {
                } // End try-catch
            }

            #endregion

            #region Base System Event Members

            /// <summary>
            /// Event handler for Base System Files Downloading event
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void _deviceInterface_NumberOfKernelFileSegments(object sender, EventArgs e)
            {
                // The event's ToString supplies the number of kernel file segments.
                _message = e.ToString();

                if (!string.IsNullOrEmpty(_message))
                {
                    try
                    {
                        if (this.InvokeRequired)
                        {
                            this.Invoke(new UpdateBaseSystemPBHandler(OnInvokeUpdateBaseSystemPB));
                        }
                        else
                        {
                            OnInvokeUpdateBaseSystemPB();
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    } // End try-catch
                }
            }

            /// <summary>
            /// For "200" the kernel bar runs from 1 to 200 and each E_DOWNLOADKERNELSEGMENT steps
            /// it once; unparsable text is ignored.
            /// </summary>
            private void OnInvokeUpdateBaseSystemPB()
            {
                try
                {
                    if (!string.IsNullOrEmpty(_message))
                    {
                        baseSystemPB.Maximum = int.Parse(_message);
                        baseSystemPB.Minimum = 1;
                        baseSystemPB.Step = 1;
                    } // End if
                }
                catch (Exception)
                {
                } // End try-catch
            }

            /// <summary>
            /// Carries the device's status codes; each one is handled on the UI thread by
            /// OnInvokeUpdateForm.
            /// </summary>
            private void deviceInterface_DeviceMessage(object sender, EventArgs e)
            {
                _message = e.ToString();

                if (!string.IsNullOrEmpty(_message))
                {
                    try
                    {
                        if (this.InvokeRequired)
                        {
                            this.Invoke(new UpdateFormEventHandler(OnInvokeUpdateForm));
                        }
                        else
                        {
                            OnInvokeUpdateForm();
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    } // End try-catch
                } // End if
            }

            private void OnInvokeUpdateForm()
            {

                // Codes not listed fall into the default case together with "Compatible" and
                // change nothing.
                switch (_message)
                {
                    default:
                    case "Compatible":
                        break;
                    case "E_TESTINGCONNECTION":
                        DeviceConnectingLbl.ForeColor = Color.Black;
                        #region Localization
                        DeviceConnectingLbl.Text = Properties.Resources.TESTING_CONNECTION;
                        #endregion
                        break;
                    // A label reading RESTART_DOWNLOAD means RestartDownload started a kernel
                    // retry, so this begin marks that retry as started and resets the kernel bar.
                    case "E_DOWNLOADKERNELBEGIN":
                        if (DeviceConnectingLbl.Text.Equals(Properties.Resources.RESTART_DOWNLOAD))
                        {
                            DeviceConnectingLbl.Text = Properties.Resources.RESTART_SUCCESSFUL;
                            DeviceConnectingLbl.ForeColor = System.Drawing.Color.Gray;

                            if (!baseSystemPB.Enabled)
                                baseSystemPB.Enabled = true;

                            BaseSystemProgress.ForeColor = Color.Black;
                            baseSystemPB.Value = 1;
                        }

                        // Cleared so that an error before E_DOWNLOADKERNELCOMPLETE sends
                        // RestartDownload to the kernel retry branch.
                        _isKernelFilesDownloaded = false;
                        break;
                    case "E_DOWNLOADKERNEL":
                        break;
                    case "E_DOWNLOADKERNELSEGMENT":
                        baseSystemPB.PerformStep();
                        break;
                    case "E_DOWNLOADKERNELCOMPLETE":
                        BaseSystemProgress.ForeColor = System.Drawing.Color.Gray;
                        // From here an error leads to the modules-only retry, since the kernel is
                        // done and modules are pending.
                        _isKernelFilesDownloaded = true;
                        _isModuleFilesDownloaded = false;
                        break;
                    case "E_DOWNLOADMODULEFILEBEGIN":
                        // If no "Device Connected" message replaced the testing text, module start
                        // is treated as the connection succeeding.
                        if (DeviceConnectingLbl.Text.Equals(Properties.Resources.TESTING_CONNECTION))
                        {
                            DeviceConnectingLbl.Text = Properties.Resources.RESTART_SUCCESSFUL;
                            DeviceConnectingLbl.ForeColor = System.Drawing.Color.Gray;
                        }
                        break;
                    case "E_DOWNLOADFILECOMPLETE":
                        ModulesDownloadProgress.PerformStep();
                        // Resets the segment bar for the next file, whose range may be set again
                        // by NumberOfModuleFileSegments.
                        ModuleDownloadingProgress.Value = 1;
                        break;
                    case "E_DOWNLOADFILESEGMENT":
                        ModuleDownloadingProgress.PerformStep();
                        break;
                    case "E_DOWNLOADMODULEFILECOMPLETE":
                        DownloadingModuleLbl.ForeColor = System.Drawing.Color.Gray;
                        ModulesDownloadedLbl.ForeColor = System.Drawing.Color.Gray;
                        SendingModuleFilesLbl.ForeColor = System.Drawing.Color.Gray;
                        // With both flags true, a later error or cancelled search goes to the full
                        // retry branch of RestartDownload.
                        _isModuleFilesDownloaded = true;
                        break;
                    case "E_FORMATBEGIN":
                        LogFile.AppendLogFile("Formatting device...");
                        formatDeviceLbl.Visible = true;
                        break;
                    case "E_FORMATCOMPLETE":
                        LogFile.AppendLogFile("Formatting complete");
                        formatDeviceLbl.Text = Properties.Resources.FORMAT_COMPLETE;
                        formatDeviceLbl.ForeColor = System.Drawing.Color.Gray;
                        break;
                    case "E_SETRTCBEGIN":
                        LogFile.AppendLogFile("Setting RTC...");
                        setRtcLbl.Visible = true;
                        break;
                    case "E_SETRTCCOMPLETE":
                        LogFile.AppendLogFile("RTC set");
                        setRtcLbl.Text = Properties.Resources.DEVICE_CLOCK_SET;
                        setRtcLbl.ForeColor = System.Drawing.Color.Gray;
                        break;
                    // Closes the search window if one is open.
                    case "Device Connected":
                        if (_deviceSearchProgress != null)
                        {
                            _deviceSearchProgress.CloseDeviceSearchProgress();
                            _deviceSearchProgress = null;
                        }

                        // The RESTART_DOWNLOAD text is left in place so E_DOWNLOADKERNELBEGIN can
                        // still detect the kernel retry.
                        if (!DeviceConnectingLbl.Text.Equals(Properties.Resources.RESTART_DOWNLOAD))
                        {
                            DeviceConnectingLbl.Text = Properties.Resources.DEVICE_CONNECTED;
                            DeviceConnectingLbl.ForeColor = System.Drawing.Color.Gray;
                        }
                        break;
                    case "E_UPGRADECOMPLETE":
                        titleLbl.Text = Properties.Resources.DOWNLOAD_COMPLETE;
                        titleLbl.ForeColor = Color.DarkBlue;
                        // The success path raises UpgradeComplete directly, without calling
                        // UnhookEventHandlers first.
                        OnUpgradeComplete(new MessageEventArgs("Upgrade Complete"));
                        break;
                    case "E_ERROR":
                        LogFile.AppendLogFile("DownloadProgressCtrl: Device error");
                        // The modal box pauses the UI thread and, through Invoke, the thread that
                        // raised the message until the user answers.
                        if (MessageBox.Show(Properties.Resources.DEVICE_ERROR, "Upgrade Utility",
                            MessageBoxButtons.OK, MessageBoxIcon.Error) == DialogResult.OK)
                        {
                            // A label still reading RESTART_DOWNLOAD means a kernel retry failed
                            // before it began, so the label is changed to DOWNLOAD_FAILED before
                            // asking again.
                            if (DeviceConnectingLbl.Text.Equals(Properties.Resources.RESTART_DOWNLOAD))
                            {
                                DeviceConnectingLbl.Text = Properties.Resources.DOWNLOAD_FAILED;
                                DeviceConnectingLbl.ForeColor = System.Drawing.Color.Black;
                            }
                            RestartDownload();
                        }
                        break;
                    // Handled like E_ERROR except for the warning icon and the logged text.
                    case "E_TIMEOUT":
                        LogFile.AppendLogFile("DownloadProgressCtrl: Communications time out");
                        if (MessageBox.Show(Properties.Resources.DEVICE_TIMEOUT, "Upgrade Utility",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning) == DialogResult.OK)
                        {
                            if (DeviceConnectingLbl.Text.Equals(Properties.Resources.RESTART_DOWNLOAD))
                            {
                                DeviceConnectingLbl.Text = Properties.Resources.DOWNLOAD_FAILED;
                                DeviceConnectingLbl.ForeColor = System.Drawing.Color.Black;
                            }
                            RestartDownload();
                        }
                        break;
                    // Closes the search window, then ends the run as incomplete once the user
                    // acknowledges the message.
                    case "Device Not Connected":
                        if (_deviceSearchProgress != null)
                        {
                            _deviceSearchProgress.CloseDeviceSearchProgress();
                            _deviceSearchProgress = null;
                        }

                        if (MessageBox.Show(Properties.Resources.NO_DEV_CONNECT_MSG, "Upgrade Utility",
                            MessageBoxButtons.OK, MessageBoxIcon.Error) == DialogResult.OK)
                        {
                            UnhookEventHandlers();
                            OnUpgradeComplete(new MessageEventArgs("Upgrade Incomplete"));
                        }
                        break;
                    // After a cancelled search the user is offered a retry whose kind depends on
                    // how far the download got.
                    case "E_SEARCHCANCELLED":
                        if (_deviceSearchProgress != null)
                        {
                            _deviceSearchProgress.CloseDeviceSearchProgress();
                            _deviceSearchProgress = null;
                        }
                        RestartDownload();
                        break;
                    // The clock label is shown as finished with the not-set text instead of the
                    // set text.
                    case "E_RTCNOTSET":
                        LogFile.AppendLogFile("RTC not set");
                        setRtcLbl.Text = Properties.Resources.DEVICE_CLOCK_NOT_SET;
                        setRtcLbl.ForeColor = System.Drawing.Color.Gray;
                        break;
                } // End switch
            }

            /// <summary>
            /// Picks the retry from the two flags: kernel not done gives a kernel retry, kernel
            /// done but modules pending gives a modules-only retry, otherwise a full retry. For
            /// example, a normal-mode timeout after E_DOWNLOADKERNELCOMPLETE leaves kernel true and
            /// modules false, so the user is asked about modules only.
            /// </summary>
            private void RestartDownload()
            {
                // Call the download function again
                LogFile.AppendLogFile("Attempting to restart download");
                if (!_isKernelFilesDownloaded)
                {
                    // This text marks a pending kernel retry; E_DOWNLOADKERNELBEGIN, "Device
                    // Connected" and the error cases test for it.
                    DeviceConnectingLbl.Text = Properties.Resources.RESTART_DOWNLOAD;
                    DeviceConnectingLbl.ForeColor = Color.Black;
                    if (MessageBox.Show(Properties.Resources.KERNEL_NOT_DOWNLOADED, "Upgrade Utility",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        ShowRestartKernelDownloadMessage();
                        baseSystemPB.Value = 1;
                        // Forces downloadKernel true whatever the original option was, and skips
                        // the device search.
                        DownloadUpgradeFile(true, _formatDevice, _setRTC, false);
                    }
                    else
                    {
                        UnhookEventHandlers();
                        // Each refusal ends the run as incomplete with the device handlers
                        // detached.
                        OnUpgradeComplete(new MessageEventArgs("Upgrade Incomplete"));
                    }
                }
                else if (_isKernelFilesDownloaded && !_isModuleFilesDownloaded)
                {
                    if (MessageBox.Show(Properties.Resources.MODULES_NOT_DOWNLOADED, "Upgrade Utility",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        // Both module bars restart at 1 because the whole module set is sent
                        // again.
                        ModuleDownloadingProgress.Value = 1;
                        ModulesDownloadProgress.Value = 1;
                        if (UpgradeUtilityDlg.DevelopmentMode)
                        {
                            ShowRestartMessageDevelop();
                            // The kernel is not sent again; only normal mode searches for the
                            // device before resending modules.
                            DownloadUpgradeFile(false, _formatDevice, _setRTC, false);
                        }
                        else
                        {
                            ShowRestartMessage();
                            DownloadUpgradeFile(false, _formatDevice, _setRTC, true);
                        }
                    }
                    else
                    {
                        UnhookEventHandlers();
                        OnUpgradeComplete(new MessageEventArgs("Upgrade Incomplete"));
                    }
                    
                }
                else
                {
                    if (MessageBox.Show(Properties.Resources.DOWNLOAD_AGAIN_MSG, 
                        "Upgrade Utility",
                        MessageBoxButtons.YesNo, 
                        MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        // A full retry reuses the original options and always searches for the
                        // device first.
                        DownloadUpgradeFile(_downloadKernel, _formatDevice, _setRTC, true);
                    }
                    else
                    {
                        UnhookEventHandlers();
                        OnUpgradeComplete(new MessageEventArgs("Upgrade Incomplete"));
                    }
                }
            }

            private void ShowRestartKernelDownloadMessage()
            {
                // Device names are compared in lower case; any name containing "mk8" gets the same
                // message as "Pulse Trace 2".
                if (DeviceInterface.DeviceName.ToLower().Contains("mk8") ||
                    DeviceInterface.DeviceName.ToLower().Equals("Pulse Trace 2".ToLower()))
                {
                    MessageBox.Show(Properties.Resources.MK8_BOOTSTRAP_MSG, "Upgrade Utility",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else if (DeviceInterface.DeviceName.ToLower().Equals(
                    "SuperSpiro".ToLower()))
                {
                     // SuperSpiro gets its own missing kernel text; every other device is told to
                     // restart.
                     MessageBox.Show(Properties.Resources.SS_MISSING_KERNEL_MESSAGE,
                                   "Upgrade Utility",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(Properties.Resources.RESTART_DEVICE, "Upgrade Utility",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            /// <summary>
            /// Chooses the instruction shown before a modules-only retry in normal mode, by device
            /// name and by whether the kernel is marked downloaded.
            /// </summary>
            private void ShowRestartMessage()
            {
                if (DeviceInterface.DeviceName.ToLower().Contains("mk8") ||
                    DeviceInterface.DeviceName.ToLower().Equals("Pulse Trace 2".ToLower()))
                {
                    if (!_isKernelFilesDownloaded)
                    {
                        MessageBox.Show(Properties.Resources.MK8_BOOTSTRAP_MSG,
                                        "Upgrade Utility",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Error);
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.MK8_RESTART_MESSAGE,
                                        "Upgrade Utility",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Error);
                    }
                }                                
                else if (DeviceInterface.DeviceName.ToLower().Equals("SuperSpiro".ToLower()))
                {
                    // SuperSpiro uses the MK6_PC_CON_MSG text here rather than its missing kernel
                    // text.
                    MessageBox.Show(Properties.Resources.MK6_PC_CON_MSG,
                                    "Upgrade Utility",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                }                
                else
                {
                    MessageBox.Show(Properties.Resources.RESTART_DEVICE,
                                    "Upgrade Utility",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                }
            }

            /// <summary>
            /// The development mode variant; for devices other than the "mk8" and "Pulse Trace 2"
            /// names, the message depends on whether formatting was requested.
            /// </summary>
            private void ShowRestartMessageDevelop()
            {
                if (DeviceInterface.DeviceName.ToLower().Contains("mk8") ||
                    DeviceInterface.DeviceName.ToLower().Equals("Pulse Trace 2".ToLower()))
                {
                    if (!_isKernelFilesDownloaded)
                    {
                        MessageBox.Show(Properties.Resources.MK8_BOOTSTRAP_MSG,
                                        "Upgrade Utility",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Error);
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.RESTART_DEVICE,
                                        "Upgrade Utility",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Error);
                    }
                }                
                else
                {
                    if (_formatDevice)
                    {
                        MessageBox.Show(Properties.Resources.MK6_PC_CON_MSG, "Upgrade Utility",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.RESTART_DEVICE, "Upgrade Utility",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }                    
                }
            }

        #endregion

        /// <summary>
        /// New delegates built from the same instance and method compare equal to the ones added in
        /// OnLoad, so these lines remove those subscriptions.
        /// </summary>
        private void UnhookEventHandlers()
        {
            _device.DeviceMessage -= new EventHandler<EventArgs>(deviceInterface_DeviceMessage);
            _device.NumberOfKernelFileSegments -= new EventHandler<EventArgs>(_deviceInterface_NumberOfKernelFileSegments);
            _device.NumberOfModuleFiles -= new EventHandler<EventArgs>(_deviceInterface_NumberOfModuleFiles);
            _device.NumberOfModuleFileSegments -= new EventHandler<EventArgs>(_deviceInterface_NumberOfModuleFileSegments);
            _device.DeviceSearch -= new EventHandler<EventArgs>(_deviceInterface_DeviceSearch);
        }

        /// <summary>
        /// Raised once the run ends; the argument is a MessageEventArgs holding "Upgrade Complete"
        /// or "Upgrade Incomplete".
        /// </summary>
        internal event EventHandler<EventArgs> UpgradeComplete;

        /// <summary>
        /// Raises the upgrade complete event
        /// </summary>        
        protected virtual void OnUpgradeComplete(EventArgs e)
        {
            // The local copy keeps a subscriber removed between the null check and the call from
            // causing a null reference.
            EventHandler<EventArgs> handler = UpgradeComplete;

            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
