/*
 * Collects patient details, target values, display options and warning levels in a dialog, then
 * sends them to a MicroDL unit through a comms port opened with a port name and baud rate.
 * DeviceConfig builds the dialog from the parsed patient data. SetConfigParameters and
 * SetWarningLevels copy the dialog's choices into m_configParams and m_warningsList, and
 * StartDownload opens the port and sends a reset. Every later step runs inside
 * DLPacketEventHandlers, which MMPacket raises after each transmit or receive. The handler for the
 * current m_dl_state sends the next packet, setting the new state before the send. The stages run
 * from reset to patient details and three unit settings, then one packet per queued level, then an
 * optional date and time, all built in one shared buffer.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using static Device.Comms;
using System.Collections;


namespace Device
{
    /// <summary>
    /// Holds all state for one unit session. m_configDlg is only created in DeviceConfig, so every
    /// public method that reads the dialog needs DeviceConfig to have run first.
    /// </summary>
    class MicroDL: FenvoRo
        {
        /// <summary>
        /// Size of the single shared packet buffer; the largest packet built here is the 37-byte
        /// patient details packet.
        /// </summary>
        private static short PKT_BUF_LEN = 520;
        /// <summary>
        /// Titles that GetIndice looks up in the patient's DeviceConfigData list; TAG_FEV1_AND_FVC
        /// is also the name of a best-blow radio button in SetDialogText.
        /// </summary>
        public const string TAG_FEV1 = "FEV1";
        public const string TAG_FVC = "FVC";
        public const string TAG_PEF ="PEF";
        public const string TAG_FEV1_AND_FVC ="FEV1_FVC";
        /// <summary>
        /// SetDialogText throws with this message text and DeviceConfig uses it to recognise that
        /// exception, so the two uses must stay equal.
        /// </summary>
        private const string MissingDataException ="Missing Data";

        private MicroDLConfigDlg m_configDlg;

        /// <summary>
        /// Reused for every packet sent or received; stages that depend on unused bytes being zero
        /// clear it before filling.
        /// </summary>
        private byte[] m_pkt_buf = new byte[PKT_BUF_LEN];

        /// <summary>
        /// Source of all comms events; the constructor subscribes once, so each MicroDL instance
        /// gets every event from its own MMPacket.
        /// </summary>
        private MMPacket m_comms = new MMPacket();

        /// <summary>
        /// Selects which handler DLPacketEventHandlers calls; DL_IDLE has no handler, which covers
        /// the time before StartDownload and after a completed date and time exchange.
        /// </summary>
        MicroDL_State m_dl_state = MicroDL_State.DL_IDLE;

        /// <summary>
        /// Tracks which of the three PT_SET_UNIT sub-packets goes out next during DL_PATIENT;
        /// UIDSP_NULL means none is pending.
        /// </summary>
        SetUnitIDSubPkt m_sub_state = SetUnitIDSubPkt.UIDSP_NULL;
        
        /// <summary>
        /// Created in DeviceConfig over m_patient; SetDialogText later reads its BestCriteria.
        /// </summary>
        private MicroDLReader m_reader;

        /// <summary>
        /// Set by DeviceConfig and used by StartDownload to open the port.
        /// </summary>
        private string m_strPort = null;
        private int m_baud_rate;

        /// <summary>
        /// Filled by SetConfigParameters and read during DL_PATIENT to build the unit settings
        /// packets.
        /// </summary>
        private ConfigurationParameters m_configParams = new ConfigurationParameters();
        /// <summary>
        /// Queue of UnitLevel items filled by SetWarningLevels and drained from the front by
        /// HandleDLLevels, one item per packet.
        /// </summary>
        private ArrayList m_warningsList = new ArrayList();
         
        /// <summary>
        /// Passed to m_reader in DeviceConfig, then read by SetDialogText, FillPatientBuffer and
        /// GetIndice.
        /// </summary>
        private PatientData m_patient = new PatientData();

        /// <summary>
        /// Stages in the order a download passes through them.
        /// </summary>
        public enum MicroDL_State
            {
            DL_IDLE, DL_RESET, DL_PATIENT, DL_LEVELS, DL_DATETIME
            }

        public enum SetUnitIDSubPkt
            {
            /// <summary>
            /// The values 4, 6 and 7 are written as byte 0 of each PT_SET_UNIT sub-packet to mark
            /// which setting follows.
            /// </summary>
            UIDSP_NULL, UIDSP_ID = 4, UIDSP_BEST_CRITERIA = 6, UIDSP_PARAM_DISPLAY = 7
            }

        public enum DL_Messages
            {
            DL_ERROR, DL_TIMEOUT, DL_ERRORADDPATIENT, DL_DOWNLOADCOMPLETE
            }

        public MicroDL()
            {
            // Subscribing here rather than in StartDownload keeps one subscription however many
            // downloads are started.
            m_comms.MMPacketEvent += new EventHandler<CommsEventArgs>(DLPacketEventHandlers);
            }

        /// <summary>
        /// Only the message type is used, so each handler must know from m_dl_state what it was
        /// waiting for.
        /// </summary>
        public void DLPacketEventHandlers(object sender, CommsEventArgs commsEventArgs)
            {
            CommsMessageType msg = commsEventArgs.CommsMsg;
            
            // Events arriving in a state with no case, including DL_IDLE, are dropped, so an event
            // that comes after completion has no effect.
            switch (m_dl_state)
                {
                case MicroDL_State.DL_RESET:
                    HandleDLReset(msg);
                    break;

                case MicroDL_State.DL_PATIENT:
                    HandleDLPatient(msg);
                    break;

                case MicroDL_State.DL_LEVELS:
                    HandleDLLevels(msg);
                    break;

                case MicroDL_State.DL_DATETIME:
                    HandleDLDateTime(msg);
                    break;

                default:
                    break;
                }
            }

        override public ulong GetCapabilities()
            {
            return 131247ul;
            }

        override public object[] DeviceDetails(string firmwareVersion)
            {
            object[] returnData;
            // TrimEnd removes every trailing ']', so "2.01]" and "2.01]]" both yield "2.01"; a
            // null firmwareVersion throws before the array is built.
            return returnData = new object[] { DeviceFactory.EDeviceType.DT_MICRODL, "MicroDL", firmwareVersion.TrimEnd(']') };
            }

        // Open the config dialog
        override public void DeviceConfig(string port, int baud ,String data)
        {
		        // A new dialog is built on every call, so nothing typed in an earlier session
		        // carries over.
		        m_configDlg = new MicroDLConfigDlg(this);

                // Removing each handler before adding it keeps at most one subscription, so a
                // click refills the target boxes only once.
                m_configDlg.bestPersonalValues.Click -= bestPersonalValues_Click;
                m_configDlg.bestPersonalValues.Click += bestPersonalValues_Click;

                m_configDlg.predictedValues.Click -= predictedValues_Click;
                m_configDlg.predictedValues.Click += predictedValues_Click;

		        m_strPort = port;
		        m_baud_rate = baud;
                // Null or empty data, or data that ParsePatientInfo rejects, shows the no-patient
                // message instead of the dialog.
                if (!String.IsNullOrEmpty(data))
                    {
                    m_reader = new MicroDLReader(m_patient);
                    if (m_reader.ParsePatientInfo(new StringReader(data)))
                        {
                        try
                            {
                            SetDialogText();
                            m_configDlg.ResizeControl();  // To fit the text
                            }
                        catch (ArgumentException e)
                            {
                            // Only the missing-data exception ends the call; any other
                            // ArgumentException is caught and the dialog still opens with whatever
                            // text was set before the throw.
                            if (e.Message.Equals(MissingDataException))
                                {
                                // The patient error is raised and the port closed before
                                // returning, so the dialog is never shown for incomplete patient
                                // data.
                                OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_ERRORADDPATIENT));
                                m_comms.CloseCommsPort();
                                return;
                                }
                            }
                        m_configDlg.ShowDialog();
                        }
                    else
                        {
                        String message = LanguageInterface.GetString("NoPatientCurrentlySelected", LanguageText.textSource);
                        String caption = LanguageInterface.GetString("Device_MicroDLConfig", LanguageText.textSource);
                        MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                else
                    {
                    String message = LanguageInterface.GetString("NoPatientCurrentlySelected", LanguageText.textSource);
                    String caption = LanguageInterface.GetString("Device_MicroDLConfig", LanguageText.textSource);
                    MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
            }

        /// <summary>
        /// Runs after the reset packet: its TX_DONE starts a receive, and the reply's RX_DONE is
        /// acknowledged and answered with the patient details packet.
        /// </summary>
        private void HandleDLReset(CommsMessageType type)
            {
            switch (type)
                {
                case CommsMessageType.COMMS_TX_DONE:
                    // The reply arrives later as COMMS_RX_DONE while the state is still DL_RESET.
                    m_comms.GetPacket(m_pkt_buf, TIMER);
                    break;

                case CommsMessageType.COMMS_RX_DONE:
                    m_comms.SendAck();
                    // Clearing first leaves bytes 13 to 15 and every byte after the ID at zero,
                    // which FillPatientBuffer relies on.
                    Array.Clear(m_pkt_buf, 0, m_pkt_buf.Length);
                    FillPatientBuffer(m_pkt_buf);
                    // State and sub-state change before the send so that this packet's TX_DONE
                    // reaches HandleDLPatient and builds the unit ID sub-packet.
                    m_dl_state = MicroDL_State.DL_PATIENT;
                    m_sub_state = SetUnitIDSubPkt.UIDSP_ID;
                    // 37 bytes: the header written by FillPatientBuffer plus 21 bytes of ID space
                    // starting at byte 16.
                    if (!m_comms.SendPacket(m_pkt_buf, 37, MMPacket.PacketType.PT_PATIENT_DETAILS, TIMER))
                        {
                        SendError();
                        }
                    break;

                case CommsMessageType.COMMS_TX_ERROR:
                case CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;

                case CommsMessageType.COMMS_TX_TIMEOUT:
                case CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;

                // Aborts are ignored: the state stays as it is and nothing further is sent.
                case CommsMessageType.COMMS_TX_ABORT:
                case CommsMessageType.COMMS_RX_ABORT:
                    break;

                default:
                    SendError();
                    break;
                }
            }

        /// <summary>
        /// Sends three PT_SET_UNIT sub-packets in the order ID, best criteria, display parameters,
        /// each on the TX_DONE of the one before; the first is triggered by the patient details
        /// packet's TX_DONE.
        /// </summary>
        private void HandleDLPatient(CommsMessageType type)
            {
            switch (type)
                {
                case CommsMessageType.COMMS_TX_DONE:
                    // Cleared every time so an ID shorter than four characters leaves zeros in the
                    // unused bytes.
                    Array.Clear(m_pkt_buf, 0, m_pkt_buf.Length);
                    if (m_sub_state == SetUnitIDSubPkt.UIDSP_ID)
                        {
                        int IDLength = m_configParams.m_id.Length;
                        if (IDLength > 0)
                            {
                            // Byte 0 holds the sub-packet code and bytes 1 to 4 the first four ID
                            // characters, each cast straight to a byte; later characters are not
                            // sent. For ID "AB" the packet is 04 41 42 00 00.
                            m_pkt_buf[0] = (byte)SetUnitIDSubPkt.UIDSP_ID;
                            m_pkt_buf[1] = (byte)m_configParams.m_id[0];
                            }
                        if (IDLength > 1)
                            {
                            m_pkt_buf[2] = (byte)m_configParams.m_id[1];
                            }
                        if (IDLength > 2)
                            {
                            m_pkt_buf[3] = (byte)m_configParams.m_id[2];
                            }
                        if (IDLength > 3)
                            {
                            m_pkt_buf[4] = (byte)m_configParams.m_id[3];
                            }
                        // Advanced before sending so the TX_DONE of this packet builds the
                        // best-criteria sub-packet.
                        m_sub_state = SetUnitIDSubPkt.UIDSP_BEST_CRITERIA;
                        if (!m_comms.SendPacket(m_pkt_buf, 5, MMPacket.PacketType.PT_SET_UNIT, TIMER))
                            {
                            SendError();
                            }
                        }
                    else if(m_sub_state == SetUnitIDSubPkt.UIDSP_BEST_CRITERIA)
                        {
                        m_pkt_buf[0] = (byte)SetUnitIDSubPkt.UIDSP_BEST_CRITERIA;
                        // One of the codes 1 to 4 chosen by SetConfigParameters.
                        m_pkt_buf[1] = m_configParams.m_bestCriteria;
                        m_sub_state = SetUnitIDSubPkt.UIDSP_PARAM_DISPLAY;
                        if (!m_comms.SendPacket(m_pkt_buf, 2, MMPacket.PacketType.PT_SET_UNIT, TIMER))
                            {
                            SendError();
                            }

                        }
                    else if (m_sub_state == SetUnitIDSubPkt.UIDSP_PARAM_DISPLAY)
                        {
                        m_pkt_buf[0] = (byte)SetUnitIDSubPkt.UIDSP_PARAM_DISPLAY;
                        // Bit flags assembled by SetConfigParameters.
                        m_pkt_buf[1] = m_configParams.m_dispParam;
                        m_sub_state = SetUnitIDSubPkt.UIDSP_NULL;
                        // Moving to DL_LEVELS here means the TX_DONE of this last sub-packet
                        // starts sending the queued levels.
                        m_dl_state =  MicroDL_State.DL_LEVELS;
                        if (!m_comms.SendPacket(m_pkt_buf, 2, MMPacket.PacketType.PT_SET_UNIT, TIMER))
                            {
                            SendError();
                            }
                        }
                    break;

                case CommsMessageType.COMMS_TX_ERROR:
                case CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;

                case CommsMessageType.COMMS_TX_TIMEOUT:
                case CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;

                case CommsMessageType.COMMS_TX_ABORT:
                case CommsMessageType.COMMS_RX_ABORT:
                    break;

                // Any other message, including RX_DONE, which this stage never asks for, is
                // reported as an error.
                default:
                    SendError();
                    break;
                }
            }

        /// <summary>
        /// Sends one PT_SET_ACCEPTABLE_VALUE packet per queued level, each on the TX_DONE of the
        /// previous packet, with the state staying DL_LEVELS. The TX_DONE that finds the queue
        /// empty moves on to the date and time dialog.
        /// </summary>
        private void HandleDLLevels(CommsMessageType type)
            {
            switch (type)
                {
                case CommsMessageType.COMMS_TX_DONE:
                    if (m_warningsList.Count != 0)
                        {
                        UnitLevel lvl = (UnitLevel)m_warningsList[0];
                        // Each 4-byte packet is the level number then the value, with the
                        // BitConverter bytes reversed so the high byte comes first. For two-byte
                        // fields on a little-endian host, level 20 with value 325 (0x0145) gives
                        // 00 14 01 45.
                        CommsUtilities.CopyArray(ByteReverse(BitConverter.GetBytes(lvl.m_levelNr)), 0, m_pkt_buf, 0, 2);
                        CommsUtilities.CopyArray(ByteReverse(BitConverter.GetBytes(lvl.m_level)), 0, m_pkt_buf, 2, 2);
                        // Removing from the front keeps the order in which SetWarningLevels queued
                        // the levels.
                        m_warningsList.RemoveAt(0);

                        if (!m_comms.SendPacket(m_pkt_buf, 4, MMPacket.PacketType.PT_SET_ACCEPTABLE_VALUE, TIMER))
                            {
                            SendError();
                            }
                        }
                    else
                        {
                        // The dialog is shown modally inside the comms event handler, so no
                        // further packet is sent until the user closes it.
                        DateTimeConfigDlg dateTimeDlg = new DateTimeConfigDlg();

                        if (LanguageText.textSource != null)
                            {
                            dateTimeDlg.Text = LanguageInterface.GetString("Device_MicroDLConfig", LanguageText.textSource);
                            dateTimeDlg.DateTimePC.Text = LanguageInterface.GetString("Device_PCDateTime", LanguageText.textSource);
                            dateTimeDlg.DateTimeUnit.Text = LanguageInterface.GetString("Device_ConDateTime", LanguageText.textSource);
                            dateTimeDlg.OK.Text = LanguageInterface.GetString("SetDateTime", LanguageText.textSource);
                            dateTimeDlg.cancel.Text = LanguageInterface.GetString("Cancel", LanguageText.textSource);

                            // Reposition the button texts
                            if (dateTimeDlg.OK.Text.Length > 15)
                                {
                                // The OK button is made taller when its translated text is longer
                                // than 15 characters, and cancel is then given the same size so
                                // the pair match.
                                dateTimeDlg.OK.Size = new Size(dateTimeDlg.OK.Width, dateTimeDlg.OK.Height + 10);
                                }
                            dateTimeDlg.cancel.Size = new Size(dateTimeDlg.OK.Width, dateTimeDlg.OK.Height);
                            dateTimeDlg.OK.Location = new Point(dateTimeDlg.OK.Left, dateTimeDlg.OK.Top - 5);
                            dateTimeDlg.cancel.Location = new Point(dateTimeDlg.cancel.Left, dateTimeDlg.cancel.Top - 5);
                            }
                        // Both pickers start at the PC's current time, which PCDateTime also shows
                        // as text.
                        dateTimeDlg.datePicker.Value = DateTime.Now;
                        dateTimeDlg.timePicker.Value = DateTime.Now;
                        dateTimeDlg.PCDateTime.Text = DateTime.Now.ToString();
                        dateTimeDlg.ShowDialog();
                        if (dateTimeDlg.DialogResult == DialogResult.OK)
                            {
                            // Five bytes in the order minute, hour, day, month, then the year
                            // modulo 100 as a two-digit year.
                            m_pkt_buf[0] = (byte)dateTimeDlg.timePicker.Value.Minute;
                            m_pkt_buf[1] = (byte)dateTimeDlg.timePicker.Value.Hour;
                            m_pkt_buf[2] = (byte)dateTimeDlg.datePicker.Value.Day;
                            m_pkt_buf[3] = (byte)dateTimeDlg.datePicker.Value.Month;
                            m_pkt_buf[4] = (byte)(dateTimeDlg.datePicker.Value.Year % 100);
                            // DL_DATETIME is set before sending so this packet's TX_DONE starts
                            // waiting for the unit's acknowledgement.
                            m_dl_state = MicroDL_State.DL_DATETIME;
                            if (!m_comms.SendPacket(m_pkt_buf, 5, MMPacket.PacketType.PT_DL_TIME, TIMER))
                                {
                                SendError();
                                }
                            }
                        else if (dateTimeDlg.DialogResult == DialogResult.Cancel)
                            {
                            // On cancel the session ends without setting the time: success is
                            // still reported, the port is closed and download-complete is raised,
                            // with the state left at DL_LEVELS.
                            string caption = LanguageInterface.GetString("Device_MicroDLConfig", LanguageText.textSource);
                            string message = LanguageInterface.GetString("Device_ConfigureSuccess", LanguageText.textSource);
                            MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            m_comms.CloseCommsPort();
                            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADCOMPLETE));
                            }
                        }
                    break;

                case CommsMessageType.COMMS_TX_ERROR:
                case CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;

                case CommsMessageType.COMMS_TX_TIMEOUT:
                case CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;

                case CommsMessageType.COMMS_TX_ABORT:
                case CommsMessageType.COMMS_RX_ABORT:
                    break;

                default:
                    SendError();
                    break;
                }
            }

        /// <summary>
        /// Final stage: once the time packet is sent it waits for a reply and finishes only when
        /// that reply is PT_DL_ACK.
        /// </summary>
        private void HandleDLDateTime(CommsMessageType type)
            {
            switch (type)
                {
                case CommsMessageType.COMMS_TX_DONE:
                    m_comms.GetPacket(m_pkt_buf, TIMER);
                    break;

                case CommsMessageType.COMMS_RX_DONE:
                    if (m_comms.PktType == MMPacket.PacketType.PT_DL_ACK)
                        {
                        m_comms.SendAck();
                        string message = LanguageInterface.GetString("Device_ConfigureSuccess", LanguageText.textSource);
                        string caption = LanguageInterface.GetString("Device_MicroDLConfig", LanguageText.textSource);
                        MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);

                        // Returning to DL_IDLE makes DLPacketEventHandlers drop any event that
                        // arrives after the port closes.
                        m_dl_state = MicroDL_State.DL_IDLE;
                        m_comms.CloseCommsPort();
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADCOMPLETE));
                        }
                    else
                        {
                        SendError();
                        }
                    break;

                case CommsMessageType.COMMS_TX_ERROR:
                case CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;

                case CommsMessageType.COMMS_TX_TIMEOUT:
                case CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;

                case CommsMessageType.COMMS_TX_ABORT:
                case CommsMessageType.COMMS_RX_ABORT:
                    break;

                default:
                    SendError();
                    break;
                }
            }

        /// <summary>
        /// Fills the dialog from m_patient and the reader. It throws an ArgumentException with the
        /// missing-data message when any of the five patient fields is absent, and DeviceConfig
        /// turns that into an add-patient error.
        /// </summary>
        private void SetDialogText()
            {
            // Without a text source the labels keep their designer text, but the patient values
            // below are still filled in.
            if (LanguageText.textSource != null)
                {
                m_configDlg.Text = LanguageInterface.GetString("Device_MicroDLConfig", LanguageText.textSource);
                m_configDlg.PatientDetailsGroup.Text = LanguageInterface.GetString("PatientDetails", LanguageText.textSource);
                m_configDlg.patientID.Text = LanguageInterface.GetString("PatientID", LanguageText.textSource); 
                m_configDlg.patientAge.Text = LanguageInterface.GetString("PatientAge", LanguageText.textSource); 
                m_configDlg.patientHeight.Text = LanguageInterface.GetString("PatientHeight", LanguageText.textSource); 
                m_configDlg.patientSex.Text = LanguageInterface.GetString("PatientSex", LanguageText.textSource); 
                m_configDlg.patientEthnic.Text = LanguageInterface.GetString("PatientEthnicCorrection", LanguageText.textSource);
                m_configDlg.TargetValuesGroup.Text = LanguageInterface.GetString("Device_TargetValues", LanguageText.textSource);
                m_configDlg.bestPersonalValues.Text = LanguageInterface.GetString("Device_BestPersonalValues", LanguageText.textSource);
                m_configDlg.predictedValues.Text = LanguageInterface.GetString("Device_PredictedValues", LanguageText.textSource);
                m_configDlg.DisplayOptionsGroup.Text = LanguageInterface.GetString("Device_DisplayOptions", LanguageText.textSource);
                m_configDlg.PercentBestGroup.Text = LanguageInterface.GetString("PercentBest", LanguageText.textSource);
                m_configDlg.BestBlowSelection.Text = LanguageInterface.GetString("Device_BestBlowSelection", LanguageText.textSource);
                m_configDlg.WarningLevelsGroup.Text = LanguageInterface.GetString("Device_WarningLevel", LanguageText.textSource);
                m_configDlg.yellow.Text = LanguageInterface.GetString("Device_YellowLevel", LanguageText.textSource);
                m_configDlg.red.Text = LanguageInterface.GetString("Device_RedLevel", LanguageText.textSource);
                m_configDlg.Cancel.Text = LanguageInterface.GetString("Cancel", LanguageText.textSource);
                }
            // The non-short-circuit | evaluates every check, but the outcome is the same: any one
            // null or empty field throws.
            if (String.IsNullOrEmpty(m_patient.ID) | String.IsNullOrEmpty(m_patient.Age) |
                String.IsNullOrEmpty(m_patient.Height) | String.IsNullOrEmpty(m_patient.Gender) |
                String.IsNullOrEmpty(m_patient.Factor))
                {
                throw new ArgumentException(MissingDataException);
                }
            m_configDlg.IDText.Text = m_patient.ID;
            m_configDlg.AgeText.Text = m_patient.Age.ToString();
            m_configDlg.HeightText.Text = m_patient.Height.ToString();
            // Gender is compared case-insensitively with the localised word for male; any other
            // value is shown as female.
            if (m_patient.Gender.ToString().Equals(LanguageInterface.GetString("Male", LanguageText.textSource), StringComparison.InvariantCultureIgnoreCase))
                {
                m_configDlg.SexText.Text = LanguageInterface.GetString("Male", LanguageText.textSource);
                }
            else
                {
                m_configDlg.SexText.Text = LanguageInterface.GetString("Female", LanguageText.textSource);
                }
            m_configDlg.EthnicText.Text = m_patient.Factor.ToString();

            // By default set the values as predicted
            if (m_configDlg.predictedValues.Checked)
                {
                AddPredictedValues();
                }
            else if (m_configDlg.bestPersonalValues.Checked)
                {
                AddBestPersonalValues();
                }

            // Set the best value to FEV1 if its not already set
            if (String.IsNullOrEmpty(m_reader.BestCriteria))
                {
                m_configDlg.fev1.Checked = true;
                return;
                }

            // Every control in BestBlowSelection must be a RadioButton, since foreach casts each
            // one. Matching is by control name and is case-sensitive: "fev1 + fvc" selects
            // FEV1_FVC, "individual best" selects fev1, and any other value needs a button named
            // exactly like it. If nothing matches, the dialog's default selection stands.
            foreach (RadioButton rd in m_configDlg.BestBlowSelection.Controls)
                {
                if (m_reader.BestCriteria.Equals("fev1 + fvc") && rd.Name.Equals(TAG_FEV1_AND_FVC))
                    {
                    rd.Checked = true;
                    break;
                    }
                else if (rd.Name.Equals(m_reader.BestCriteria))
                    {
                    rd.Checked = true;
                    break;
                    }
                else if (rd.Name.Equals("fev1") && m_reader.BestCriteria.Equals("individual best"))
                    {
                    rd.Checked = true;
                    break;
                    }
                }
            }

        /// <summary>
        /// Stores the level texts and the display and best-value check boxes under one
        /// HKEY_CURRENT_USER key, which Registry.SetValue creates if it is absent. The booleans are
        /// passed as objects, which SetValue stores as the strings "True" or "False".
        /// </summary>
        public void SetRegistryValues()
            {
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\FenvoRo\Device DLL", "yellowLevel", m_configDlg.yellowLevel.Text);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\FenvoRo\Device DLL", "redLevel", m_configDlg.redLevel.Text);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\FenvoRo\Device DLL", "DisplayFEV1", m_configDlg.FEV1Display.Checked);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\FenvoRo\Device DLL", "DisplayFVC", m_configDlg.FVCDisplay.Checked);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\FenvoRo\Device DLL", "DisplayPEF", m_configDlg.PEFDisplay.Checked);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\FenvoRo\Device DLL", "DisplayFER", m_configDlg.FERDisplay.Checked);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\FenvoRo\Device DLL", "BestFEV1", m_configDlg.FEV1p.Checked);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\FenvoRo\Device DLL", "BestFVC", m_configDlg.FVCp.Checked);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\FenvoRo\Device DLL", "BestPEF", m_configDlg.PEFp.Checked);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\FenvoRo\Device DLL", "BestFER", m_configDlg.FERp.Checked);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\FenvoRo\Device DLL", "UseBestPersonal", m_configDlg.bestPersonalValues.Checked);
            }

        /// <summary>
        /// Copies the ID, best-blow choice and display check boxes into m_configParams for the
        /// DL_PATIENT stage. The display byte packs the best-value boxes FER, PEF, FVC and FEV1
        /// into bits 7 to 4, and the display boxes in the same order into bits 3 to 0. For example,
        /// FEV1 and FVC displayed with FEV1 best gives 0x13.
        /// </summary>
        public void SetConfigParameters()
            {
            int i = 0;
            m_configParams.m_id = m_configDlg.IDText.Text;

            // i ends as the position of the first checked button in the Controls collection, or
            // the button count when none is checked. The mapping below depends on that collection
            // order, not on the button names that SetDialogText matches.
            foreach (RadioButton rd in m_configDlg.BestBlowSelection.Controls)
                {
                if (rd.Checked)
                    break;
                i++;
                }
            // Position maps to a unit code: 0 gives 4, 1 gives 2, 2 gives 1, and 3 or any higher
            // position gives 3.
            switch (i)
                {
                case 0: /* FEV1 and FVC are summed */
                    m_configParams.m_bestCriteria = 4;
                    break;

                case 1:  /*Individual FEV1 */
                    m_configParams.m_bestCriteria = 2;
                    break;

                case 2: /* Individual FVC */
                    m_configParams.m_bestCriteria = 1;
                    break;

                case 3: /* Individual Best */
                    m_configParams.m_bestCriteria = 3;
                    break;

                default: /* Individual Best */
                    m_configParams.m_bestCriteria = 3;
                    break;
                }

            // Assigning bits to display the parameters
            
            m_configParams.m_dispParam = (byte)((m_configDlg.FERp.Checked ? 1 << 7 : 0) |
                (m_configDlg.PEFp.Checked ? 1 << 6 : 0) |
                (m_configDlg.FVCp.Checked ? 1 << 5 : 0) |
                (m_configDlg.FEV1p.Checked ? 1 << 4 : 0) |
                (m_configDlg.FERDisplay.Checked ? 1 << 3 : 0) |
                (m_configDlg.PEFDisplay.Checked ? 1 << 2 : 0) |
                (m_configDlg.FVCDisplay.Checked ? 1 << 1 : 0) |
                (m_configDlg.FEV1Display.Checked ? 1 : 0)
                );
            }

        /// <summary>
        /// Queues UnitLevel items in send order: FEV1 as level 20, FVC as 21, PEF as 22, FER as 23,
        /// then the yellow value as levels 12 to 15 and the red value as 16 to 19. It only appends,
        /// so anything queued earlier and not yet sent stays ahead of these.
        /// </summary>
        public void SetWarningLevels()
            {
            try
                {
                // A box that reads zero is skipped, and so is one that fails to parse, since the
                // FormatException is caught and ignored. "3.25" is scaled by 100 to 325; the cast
                // to ushort drops any remaining fraction.
                if (Double.Parse(m_configDlg.FEV1Text.Text, System.Globalization.NumberFormatInfo.InvariantInfo) != 0)
                    {
                    UnitLevel lvl = new UnitLevel((ushort)20, (ushort)(Double.Parse(m_configDlg.FEV1Text.Text,
                        System.Globalization.NumberFormatInfo.InvariantInfo) * 100));
                    m_warningsList.Add(lvl.Clone());
                    }
                }
            catch (FormatException)
                {
                }
            
            try{
                if (Double.Parse(m_configDlg.FVCText.Text, System.Globalization.NumberFormatInfo.InvariantInfo) != 0)
                    {
                    UnitLevel lvl = new UnitLevel((ushort)21, (ushort)(Double.Parse(m_configDlg.FVCText.Text,
                        System.Globalization.NumberFormatInfo.InvariantInfo) * 100));
                    m_warningsList.Add(lvl.Clone());
                    }
                }
            catch (FormatException)
                {
                }

            try{
                if (Double.Parse(m_configDlg.PEFText.Text, System.Globalization.NumberFormatInfo.InvariantInfo) != 0)
                    {
                    double pefVal = Double.Parse(m_configDlg.PEFText.Text, System.Globalization.NumberFormatInfo.InvariantInfo);
                    // Values above 25 are taken as per minute and divided by 60 before scaling, so
                    // "450" becomes 7.5 and then 750, while "7.5" goes straight to 750. This
                    // undoes the multiplication by 60 that the target-filling methods apply to
                    // l/min values.
                    if (pefVal > 25)
                        pefVal = pefVal / 60;
                    UnitLevel lvl = new UnitLevel((ushort)22, (ushort)(pefVal * 100));
                    m_warningsList.Add(lvl.Clone());
                    }
                }
            catch (FormatException)
                {
                }

            try
                {
                if (Double.Parse(m_configDlg.FERText.Text, System.Globalization.NumberFormatInfo.InvariantInfo) != 0)
                    {
                    // FER is sent as entered, without the factor of 100: "75" becomes 75.
                    UnitLevel lvl = new UnitLevel((ushort)23, (ushort)(Double.Parse(m_configDlg.FERText.Text,
                        System.Globalization.NumberFormatInfo.InvariantInfo)));
                    m_warningsList.Add(lvl.Clone());
                    }
                }
            catch (FormatException)
                {
                }

            // The yellow and red parses are not inside a try, so text that is not a whole number
            // from 0 to 65535 throws FormatException or OverflowException out of the method after
            // the earlier levels were queued.
            if (!String.IsNullOrEmpty(m_configDlg.yellowLevel.Text))
                {
                for (ushort i = 12; i < 16; i++)
                    {
                    UnitLevel lvl = new UnitLevel((ushort)i, ushort.Parse(m_configDlg.yellowLevel.Text, System.Globalization.NumberFormatInfo.InvariantInfo));
                    m_warningsList.Add(lvl.Clone());
                    }
                }
            if (!String.IsNullOrEmpty(m_configDlg.redLevel.Text))
                {
                for (ushort i = 16; i < 20; i++)
                    {
                    UnitLevel lvl = new UnitLevel((ushort)i, ushort.Parse(m_configDlg.redLevel.Text, System.Globalization.NumberFormatInfo.InvariantInfo));
                    m_warningsList.Add(lvl.Clone());
                    }
                }
            }

        /// <summary>
        /// Builds the patient details packet for HandleDLReset. Age, Height and Factor must parse
        /// as integers in invariant format, or the parse throws inside the comms event handler.
        /// </summary>
        private void FillPatientBuffer(byte[] buffer)
            {
            // Only bytes 0 to 12 and the ID from byte 16 are written here. Bytes 13 to 15 keep
            // whatever the buffer held before, which here is zero because the caller clears the
            // buffer first.
            buffer[0] = (byte)0;                       // Year of package
            buffer[1] = (byte)0;                       // Season of package
            buffer[2] = (byte)0;                       // Package Nr (MSB)
            buffer[3] = (byte)0;                       // Package Nr (LSB)
            buffer[4] = (byte)0;                       // National Identifier
            // Exact, case-sensitive match with "Female"; any other Gender value is sent as male.
            if (m_patient.Gender.Equals("Female"))      // Sex
                {
                buffer[5] = 70;                        // 70 = female
                }
            else
                {                                      // Male
                buffer[5] = 77;                        // 77 = male
                }
            buffer[6] = (byte)0;                       // Bag number
            // Only the first byte from BitConverter is copied, which on a little-endian host is
            // the low byte: age 45 gives 45, while a value of 300 would give 44.
            CommsUtilities.CopyArray(BitConverter.GetBytes(short.Parse(m_patient.Age, System.Globalization.NumberFormatInfo.InvariantInfo)), 0, buffer, 7, 1);    // Patient's Age
            CommsUtilities.CopyArray(BitConverter.GetBytes(short.Parse(m_patient.Height, System.Globalization.NumberFormatInfo.InvariantInfo)), 0, buffer, 8, 1);    // Patient's Height
            // Bit 7 is always set on top of the factor, so factor 3 is sent as 131 (0x83).
            CommsUtilities.CopyArray(BitConverter.GetBytes(ushort.Parse(m_patient.Factor, System.Globalization.NumberFormatInfo.InvariantInfo) | (ushort) (1<<7)), 0, buffer, 9, 1);    // Both sex and ethnicity
            buffer[10] = (byte)0;                                         // Junior id.
            buffer[11] = (byte)0;                                         // Junior id.
            buffer[12] = (byte)0;                                         // Predicted Fev1
            ASCIIEncoding asciiEncoding = new ASCIIEncoding();
            // The ID is ASCII-encoded from byte 16. The caller sends 37 bytes, so characters after
            // the 21st are written into the buffer but not transmitted, and non-ASCII characters
            // become '?'.
            asciiEncoding.GetBytes(m_patient.ID, 0, m_patient.ID.Length, buffer, 16);                                         // ID
            }

        public void StartDownload()
            {
            // The state is set before the port opens so that the reset's TX_DONE reaches
            // HandleDLReset. If the port fails to open, nothing is sent and an error is
            // reported.
            m_dl_state = MicroDL_State.DL_RESET;
            // The later stages send whatever m_configParams and m_warningsList hold at that
            // moment, so SetConfigParameters and SetWarningLevels must run before this for the
            // dialog's values to reach the unit.
            if (m_comms.OpenCommsPort(m_strPort, m_baud_rate))
                {
                if (!m_comms.SendPacket(null, 0, MMPacket.PacketType.PT_RESETUNIT, TIMER))
                    {
                    SendError();
                    }
                }
            else
                {
                SendError();
                }
            }

        /// <summary>
        /// Linear search by exact, case-sensitive Title, where the first match wins. When nothing
        /// matches, a new DeviceConfigData is returned rather than null, so callers read Value and
        /// PredVal without a null check.
        /// </summary>
        public DeviceConfigData GetIndice(String reqIndice)
            {
            DeviceConfigData indice = null;
            for (int k = 0; k < m_patient.m_deviceConfigData.Count; k++)
                {
                indice = (DeviceConfigData)m_patient.m_deviceConfigData[k];
                if (indice.Title.Equals(reqIndice))
                    {
                    return indice;
                    }
                }
            indice = new DeviceConfigData();
            return indice;
            }

        /// <summary>
        /// Fills the four target boxes from measured Values. An entry whose Value is not above zero
        /// shows "0", which SetWarningLevels then skips.
        /// </summary>
        private void AddBestPersonalValues()
            {
            int pefVal;
            DeviceConfigData indice = GetIndice(TAG_FEV1);
            if(indice.Value > 0)
                {
                m_configDlg.FEV1Text.Text = (indice.Value).ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
                }
            else
                {
                m_configDlg.FEV1Text.Text = "0";
                }

            indice = GetIndice(TAG_FVC);
            if(indice.Value > 0)
                {
                m_configDlg.FVCText.Text = (indice.Value).ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
                }
            else
                {
                m_configDlg.FVCText.Text = "0";
                }

            indice = GetIndice(TAG_PEF);
            if (indice.Value > 0)
                {
                pefVal = 0;
                // With unit "l/min" the stored value is multiplied by 60 and truncated to an int,
                // so 7.5 shows as 450; other units show the value as stored.
                if (indice.UnitSymbol.Equals("l/min"))
                    {
                    pefVal = (int)(indice.Value * 60);
                    m_configDlg.PEFText.Text = (pefVal).ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
                    }
                else
                    {
                    m_configDlg.PEFText.Text = (indice.Value).ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
                    }
                }
            else
                {
                m_configDlg.PEFText.Text = "0";
                }
            // The FER box is filled from the FEV1_FVC entry.
            indice = GetIndice(TAG_FEV1_AND_FVC);
            if (indice.Value > 0)
                {
                m_configDlg.FERText.Text = (indice.Value).ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
                }
            else
                {
                m_configDlg.FERText.Text = "0";
                }
            }

        /// <summary>
        /// Same layout as AddBestPersonalValues, but filled from PredVal.
        /// </summary>
        private void AddPredictedValues()
            {
            int pefVal;
            DeviceConfigData indice = GetIndice(TAG_FEV1);
            if(indice.PredVal > 0)
                {
                m_configDlg.FEV1Text.Text = (indice.PredVal).ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
                }
            else 
                {
                m_configDlg.FEV1Text.Text = "0";
                }
            indice = GetIndice(TAG_FVC);
            if(indice.PredVal > 0)
                {
                m_configDlg.FVCText.Text = (indice.PredVal).ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
                }
            else
                {
                m_configDlg.FVCText.Text = "0";
                }

            indice = GetIndice(TAG_PEF);
            if (indice.PredVal > 0)
                {
                pefVal = 0;
                // 7.51 becomes 450 (450.6 truncated), which SetWarningLevels later turns back into
                // 7.5 and sends as 750.
                if (indice.UnitSymbol.Equals("l/min"))
                    {
                    // The PredVal is in l/sec
                    pefVal = (int)(indice.PredVal * 60);
                    m_configDlg.PEFText.Text = (pefVal).ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
                    }
                else
                    {
                    m_configDlg.PEFText.Text = (indice.PredVal).ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
                    }
                }
            else
                {
                m_configDlg.PEFText.Text = "0";
                }
            indice = GetIndice(TAG_FEV1_AND_FVC);
            if (indice.PredVal > 0)
                {
                m_configDlg.FERText.Text = (indice.PredVal).ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
                }
            else
                {
                m_configDlg.FERText.Text = "0";
                }
            }

        /// <summary>
        /// Clicking either target radio button refills all four boxes, replacing anything typed
        /// into them.
        /// </summary>
        private void bestPersonalValues_Click(object sender, EventArgs e)
            {
            AddBestPersonalValues();
            }

        private void predictedValues_Click(object sender, EventArgs e)
            {
            AddPredictedValues();
            }

        /// <summary>
        /// Reverses in place and returns the same array. The callers pass arrays freshly returned
        /// by BitConverter.GetBytes, so nothing else sees the change.
        /// </summary>
        private byte[] ByteReverse(byte[] bArray)
            {
            Array.Reverse(bArray);
            return bArray;
            }
      }
}
