/*
 * Drives a SpiroPro spirometer over a serial link with event-driven state machines that upload
 * stored patients and measurements, stream live test data, read and set the unit's date and time,
 * and probe a port for the device. Each public entry point sets m_state and starts a transfer
 * through SpiroProPacket. Every TX or RX completion then returns through PacketEventHandlers,
 * whose handler for the current state issues the next packet and advances m_state. All states
 * share sp_pkt_buf for requests and replies, so a reply must be consumed before the buffer is
 * rewritten. FindDevice alone blocks, waiting on autoEvent for a background probe.
 */
namespace Device
{
	using System.Globalization;
	using System.Windows.Forms;
	using System.Diagnostics;
	using System.Threading;
	using System.Collections;
    using System.Text;
	using System;
	
	internal class SpiroPro : DeviceInterface
	{
		#region Parameters

        #region Constants	
	
		/// <summary>
		/// Size of sp_pkt_buf. The reply text checks, such as the search for "SpiroPro V", convert
		/// the whole buffer and not just the bytes of the last reply.
		/// </summary>
		private const int PKT_BUF_LEN = 10240;
		/// <summary>
		/// Wait limit handed to GetPacket in the upload, configuration and find-device states, and
		/// for the first packet after a live test ends.
		/// </summary>
		private const int UPLOAD_TIMER = 5000;
		/// <summary>
		/// Wait limit for every other live-mode receive; it is ten times UPLOAD_TIMER.
		/// </summary>
		private const int LIVE_TIMER = 50000;

		/// <summary>
		/// Labels passed to SetTestType only in SpLiveModeMeasurementReceived, where the client's
		/// test type from Live is compared with the test code the device sent.
		/// </summary>
		private const string FORCED_SPIROMETRY = "forced spirometry";
		private const string RELAXED_SPIROMETRY = "relaxed spirometry";
		private const string BASELINE = "baseline";

        #endregion

		#region Variables
		
		/// <summary>
		/// Current step of whichever operation is running. PacketEventHandlers routes each comms
		/// event by this value, so it must be set before starting the transfer whose completion it
		/// should handle.
		/// </summary>
		private SpiroPro_State m_state;
		/// <summary>
		/// Patients read so far in an upload. It is reset to zero when the patient count arrives
		/// and incremented as each patient record arrives, so FormatPatientNumber (count + 1)
		/// always asks for the next one.
		/// </summary>
		private int m_num_patient;
		/// <summary>
		/// Measurements read so far for the current patient; zeroed whenever a patient record
		/// arrives.
		/// </summary>
		private int m_num_measurements; 
		/// <summary>
		/// Patient total reported by the device; the upload ends when m_num_patient reaches it.
		/// </summary>
		private int m_req_num_patients;
		/// <summary>
		/// Measurement total taken from the current patient record.
		/// </summary>
		private int m_pat_measurements;
		/// <summary>
		/// Patient number taken from the current record. Measurement requests address the patient
		/// by this number, not by the upload index.
		/// </summary>
		private int m_pat_number;

		/// <summary>
		/// Shared by every state as both the outgoing payload and the reply buffer. Each Format
		/// method overwrites its leading bytes, and each reply overwrites them again.
		/// </summary>
		private byte[] sp_pkt_buf = new byte[PKT_BUF_LEN];

		/// <summary>
		/// Packet layer; its completion event is the only way control returns to this class after a
		/// transfer starts.
		/// </summary>
		private SpiroProPacket m_sp_comms = new SpiroProPacket();
		/// <summary>
		/// Holds the current patient and test data during upload and live mode, and builds the
		/// records raised through OnXmlDataEvent.
		/// </summary>
		private SpiroProFormatData	m_formatData = new SpiroProFormatData();		
		private SpiroProLiveData	m_liveData = new SpiroProLiveData();

		/// <summary>
		/// Test type the client passed to Live; compared with m_SpiroProTestRequested when a live
		/// result is stored.
		/// </summary>
		private int m_testType;
		/// <summary>
		/// First byte of the packet that starts each live test. A value of 11 negates volume in
		/// live samples, and together with m_testType it chooses the label set on the stored
		/// result.
		/// </summary>
		private int m_SpiroProTestRequested;

		/// <summary>
		/// Reused for every live sample; emptied at the start of each test and refilled field by
		/// field from m_liveData.
		/// </summary>
		private SPLivePoint m_current_point = new SPLivePoint();

		/// <summary>
		/// Set by UploadCancel from outside the state machine. The next upload RX_DONE consumes it
		/// by calling SendUploadCancel, which clears it.
		/// </summary>
		private bool m_isCancelled = false;
		/// <summary>
		/// Running time axis for live samples. It is summed from SPLivePoint.GetTime per sample and
		/// reset when the device acknowledges a new test.
		/// </summary>
		private float m_time;

		/// <summary>
		/// Parsed from the identification reply in GetSpiroProInfo, the only place it is assigned,
		/// and passed to PopulateMeasurement. Uploads and live tests therefore use the value from
		/// the last FindDevice, or 0 if none ran.
		/// </summary>
		private float m_firmwareVersion;  
		/// <summary>
		/// Result of the last FindDevice probe; written by the reader thread's handlers before
		/// autoEvent is set.
		/// </summary>
		private bool m_deviceConnected;

        // Temporary string and indexes for unique usages.
        private string m_tmpStr;
		private int m_tmpIndex;
		/// <summary>
		/// Receives the three-byte patient count from the reply before ConvertStringToInteger
		/// parses it.
		/// </summary>
		private char[] m_tmpBuf = new char[3];

		/// <summary>
		/// Device date and time as dotted strings. They first hold the values read from the unit,
		/// then the values chosen in the dialog, which SPSetDate and SPSetTime send.
		/// </summary>
		private string m_strDate;
		private string m_strTime;
		
        // Used to work out current connected device settings.
        private string m_port;
        private int m_baudrate;

        //Client Interface (FindDevice)
        private System.Threading.AutoResetEvent autoEvent = new AutoResetEvent(false);

		/// <summary>
		/// Static, so one form reference is shared by all SpiroPro instances; ShowLiveMessage
		/// replaces it each time live mode starts.
		/// </summary>
		static SpiroProLiveMsg m_live_msg;
        /// <summary>
        /// Owns the live message form. It is created in ShowLiveMessage, so ShowDoNotBreatheMsg and
        /// HideLiveMsgForm assume Live has already run.
        /// </summary>
        private MessageThread m_messageThread;
		
		/// <summary>
		/// Test data cloned from each measurement packet for the current patient or live session.
		/// It is cleared after the data is raised so the next patient starts empty.
		/// </summary>
		public System.Collections.ArrayList m_measureArray = new System.Collections.ArrayList();

		#endregion

        #endregion

		#region SpiroPro

		/// <summary>
		/// Subscribes once to the packet layer, so every transfer this instance starts completes
		/// through PacketEventHandlers.
		/// </summary>
		public SpiroPro()
		{
			// Assign Event Handlers.
			m_sp_comms.OnSPPacketEvent += new SpiroProPacket.SPPacketEventHandler(PacketEventHandlers);
		}

        #endregion

        #region Packet Event Handling 

        /// <summary>
        /// Packet event state logic
        ///
        /// Called from Packet Event Handler when a Rx or Tx has finished.
        /// Can be from initialisation, read data, disconnect states.
        /// </summary>
        public void PacketEventHandlers(Comms.CommsMessageType type)
		{
			// Each state maps to one handler. In SP_IDLE, and for any other value, events are
			// dropped; this is how SendError, SendTimeout and LiveCancel keep late events from
			// restarting a finished operation.
			switch ( m_state )
			{
                case SpiroPro.SpiroPro_State.SP_GET_UNIT_INFO:           //--- Upload States -----
					GetUnitInfoHandler(type);
					break;

				case SpiroPro.SpiroPro_State.SP_UPLOAD_PATS_AND_MEASUREMENTS:
					SpUploadPatsAndMeasurements(type);
					break;

				case SpiroPro.SpiroPro_State.SP_UPLOAD_PATIENTS:
					SpUploadPatients(type);
					break;
				
				case SpiroPro.SpiroPro_State.SP_UPLOAD_MEASUREMENTS:
					SpUploadMeasurements(type);
					break;

				case SpiroPro.SpiroPro_State.SP_END_UPLOAD_CONNECTION:
					EndUploadConnection(type);
					break;

				case SpiroPro.SpiroPro_State.SP_LM_REMOTE_READY:         //--- Live Mode States --
					SpLiveModeRemoteReady(type);
					break;

				case SpiroPro.SpiroPro_State.SP_LM_RECEIVE_PAT_DETAILS:
					SpLiveModeReceivePatient(type);
					break;

				case SpiroPro.SpiroPro_State.SP_LM_BEGIN_MEASURE:
					SpLiveModeReceive(type);
					break;

				case SpiroPro.SpiroPro_State.SP_LM_MEASUREMENT_MODE:
					SpLiveModeMeasurementMode(type);
					break;

				case SpiroPro.SpiroPro_State.SP_LM_MEASUREMENT_DATA:
					SpLiveModeMeasurementData(type);
					break;

				case SpiroPro.SpiroPro_State.SP_LM_LIVE_DATA_RECEIVED:
					SpLiveDataReceived(type);
					break;

				case SpiroPro.SpiroPro_State.SP_LM_MEASUREMENT_DATA_RECEIVED:
					SpLiveModeMeasurementReceived(type);
					break;

                case SpiroPro.SpiroPro_State.SP_DC_GET_UNIT_INFO:        //--- Device Config States --
                    SPGetUnitInfo(type);
					break;

				case SpiroPro.SpiroPro_State.SP_DC_GET_DATE:
					SPGetUnitDate(type);
					break;

				case SpiroPro.SpiroPro_State.SP_DC_GET_TIME:
					SPGetUnitTime(type);
					break;

				case SpiroPro.SpiroPro_State.SP_DC_SHOW_DIALOG:
					SPShowDialog(type);
					break;

				case SpiroPro.SpiroPro_State.SP_DC_SET_DATE:
					SPSetDate(type);
					break;

				case SpiroPro.SpiroPro_State.SP_DC_SET_TIME:
					SPSetTime(type);
					break;

				case SpiroPro.SpiroPro_State.SP_DC_END_CONNECTION:
					SPEndConnection(type);
					break;

                case SpiroPro.SpiroPro_State.SP_GET_INFO:                //--- Find Device States ----
					GetSpiroProInfo(type);
					break;

				case SpiroPro.SpiroPro_State.SP_END_CONNECTION:
					EndConnection(type);
					break;

				case SpiroPro.SpiroPro_State.SP_IDLE:
				default:
					break;
			}
		}

        #endregion

        #region Client Interface (DeviceInterface)

		public override ulong GetCapabilities() 
        { 
            return 30ul; 
        }

        /// <summary>
        /// A client wishes to upload.
        /// Do not use if a device is not available.
        /// 
        /// Set flags to Upload State logic, while we have control.
        /// Wait for the result in PacketEventHandlers() logic.
        /// </summary>
		public override void UploadAll(string port, int baud, int moduleNum)
		{
            try
            {
                // The handshake payload is one ENQ byte. The state is set before the connection
                // starts so the completion events it produces reach GetUnitInfoHandler.
                sp_pkt_buf[0] = ASCII.ENQ;
                m_state = SpiroPro.SpiroPro_State.SP_GET_UNIT_INFO;
                try
                {
                    // A false return or a rejected argument ends the upload with E_ERROR and a
                    // closed port. ArgumentNullException is caught first because it derives from
                    // ArgumentException.
                    if (!m_sp_comms.EstablishConnection(sp_pkt_buf, 1, port, baud))
                    {
					    SendError();
                        return;
                    }
                }
                catch ( ArgumentNullException )
                {
                    SendError();
                    return;
                }
                catch ( ArgumentException )
                {
                    SendError();
                    return;
                }
            }
            catch
            {
                // Any other exception is reported the same way.
                SendError();
            }
        }

        /// <summary>
        /// Packet Event Handling for SPIROPRO Upload.
        /// Uses separate upload routines depending on the action being performed.
        /// Although similar they have distinct states and formats.        
        /// </summary>
        private void GetUnitInfoHandler(Comms.CommsMessageType type)
		{
            String info;

            // Every upload handler follows the same pattern. TX_DONE starts the receive of the
            // reply, RX_DONE acts on it and sends the next request, timeouts and errors end the
            // operation, and aborts are ignored.
            switch ( type )
			{			 
				case Comms.CommsMessageType.COMMS_TX_DONE:
					m_sp_comms.GetPacket(sp_pkt_buf, UPLOAD_TIMER);
					break;

				case Comms.CommsMessageType.COMMS_RX_DONE:
                    info = CommsUtilities.ConvertToString(sp_pkt_buf, 0, sp_pkt_buf.Length);

                    if ( m_isCancelled == false)
					{						
                        // The reply must contain the "SpiroPro V" identification. Anything else
                        // raises E_ERROR and closes the port without sending a further request.
                        if (info.Contains("SpiroPro V"))
                        {
							m_state = SpiroPro.SpiroPro_State.SP_UPLOAD_PATS_AND_MEASUREMENTS;
							// Asks for the saved patient count with no payload bytes; the reply is
							// handled by SpUploadPatsAndMeasurements.
							if( m_sp_comms.SendPacket(sp_pkt_buf, 0, SpiroProPacket.CommandType.CT_GET_NO_SAVED_PAT_AND_MEASUREMENTS) != true )
							{
								SendError();
								return;
							}
						}
						else
						{
                            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_ERROR));
                            m_sp_comms.CloseCommsPort();
                        }
                    }
					else
					{
						// A cancel seen here still sends the end-connection command through
						// SendUploadCancel rather than only closing the port.
						SendUploadCancel();						
					}					
					break;
		
				case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					SendTimeout();
					break;

				case Comms.CommsMessageType.COMMS_TX_ERROR:
					SendError();
					break;
				
				case Comms.CommsMessageType.COMMS_TX_ABORT:
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					// Do nothing, no comms port is open.
					break;

				default :
					SendError();
					break;
			}
		}

		private void SpUploadPatsAndMeasurements (Comms.CommsMessageType type)
		{
			// RX_TIMEOUT is not listed in this handler, so it reaches default and is reported as
			// E_ERROR rather than E_TIMEOUT.
			switch ( type )
			{
                case Comms.CommsMessageType.COMMS_TX_DONE:
					m_sp_comms.GetPacket(sp_pkt_buf, UPLOAD_TIMER);
					break;

				case Comms.CommsMessageType.COMMS_RX_DONE:
                    // Reset so each new upload counts from the first patient.
                    m_num_patient = 0;

                    if (m_isCancelled == false)
					{
						// Extract the number of patients from the received buffer.
						Array.Copy(sp_pkt_buf, sp_pkt_buf.GetLowerBound(0), m_tmpBuf, m_tmpBuf.GetLowerBound(0), 3 );

						// The count arrives as three ASCII characters. For example, the bytes ' ',
						// '1', '2' give " 12", which Int32.Parse reads as 12 because leading white
						// space is allowed; non-digit characters make it throw.
						m_req_num_patients = ConvertStringToInteger();
						
						// Raised before any patient is requested, including when the count is
						// zero.
						OnPatientEvent(new NumPatEventArgs(m_req_num_patients ));

						// Carry on only if a patient to read
						if ( m_num_patient < m_req_num_patients )
						{
							// Writes the three-byte request "  1" for the first patient into
							// sp_pkt_buf; the reply to CT_READ_PAT_DATA arrives in
							// SpUploadPatients.
							FormatPatientNumber();
							m_state = SpiroPro.SpiroPro_State.SP_UPLOAD_PATIENTS;

							if ( m_sp_comms.SendPacket(sp_pkt_buf, 3, SpiroProPacket.CommandType.CT_READ_PAT_DATA) != true )
							{
								SendError();
								return;
							}							
						}
						else
						{
							OnMessageEvent (new MessageEventArgs(DeviceFactory.MessageType.E_UPLOADCOMPLETE));
							m_state = SpiroPro.SpiroPro_State.SP_END_UPLOAD_CONNECTION;
							if ( m_sp_comms.SendPacket(sp_pkt_buf, 0, SpiroProPacket.CommandType.CT_END_CONNECTION) != true )
							{
								SendError();
								return;
							}
						}
					}
					else
					{
						SendUploadCancel();
					}

					break;

				case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
					SendTimeout();
					break;

				case Comms.CommsMessageType.COMMS_TX_ERROR:
					SendError();
					break;
				
				case Comms.CommsMessageType.COMMS_TX_ABORT:
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					// Do nothing, no comms port is open.
					break;

				default :
					SendError();
					break;
			}
		}

		private void SpUploadPatients ( Comms.CommsMessageType type )
		{
			switch ( type )
			{
				case Comms.CommsMessageType.COMMS_TX_DONE:
					m_sp_comms.GetPacket(sp_pkt_buf, UPLOAD_TIMER);
					break;

				case Comms.CommsMessageType.COMMS_RX_DONE:
					// Incremented on arrival, so after the first record m_num_patient is 1 and
					// matches the number just requested.
					m_num_patient++;
					m_num_measurements = 0;

                    if (m_isCancelled == false)
					{
						// The record must be parsed and its counts read before FormatPatientNumber
						// or FormatMeasurementNumber overwrites sp_pkt_buf.
						m_formatData.PopulatePatient(sp_pkt_buf);

						// Both fields are parsed as invariant integers; a field that is not a
						// number throws out of the handler.
						m_pat_measurements = int.Parse(m_formatData.m_patient.NumMeasurement, CultureInfo.InvariantCulture.NumberFormat);
						m_pat_number = int.Parse(m_formatData.m_patient.Number, CultureInfo.InvariantCulture.NumberFormat);

						// A patient with measurements is not raised yet. SpUploadMeasurements
						// raises it after its last measurement, together with those measurements.
						if ( m_pat_measurements > 0 )
						{
							FormatMeasurementNumber();

							m_state = SpiroPro.SpiroPro_State.SP_UPLOAD_MEASUREMENTS;
							// Requests measurement 1 of this patient with a six-byte payload: the
							// patient number, then the measurement number.
							m_sp_comms.SendPacket(sp_pkt_buf, 6, SpiroProPacket.CommandType.CT_READ_MEASUREMENT_DATA);
						}
						else
						{
							// Worked case: with 2 patients, where patient 1 has no measurements,
							// patient 1 is raised here and "  2" is requested. If patient 2 also
							// has none, m_num_patient then equals 2 and the next branch raises it
							// and ends the connection.
							if ( m_num_patient < m_req_num_patients)
							{
								OnXmlDataEvent(new ExamDataEventArgs(m_formatData.AddToDatabase(false)));
								FormatPatientNumber();

								m_state = SpiroPro.SpiroPro_State.SP_UPLOAD_PATIENTS;
								m_num_measurements = 0;
									
								if (m_sp_comms.SendPacket(sp_pkt_buf, 3, SpiroProPacket.CommandType.CT_READ_PAT_DATA) != true)
								{
									SendError();
									return;
								}
							}
							else if ( m_num_patient == m_req_num_patients )
							{
								OnXmlDataEvent(new ExamDataEventArgs(m_formatData.AddToDatabase(false)));
								OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_UPLOADCOMPLETE));
								m_state = SpiroPro.SpiroPro_State.SP_END_UPLOAD_CONNECTION;
								m_sp_comms.SendPacket(sp_pkt_buf, 0, SpiroProPacket.CommandType.CT_END_CONNECTION);
							}
							else  // Patients alreay uploaded.
							{
								OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_UPLOADCOMPLETE));
								m_state = SpiroPro.SpiroPro_State.SP_END_UPLOAD_CONNECTION;
								m_sp_comms.SendPacket(sp_pkt_buf, 0, SpiroProPacket.CommandType.CT_END_CONNECTION);
							}
						}
					}
					else
					{
						SendUploadCancel();			
					}
					break;

				case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
					SendTimeout();
					break;

				case Comms.CommsMessageType.COMMS_TX_ERROR:
					SendError();
					break;
				
				case Comms.CommsMessageType.COMMS_TX_ABORT:
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					// Do nothing, no comms port is open.
					break;

				default :
					SendError();
					break;
			}		
		}

		private void SpUploadMeasurements( Comms.CommsMessageType type )
		{
			switch ( type )
			{
				case Comms.CommsMessageType.COMMS_TX_DONE:
					m_sp_comms.GetPacket(sp_pkt_buf, UPLOAD_TIMER);
					break;

				case Comms.CommsMessageType.COMMS_RX_DONE:
					// Counts the measurement that just arrived, so the next request number is
					// m_num_measurements + 1.
					m_num_measurements++;

                    if (m_isCancelled == false)
					{
						// Each measurement is parsed with the firmware version and a copy is
						// stored, because m_formatData is reused for the next packet.
						m_formatData.PopulateMeasurement(sp_pkt_buf, m_firmwareVersion);
						m_measureArray.Add(m_formatData.cloneTestData());

						// Worked case: for patient number 7 with 3 measurements, the handler asks
						// for "  7  2" after the first and "  7  3" after the second. After the
						// third the count reaches 3 and the patient is finished.
						if (m_num_measurements < m_pat_measurements )
						{
							// More measurements to read.
							FormatMeasurementNumber();
							if ( m_sp_comms.SendPacket(sp_pkt_buf, 6, SpiroProPacket.CommandType.CT_READ_MEASUREMENT_DATA)!= true )
							{
								SendError();
								return;
							}
						
						}
						else
						{
							if( m_num_patient < m_req_num_patients)
							{
								// Seperate measurements
								m_formatData.SeparateExams(m_measureArray);
								// The stored measurements are grouped into exams and raised with
								// the patient, then cleared so the next patient's measurements
								// start fresh.
								OnXmlDataEvent(new ExamDataEventArgs(m_formatData.AddToDatabase(false)));
								m_measureArray.Clear();

								// Get next Patient.
								if (m_num_patient < m_req_num_patients)
								{
									FormatPatientNumber();
									m_state = SpiroPro.SpiroPro_State.SP_UPLOAD_PATIENTS;

									m_num_measurements = 0;
									if ( m_sp_comms.SendPacket(sp_pkt_buf, 3, SpiroProPacket.CommandType.CT_READ_PAT_DATA)!= true )
									{
										SendError();
										return;
									}
								}
							}	
							else if ( m_num_patient == m_req_num_patients )
							{
								// Seperate measurements
								m_formatData.SeparateExams(m_measureArray);
								OnXmlDataEvent(new ExamDataEventArgs(m_formatData.AddToDatabase(false)));
                                OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_UPLOADCOMPLETE));
								m_measureArray.Clear();
								
								// No more patients to read
								m_state = SpiroPro.SpiroPro_State.SP_END_UPLOAD_CONNECTION;
								if ( m_sp_comms.SendPacket(sp_pkt_buf, 0, SpiroProPacket.CommandType.CT_END_CONNECTION)!= true )
								{
										SendError();
										return;
								}
							}
							else // All patients & measurements uploaded.
							{
                                OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_UPLOADCOMPLETE));
								m_state = SpiroPro.SpiroPro_State.SP_END_UPLOAD_CONNECTION;
								if ( m_sp_comms.SendPacket(sp_pkt_buf, 0, SpiroProPacket.CommandType.CT_END_CONNECTION)!= true )
								{
										SendError();
										return;
								}											
							}	
						}
					}
					else
					{
						SendUploadCancel();			
					}
					break;

				case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
					SendTimeout();
					break;

				case Comms.CommsMessageType.COMMS_TX_ERROR:
					SendError();
					break;
				
				case Comms.CommsMessageType.COMMS_TX_ABORT:
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					// Do nothing, no comms port is open.
					break;

				default :
					SendError();
					break;
			}
		}

        private void EndUploadConnection(Comms.CommsMessageType type)
		{
			switch (type )
			{
				// Waits for the device to answer the end-connection command, then closes the port.
				// Timeouts here are ignored, with no message and no state change.
				case Comms.CommsMessageType.COMMS_TX_DONE:
					m_sp_comms.GetPacket( sp_pkt_buf, UPLOAD_TIMER);
					break;

				case Comms.CommsMessageType.COMMS_RX_DONE:
					m_state = SpiroPro.SpiroPro_State.SP_IDLE;
					m_sp_comms.CloseCommsPort();
					break;

				case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					break;

				default :
					SendError();
					break;
			}
		}

        /// <summary>
        /// A client wishes to go to a live state.
        /// Do not use if a device is not available.
        /// 
        /// Set flags to Live State logic, while we have control.
        /// Wait for the result in PacketEventHandlers() logic.
        /// </summary>
        public override void Live(string port, int baud, int typeTest)
		{
            try
            {
                // Stored for SpLiveModeMeasurementReceived, which compares it with the device's
                // test code.
                m_testType = typeTest;
                try
                {
                    // Unlike the other entry points, live mode only opens the port and sends
                    // nothing; the first packet comes from the device.
                    if (!m_sp_comms.OpenCommsPort(port, baud))
                    {
					    SendError();
                        return;
                    }
                }
                catch ( ArgumentOutOfRangeException )
                {
                    SendError();
                    return;
                }

				// The form must exist before any live handler runs, because those handlers call
				// HideLiveMsgForm and ShowDoNotBreatheMsg on m_messageThread.
				ShowLiveMessage();

				// Set before GetPacket so the first reply reaches SpLiveModeRemoteReady.
				m_state = SpiroPro.SpiroPro_State.SP_LM_REMOTE_READY;
				m_sp_comms.GetPacket(sp_pkt_buf, LIVE_TIMER);
			}
			catch
			{
			    SendError();
			}
		}

		private void SpLiveModeRemoteReady( Comms.CommsMessageType type )
		{
			switch ( type )
			{
				case Comms.CommsMessageType.COMMS_RX_DONE:
					// Only a reply starting with ASCII.R moves on. Any other first byte is
					// ignored, and no new receive is started from here.
					if ( sp_pkt_buf[0] == ASCII.R )
					{
						m_state = SpiroPro.SpiroPro_State.SP_LM_RECEIVE_PAT_DETAILS;
						// SendLive is answered by a TX_DONE, which SpLiveModeReceivePatient
						// handles.
						m_sp_comms.SendLive(sp_pkt_buf);
					}
					break;

				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					// A timeout with ASCII.R already in the first buffer byte is treated like a
					// completed receive.
					if ( sp_pkt_buf[0] != ASCII.R )
					{
						HideLiveMsgForm();
						SendTimeout();
					}
					else
					{
						m_state = SpiroPro.SpiroPro_State.SP_LM_RECEIVE_PAT_DETAILS;
						m_sp_comms.SendLive(sp_pkt_buf);
					}
					break;

				case Comms.CommsMessageType.COMMS_TX_ERROR:
					HideLiveMsgForm();
					SendError();
					break;
				
				case Comms.CommsMessageType.COMMS_TX_ABORT:
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					// Do nothing, no comms port is open.
					break;

				default :
					HideLiveMsgForm();
					SendError();
					break;
			}
		}

		private void SpLiveModeReceivePatient( Comms.CommsMessageType type )
		{
			switch (type)
			{
				case Comms.CommsMessageType.COMMS_TX_DONE:
					m_state = SpiroPro.SpiroPro_State.SP_LM_BEGIN_MEASURE;
					m_sp_comms.GetPacket(sp_pkt_buf, LIVE_TIMER);
					break;

				case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
					HideLiveMsgForm();
					SendTimeout();
					break;

				case Comms.CommsMessageType.COMMS_TX_ERROR:
					HideLiveMsgForm();
					SendError();
					break;
				
				case Comms.CommsMessageType.COMMS_TX_ABORT:
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					// Do nothing, no comms port is open.
					break;

				default :
					HideLiveMsgForm();
					SendError();
					break;
			}
		}

		private void SpLiveModeReceive( Comms.CommsMessageType type )
		{
			switch ( type )
			{
				case Comms.CommsMessageType.COMMS_RX_DONE:
					// The packet's content is not inspected; its arrival alone moves live mode
					// into measurement mode.
					m_state = SpiroPro.SpiroPro_State.SP_LM_MEASUREMENT_MODE;
					m_sp_comms.GetPacket(sp_pkt_buf, LIVE_TIMER);					
					break;

				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					HideLiveMsgForm();
					SendTimeout();
					break;

				case Comms.CommsMessageType.COMMS_RX_ERROR:
					HideLiveMsgForm();
					SendError();
					break;
				
				case Comms.CommsMessageType.COMMS_TX_ABORT:
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					// Do nothing, no comms port is open.
					break;

				default :
					HideLiveMsgForm();
					SendError();
					break;
			}
		}

		private void SpLiveModeMeasurementMode( Comms.CommsMessageType type )
		{
			switch ( type )
			{
				case Comms.CommsMessageType.COMMS_RX_DONE:
					
					// In measurement mode the first byte decides. ACK starts a new test, 7 closes
					// the session, and any other value is ignored with no new receive.
					if ( sp_pkt_buf[0] == ASCII.ACK )
					{
						// Each test's time axis starts at zero.
						m_time = 0.0f;

						ShowDoNotBreatheMsg();
							
						m_state = SpiroPro.SpiroPro_State.SP_LM_MEASUREMENT_DATA;
						m_sp_comms.GetPacket(sp_pkt_buf, LIVE_TIMER);							
					}
					else if ( sp_pkt_buf[0] == 7 )
					{
						// Ends the live session: the collected results become an exam, raised with
						// AddToDatabase(true), then E_UPLOADCOMPLETE is sent and the port is
						// closed.
						m_formatData.AddExam();

						OnXmlDataEvent(new ExamDataEventArgs(m_formatData.AddToDatabase(true)));     
						m_measureArray.Clear();
						m_state = SpiroPro.SpiroPro_State.SP_IDLE;

						OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_UPLOADCOMPLETE));
						m_sp_comms.CloseCommsPort();

					}
					break;

				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					HideLiveMsgForm();
					SendTimeout();
					break;

				case Comms.CommsMessageType.COMMS_RX_ERROR:
					HideLiveMsgForm();
					SendError();
					break;
				
				case Comms.CommsMessageType.COMMS_TX_ABORT:
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					// Do nothing, no comms port is open.
					break;

				default :
					HideLiveMsgForm();
					SendError();
					break;
			}
		}

		private void SpLiveModeMeasurementData(Comms.CommsMessageType type)
		{
			switch(type)
			{
				case Comms.CommsMessageType.COMMS_RX_DONE:
					if( sp_pkt_buf[0] == 8 ||
						sp_pkt_buf[0] == 13 ) // Timeout or Reset error.
					{
						HideLiveMsgForm();
						SendError();
					}
					else
					{
                        m_current_point.Empty();

						// Kept for SpLiveDataReceived, which negates volume when the code is 11,
						// and for the label choice when the result is stored.
						m_SpiroProTestRequested = sp_pkt_buf[0];

						m_state = SpiroPro.SpiroPro_State.SP_LM_LIVE_DATA_RECEIVED;
						// Live samples are read as raw seven-byte blocks rather than framed
						// packets.
						m_sp_comms.ReceiveRaw(sp_pkt_buf, 7, LIVE_TIMER); 
					}
					break;

				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					HideLiveMsgForm();
					SendTimeout();
					break;

				case Comms.CommsMessageType.COMMS_RX_ERROR:
					HideLiveMsgForm();
					SendError();
					break;
				
				case Comms.CommsMessageType.COMMS_TX_ABORT:
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					// Do nothing, no comms port is open.
					break;

				default :
					SendError();
					break;
			}
		}

		private void SpLiveDataReceived(Comms.CommsMessageType type)
		{
			switch ( type )
			{
				case Comms.CommsMessageType.COMMS_RX_DONE:
					// The message form is hidden when live samples arrive; this call runs for
					// every sample, not only the first.
					HideLiveMsgForm();
					
					// Blocks that fail IsValid are dropped, and the next seven bytes are
					// requested.
					m_liveData.populateLive(sp_pkt_buf);

					if ( m_liveData.IsValid() )
					{
						if( m_liveData.EndMeasurement() )
						{
							m_state = SpiroPro.SpiroPro_State.SP_LM_MEASUREMENT_DATA_RECEIVED;
							// The end of a test switches from raw samples back to framed packets.
							// The result packets are handled by SpLiveModeMeasurementReceived.
							m_sp_comms.GetPacket(sp_pkt_buf, UPLOAD_TIMER); // CMD_END_LIVE -> REQ_NEW_TEST
							return;
						}
						else
						{
                            // Must be able to track sign of flow to decide where to add G, whether
                            // flow is positive or negative.
							short flow = m_liveData.GetFlow();
							// Split into a signed high byte and an unsigned low byte. For example,
							// flow -300 is 0xFED4, giving high -2 and low 212, and -2 × 256 + 212
							// = -300.
							sbyte flowHigh = (sbyte)((flow >> 8) & 0xff);
							byte flowLow = (byte)(flow & 0xff);

							m_current_point.FlowHigh = flowHigh;
							m_current_point.FlowLow = flowLow;

							//The 2 bytes of the volume are shifted to produce m_volumeHigh and m_volumeLow respectively
							short volume = m_liveData.GetVolume();


							//Device sends back volume as vertical rather than horizontal.
							//SpiroProLiveData converts it to a lower then upper byte.
							//SPLivePoint.GetVolume then swaps it around and uses the raw value.
							//We need therefore to invert it for blow volumes, because the test always
							//assumes positive Y values are blows.
							//We therefore check to see what we requested, snd have a user based Blow or Non-blow
							//volume.
							if ( 11 == m_SpiroProTestRequested )
							{
								//RELAXED_SPIROMETRY
								volume *= -1;
							}

							// Same split as for flow, applied after any sign change.
							sbyte volumeHigh = (sbyte)((volume >> 8) & 0xff);
							byte volumeLow = (byte)(volume & 0xff);

							m_current_point.VolHigh = volumeHigh;
							m_current_point.VolLow = volumeLow;

							// An aborted test ends live mode with E_ERROR before the sample is
							// charted.
							if (m_liveData.TestAborted())
							{
								SendError();
								return;
							}
							else
							{
								// Prepare for Data to be appended to live chart
								float vol = (float) Math.Round(m_current_point.GetVolume(), 2);
								float flo = (float) Math.Round(m_current_point.GetFlow(), 2);
								// Time accumulates across samples. Volume, flow and time are each
								// rounded to two decimals before the event.
								m_time += SPLivePoint.GetTime();

								// Add data to live chart
								OnLivePointEvent(new LiveDataEventArgs ( vol, flo, (float) Math.Round ( m_time,2 )));
							}
						}
					}

					// Wait for the next packet
					m_sp_comms.ReceiveRaw(sp_pkt_buf, 7, LIVE_TIMER);                     
					break;

				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					SendTimeout();
					break;

				case Comms.CommsMessageType.COMMS_RX_ERROR:
					SendError();
					break;
				
				case Comms.CommsMessageType.COMMS_TX_ABORT:
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					// Do nothing, no comms port is open.
					break;

				default :
					break;
			}
		}

		private void SpLiveModeMeasurementReceived(Comms.CommsMessageType type)
		{
			byte[] data;

			switch ( type )
			{
				case Comms.CommsMessageType.COMMS_RX_DONE:

					// Result packets are told apart by their first byte: 33 is parsed as a
					// measurement, 37 closes the set of results, and any other value is ignored.
					switch ( sp_pkt_buf[0] )
					{
						case 33:
							//Copy data for impairment - removing the SOH block 
							//so the m_readData has ASCII.CL first
							data = new byte[sp_pkt_buf.Length];
							
							// Asks CopyArray for Length - 1 bytes from index 1, dropping the first
							// byte. If it reports failure, PopulateMeasurement is skipped and the
							// data already in m_formatData is cloned unchanged.
							if ( CommsUtilities.CopyArray(sp_pkt_buf, 1, data, 0, sp_pkt_buf.GetUpperBound(0)) == true )
							{
								m_formatData.PopulateMeasurement(data, m_firmwareVersion);
							}			

							// When the client's test type is 3 and the device code is not 10, or
							// the type is 4 and the code is not 11, the result gets baseline plus
							// the matching spirometry label. Otherwise byte 25 decides whether it
							// is labelled baseline alone.
							if ( m_testType == 3 && m_SpiroProTestRequested != 10 )
							{
								m_formatData.SetTestType(BASELINE, FORCED_SPIROMETRY);
							}
							else if ( m_testType == 4 && m_SpiroProTestRequested != 11 )
							{
								m_formatData.SetTestType(BASELINE, RELAXED_SPIROMETRY);
							}
							else if ( sp_pkt_buf[25] != 0x38) //First No before OK
							{
								//Set to baseline if we just did one test
								m_formatData.SetTestType(BASELINE, null);
							}
							
							// Cloned so the next result packet does not change the stored copy.
							m_measureArray.Add(m_formatData.cloneTestData());
							break;

						case 37:
							m_state = SpiroPro.SpiroPro_State.SP_LM_MEASUREMENT_MODE;
							// The collected results become one live exam, and control returns to
							// measurement mode to wait for ACK or the closing byte.
							m_formatData.CreateLiveExam(m_measureArray);
							break;
					}

					// Wait for the next packet
					m_sp_comms.GetPacket(sp_pkt_buf, LIVE_TIMER);
					break;

				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					// A timeout does not end the session here. If the buffer still starts with 37,
					// the results are closed off as for a received 37; either way, waiting
					// resumes.
					if( sp_pkt_buf[0] == 37 )
					{
						m_state = SpiroPro.SpiroPro_State.SP_LM_MEASUREMENT_MODE;
						m_formatData.CreateLiveExam(m_measureArray);
					}

					// Wait for the next packet
					m_sp_comms.GetPacket(sp_pkt_buf, LIVE_TIMER);
					break;

				case Comms.CommsMessageType.COMMS_RX_ERROR:
					SendError();
					break;
				
				case Comms.CommsMessageType.COMMS_TX_ABORT:
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					// Do nothing, no comms port is open.
					break;

				default :
					break;
			}
		}

		private void ShowLiveMessage()
		{
			// A new form is created each time live mode starts; its Cancel button calls LiveCancel
			// through OnCancel.
			m_live_msg = new SpiroProLiveMsg();
            m_live_msg.OnCancel += new EventHandler(OnCancel);

			// If there is text source available then set the text.
			if (LanguageText.textSource != null)
			{
				m_live_msg.Text = LanguageInterface.GetString("Device_SPLiveMode", LanguageText.textSource);
				m_live_msg.CorrectTestModule.Text = LanguageInterface.GetString("Device_EnsureCorrectTest", LanguageText.textSource);
				m_live_msg.cancel.Text = LanguageInterface.GetString("Cancel", LanguageText.textSource);
			}
			
			// MessageThread shows and closes the form; ShowDoNotBreatheMsg and HideLiveMsgForm
			// both go through it.
			m_messageThread = new MessageThread(m_live_msg);
			m_messageThread.ShowForm();
		}

		private void ShowDoNotBreatheMsg()
		{
			m_messageThread.CreateSpiroProLiveLabel();
		}

		private void HideLiveMsgForm()
		{
			m_messageThread.CloseForm();
		}

		private void OnCancel(object sender, EventArgs e)
		{
			LiveCancel();
		}
       
        /// <summary>
        /// Stop Live mode.
        /// 
        /// Allow user back control of the system.
        /// </summary>
        public override void LiveCancel()
        {
			// The state becomes SP_IDLE before the port is closed, so PacketEventHandlers drops
			// any event raised as the transfer stops.
			OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_LIVECANCEL));
			m_state = SpiroPro.SpiroPro_State.SP_IDLE;
			m_sp_comms.ResetPacket();
			m_sp_comms.CloseCommsPort();
		}

        public override void UploadCancel()
        {
            // Only sets the flag. The upload stops at the next RX_DONE in an upload state, and the
            // flag stays set until one of those handlers consumes it.
            m_isCancelled = true;
        }

        /// <summary>
        /// A client wishes to update the SPIROPRO device settings
        /// Do not use if a device is not available.
        /// 
        /// Set flags to Device Config State logic, while we have control.
        /// Wait for the result in PacketEventHandlers() logic.
        /// </summary>
		public override void DeviceConfig(string port, int baud, string data)
		{
		    try
            {
			    
				// Kept for GetNewConnection, which reconnects after the settings dialog.
				m_port = port;
                m_baudrate = baud;

                sp_pkt_buf[0] = ASCII.ENQ;
			    // Same ENQ handshake as UploadAll, but routed to the configuration states.
			    m_state = SpiroPro.SpiroPro_State.SP_DC_GET_UNIT_INFO;

                try
                {
                    if (!m_sp_comms.EstablishConnection(sp_pkt_buf, 1, port, baud))
			        {
			            SendError();
                        return;
                    }
                }
                catch ( ArgumentNullException )
                {
                    SendError();
                    return;
                }
                catch ( ArgumentException )
                {
                    SendError();
                    return;
                }
			}
			catch
			{
			    SendError();
			}
        }

		private void SPGetUnitInfo( Comms.CommsMessageType type )
		{
			String info;

			switch ( type )
			{
				case Comms.CommsMessageType.COMMS_TX_DONE:
					m_sp_comms.GetPacket(sp_pkt_buf, UPLOAD_TIMER);
					break;

				case Comms.CommsMessageType.COMMS_RX_DONE:
					info = CommsUtilities.ConvertToString(sp_pkt_buf, 0, sp_pkt_buf.Length);

					// Same identification check as the upload path; on success the unit date is
					// read next.
					if ( info.Contains("SpiroPro V") )
					{
						m_state = SpiroPro.SpiroPro_State.SP_DC_GET_DATE;
						if ( m_sp_comms.SendPacket(sp_pkt_buf, 0, SpiroProPacket.CommandType.CT_GET_DATE) != true )
						{
							SendError();
							return;
						}
					}
					else
					{
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_ERROR));
                        m_sp_comms.CloseCommsPort();
                    }
					break;

				case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					SendTimeout();
					break;

				case Comms.CommsMessageType.COMMS_TX_ERROR:
					SendError();
					break;
				
				case Comms.CommsMessageType.COMMS_TX_ABORT:
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					// Do nothing, no comms port is open.
					break;

				default :
					SendError();
					break;
			}
		}

		private void SPGetUnitDate( Comms.CommsMessageType type )
		{
			switch ( type )
			{
				case Comms.CommsMessageType.COMMS_TX_DONE:
					m_sp_comms.GetPacket(sp_pkt_buf, UPLOAD_TIMER);
					break;

				case Comms.CommsMessageType.COMMS_RX_DONE:
					// The first ten bytes of the reply are kept as the unit date.
					m_strDate = CommsUtilities.ConvertToString(sp_pkt_buf, 0, 10);

					m_state = SpiroPro.SpiroPro_State.SP_DC_GET_TIME;

					if ( m_sp_comms.SendPacket(sp_pkt_buf, 0, SpiroProPacket.CommandType.CT_GET_TIME) != true )
					{
						SendError();
						return;
					}
					break;

				case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					SendTimeout();
					break;

				case Comms.CommsMessageType.COMMS_TX_ERROR:
					SendError();
					break;

				case Comms.CommsMessageType.COMMS_TX_ABORT:
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					// Do nothing, no comms port is open.
					break;

				default :
					SendError();
					break;
			}
		}

		private void SPGetUnitTime( Comms.CommsMessageType type )
		{
			switch ( type )
			{
				case Comms.CommsMessageType.COMMS_TX_DONE:
					m_sp_comms.GetPacket(sp_pkt_buf, UPLOAD_TIMER);
					break;

				case Comms.CommsMessageType.COMMS_RX_DONE:
					// Eight bytes of time are kept. Both strings then switch from dots to slash
					// and colon separators before being parsed for the dialog; for example,
					// 12.34.56 becomes 12:34:56.
					m_strTime = CommsUtilities.ConvertToString(sp_pkt_buf, 0, 8);

					m_strDate= m_strDate.Replace(".", "/");
					m_strTime = m_strTime.Replace(".", ":");

					// The connection is ended before the dialog opens; the acknowledgement arrives
					// in SPShowDialog.
					m_state = SpiroPro.SpiroPro_State.SP_DC_SHOW_DIALOG;

					if ( m_sp_comms.SendPacket(sp_pkt_buf, 0, SpiroProPacket.CommandType.CT_END_CONNECTION) != true )
					{
						SendError();
						return;
					}
					break;

				case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					SendTimeout();
					break;

				case Comms.CommsMessageType.COMMS_TX_ERROR:
					SendError();
					break;

				case Comms.CommsMessageType.COMMS_TX_ABORT:
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					// Do nothing, no comms port is open.
					break;

				default :
					SendError();
					break;
			}
		}

		private void SPShowDialog( Comms.CommsMessageType type )
		{
			switch ( type )
			{
				case Comms.CommsMessageType.COMMS_TX_DONE:
					m_sp_comms.GetPacket(sp_pkt_buf, UPLOAD_TIMER);
					break;

				case Comms.CommsMessageType.COMMS_RX_DONE:
					// Set before the modal dialog so the events of the reconnection started on OK
					// are routed to SPSetDate; Cancel resets it to SP_IDLE.
					m_state = SpiroPro.SpiroPro_State.SP_DC_SET_DATE;
					DateTimeConfigDlg dtDlg = new DateTimeConfigDlg();
			
					// If there is text source available then set the text.
					if (LanguageText.textSource != null)
					{
						dtDlg.Text = LanguageInterface.GetString("Device_SPConfiguration", LanguageText.textSource);
						dtDlg.DateTimePC.Text = LanguageInterface.GetString("Device_PCDateTime", LanguageText.textSource);
						dtDlg.DateTimeUnit.Text = LanguageInterface.GetString("Device_UnitDateTime", LanguageText.textSource);
						dtDlg.OK.Text = LanguageInterface.GetString("SetDateTime", LanguageText.textSource);
						dtDlg.cancel.Text = LanguageInterface.GetString("Cancel", LanguageText.textSource);
				
						// A set-button label longer than 15 characters gets a button 10 pixels
						// taller. Cancel is then sized to match, and both buttons move up 5
						// pixels.
						if (dtDlg.OK.Text.Length > 15)
						{
							dtDlg.OK.Size = new System.Drawing.Size(dtDlg.OK.Width, dtDlg.OK.Height + 10);
						}
						dtDlg.cancel.Size = new System.Drawing.Size(dtDlg.OK.Width, dtDlg.OK.Height);
						dtDlg.OK.Location = new System.Drawing.Point(dtDlg.OK.Left, dtDlg.OK.Top - 5);
						dtDlg.cancel.Location = new System.Drawing.Point(dtDlg.cancel.Left, dtDlg.cancel.Top - 5);
					}

				try
				{
					// A value that fails to parse throws. The catch then leaves that picker, and
					// the time picker if the date failed, at its existing value.
					dtDlg.datePicker.Value = CommsUtilities.ParseDateTime(m_strDate);
					dtDlg.timePicker.Value = CommsUtilities.ParseDateTime(m_strDate + " " + m_strTime);
				}
				catch
				{
					//exceptions cause the dialog not to show.
				}
				// The PC clock is shown beside the unit values for comparison.
				dtDlg.PCDateTime.Text = DateTime.Now.ToString(CultureInfo.InvariantCulture);


					// ShowDialog blocks this event handler until the user closes the dialog.
					dtDlg.ShowDialog();
					if ( dtDlg.DialogResult == DialogResult.OK )
					{						
						// assign setting to value obtained from the dialog.
						m_strDate = dtDlg.datePicker.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
						m_strTime = dtDlg.timePicker.Value.ToString("HH.mm.ss", CultureInfo.InvariantCulture);

						// The port is closed once the current values have been read. A new
						// handshake is needed before the date can be set. Its TX_DONE/RX_DONE
						// events arrive in SP_DC_SET_DATE, which sends the values above.
						GetNewConnection();
				    }
					else if ( dtDlg.DialogResult == DialogResult.Cancel )
					{
						m_state = SpiroPro.SpiroPro_State.SP_IDLE;
						m_sp_comms.CloseCommsPort();
						return; // exit to abandon operation
					}
					break;

				case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					SendTimeout();
					break;

				case Comms.CommsMessageType.COMMS_TX_ERROR:
					SendError();
					break;

				case Comms.CommsMessageType.COMMS_TX_ABORT:
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					// Do nothing, no comms port is open.
					break;

				default :
					SendError();
					break;
			}
		}

		private void SPSetDate( Comms.CommsMessageType type )
		{
			byte[] tmpBuf;

			switch ( type )
			{
				case Comms.CommsMessageType.COMMS_TX_DONE:
					m_sp_comms.GetPacket(sp_pkt_buf, UPLOAD_TIMER);
					break;

				case Comms.CommsMessageType.COMMS_RX_DONE:
					tmpBuf = new byte[12];

					// Convert string to buffer
					tmpBuf = CommsUtilities.StrToByteArray(m_strDate);

					m_state = SpiroPro.SpiroPro_State.SP_DC_SET_TIME;

					if ( m_sp_comms.SendPacket(tmpBuf, tmpBuf.Length, SpiroProPacket.CommandType.CT_SETTING_DATE) != true )
					{
						SendError();
						return;
					}
					break;

				case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					SendTimeout();
					break;

				case Comms.CommsMessageType.COMMS_TX_ERROR:
					SendError();
					break;

				case Comms.CommsMessageType.COMMS_TX_ABORT:
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					// Do nothing, no comms port is open.
					break;

				default :
					SendError();
					break;
			}
		}
			
		private void SPSetTime( Comms.CommsMessageType type )
		{
			byte[] tmpBuf;

			switch ( type )
			{
				case Comms.CommsMessageType.COMMS_TX_DONE:
					m_sp_comms.GetPacket(sp_pkt_buf, UPLOAD_TIMER);
					break;

				case Comms.CommsMessageType.COMMS_RX_DONE:
					tmpBuf = new byte[10];

					// Convert string to buffer
					tmpBuf = CommsUtilities.StrToByteArray(m_strTime);

					m_state = SpiroPro.SpiroPro_State.SP_DC_END_CONNECTION;

					if ( m_sp_comms.SendPacket(tmpBuf, tmpBuf.Length, SpiroProPacket.CommandType.CT_SETTING_TIME) != true )
					{
						SendError();
						return;
					}
					break;

				case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					SendTimeout();
					break;

				case Comms.CommsMessageType.COMMS_TX_ERROR:
					SendError();
					break;

				case Comms.CommsMessageType.COMMS_TX_ABORT:
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					// Do nothing, no comms port is open.
					break;

				default :
					SendError();
					break;
			}			
		}

		private void SPEndConnection( Comms.CommsMessageType type )
		{
			switch ( type )
			{
				case Comms.CommsMessageType.COMMS_TX_DONE:
					m_sp_comms.GetPacket(sp_pkt_buf, UPLOAD_TIMER);
					break;

				case Comms.CommsMessageType.COMMS_RX_DONE:
					// Reuses the upload's end state, so EndUploadConnection handles the device's
					// reply and closes the port.
					m_state = SpiroPro.SpiroPro_State.SP_END_UPLOAD_CONNECTION;
                    if ( m_sp_comms.SendPacket(sp_pkt_buf, 0, SpiroProPacket.CommandType.CT_END_CONNECTION) != true )
					{
						SendError();
						return;
					}
					break;

				case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					SendTimeout();
					break;

				case Comms.CommsMessageType.COMMS_TX_ERROR:
					SendError();
					break;
				
				case Comms.CommsMessageType.COMMS_TX_ABORT:
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					// Do nothing, no comms port is open.
					break;

				default :
					SendError();
					break;
			}
		}

        /// <summary>
        /// A client wishes to find a device.
        /// 
        /// A wrapper has been built to enforce a line setting logic.
        /// All comms are Async, and we must wait before letting client know sucess or fail.
        /// Execution continues in the ReaderThread and ends on autoEvent.WaitOne.
        /// m_deviceConnected is updated with the result before resuming execution.
        /// </summary>
        public override bool FindDevice(string port, int baud)
		{
            // Do not use USB.
            if(port.Equals("USB"))
            {
                return false;
            }

			// Stored in fields because IsConnected runs on another thread and reads them there.
			m_port = port;
            m_baudrate = baud;

            // Use the Thread class to create an instance of this type,  
            // and you also specify that the IsConnected() method runs   
            // when the thread is started. 
            Thread readerThread = new Thread(new ThreadStart(IsConnected));

            readerThread.Name = "ReaderThread";
            // The reader thread takes the caller's UI culture, so any text produced on it uses the
            // same language.
            readerThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            
            // Start the thread.
            readerThread.Start();

            // Wait till it has a result; paths that end the connection without a result leave
            // it unsignalled, so the wait is bounded.
            autoEvent.WaitOne(60000);

            // WaitOne returns after a signal or after 60000 ms. The answer is whatever
            // m_deviceConnected holds then, and only EndConnection's RX_DONE path sets it to true.
            if (m_deviceConnected == true)
            {
                return (true);
            }

            return (false);
        }

		private void IsConnected()
		{
	        try
            {
			    // Runs on the reader thread and only starts the probe. On success it returns
			    // without signalling; the result comes later from GetSpiroProInfo or
			    // EndConnection.
			    sp_pkt_buf[0] = ASCII.ENQ;
				m_state = SpiroPro.SpiroPro_State.SP_GET_INFO;

                try
                {
                    // A failed connection or a rejected argument releases FindDevice at once with
                    // no device found.
                    if (!m_sp_comms.EstablishConnection(sp_pkt_buf, 1, m_port, m_baudrate))
			        {
				        m_state = SpiroPro.SpiroPro_State.SP_IDLE;
                        m_sp_comms.CloseCommsPort();
				        m_deviceConnected = false;
                        autoEvent.Set();
			        }
			    }
                catch ( ArgumentNullException )
                {
                    SendError();
                    m_deviceConnected = false;
                    autoEvent.Set();
                    return;
                }
                catch ( ArgumentOutOfRangeException )
                {
                    SendError();
                    m_deviceConnected = false;
                    autoEvent.Set();
                    return;
                }
                catch ( ArgumentException )
                {
                    SendError();
                    m_deviceConnected = false;
                    autoEvent.Set();
                    return;
                }
             
			}
			catch
			{
				SendError();
				m_state = SpiroPro.SpiroPro_State.SP_IDLE;
				m_sp_comms.CloseCommsPort();
				m_deviceConnected = false;
                autoEvent.Set();
			}
		}

        /// <summary>
        /// Check to see if data contains SpiroPro V followed by the Firmware Version E.g V 1.01.7
        /// </summary>       
		private void GetSpiroProInfo(Comms.CommsMessageType type)
		{
             try
            {
			    switch ( type )
			    {
			        case Comms.CommsMessageType.COMMS_TX_DONE:
				        m_sp_comms.GetPacket(sp_pkt_buf, UPLOAD_TIMER);
				        break;

				    case Comms.CommsMessageType.COMMS_RX_DONE:
					    String info = CommsUtilities.ConvertToString(sp_pkt_buf, 0, sp_pkt_buf.Length);

					    if (info.Contains("SpiroPro V"))
					    {
                            // Worked case: for "SpiroPro V 1.01.7" followed at once by 'G', 'V' is
                            // at 9 and 'G' at 17, so the length is 8 and versionNum is " 1.01.7".
                            // If there is no 'G', the length is negative and Substring throws into
                            // the outer catch.
                            int versionNumLength = (info.IndexOf('G') - info.IndexOf('V'));
                            String versionNum = info.Substring(info.IndexOf('V') + 1, versionNumLength - 1);
					        try
                            {
                                //Grab three characters
							    m_firmwareVersion = float.Parse(versionNum.Substring(0, versionNum.IndexOf('.') + 3), CultureInfo.InvariantCulture.NumberFormat);
						    }
						    catch (System.FormatException)
                            { }

                            try
                            {
                                // Reports the text from 'V' up to 'G', "V 1.01.7" in the example
                                // above.
                                OnDeviceEvent(new DeviceEventArgs(DeviceDetails(info.Substring(info.IndexOf('V'), versionNumLength))));
                            }
                            catch (System.ArgumentOutOfRangeException)
                            {
                                OnDeviceEvent(new DeviceEventArgs(DeviceDetails(String.Empty))); 
                            }
						    
						    // The device counts as found only once it acknowledges the
						    // end-connection command in EndConnection. If this send fails,
						    // SendError runs and autoEvent is not set, so FindDevice waits out its
						    // limit.
						    m_state = SpiroPro.SpiroPro_State.SP_END_CONNECTION;
                            if (m_sp_comms.SendPacket(sp_pkt_buf, 0, SpiroProPacket.CommandType.CT_END_CONNECTION) != true)
						    {
                                SendError();
						    }
						    break;
					    }

					    // No identification text: FindDevice is released with no device found.
					    m_state = SpiroPro.SpiroPro_State.SP_IDLE;
                        m_sp_comms.CloseCommsPort();
				        m_deviceConnected = false;
                        autoEvent.Set();
                        break;

				    case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
				    case Comms.CommsMessageType.COMMS_TX_ERROR:
				    case Comms.CommsMessageType.COMMS_TX_ABORT:
				    case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
				    case Comms.CommsMessageType.COMMS_RX_ERROR:
				    case Comms.CommsMessageType.COMMS_RX_ABORT:
                        m_state = SpiroPro.SpiroPro_State.SP_IDLE;
				        m_sp_comms.CloseCommsPort();
				        m_deviceConnected = false;
                        autoEvent.Set();
			            break;

				    default:
					    // Other event types report an error without setting autoEvent.
					    SendError();
					    break;
                 }
            }
		    catch
			{
				// Any exception, including those from the Substring calls above, closes the port
				// and releases FindDevice with no device found.
				m_deviceConnected = false;
				m_state = SpiroPro.SpiroPro_State.SP_IDLE;
				m_sp_comms.CloseCommsPort();
				m_deviceConnected = false;
                autoEvent.Set();
			}
		}

        private void EndConnection(Comms.CommsMessageType type)
		{
			switch (type )
			{
				case Comms.CommsMessageType.COMMS_TX_DONE:
					m_sp_comms.GetPacket( sp_pkt_buf, UPLOAD_TIMER);
					break;

				case Comms.CommsMessageType.COMMS_RX_DONE:
					m_state = SpiroPro.SpiroPro_State.SP_IDLE;
					m_sp_comms.CloseCommsPort();

					// The only place a probe succeeds.
					m_deviceConnected = true;
					autoEvent.Set();
					break;

				// On a timeout the port is closed and a waiting FindDevice is released with no
				// device found.
				case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					m_sp_comms.CloseCommsPort();
					m_deviceConnected = false;
					autoEvent.Set();
					break;

				default :
					SendError();
					m_deviceConnected = false;
					autoEvent.Set();
					break;
			}
		}

		private static object[] DeviceDetails( string firmwareVersion )
		{
			// The firmware text is empty when it could not be cut from the reply.
			object[] deviceDetails = { DeviceFactory.EDeviceType.DT_SPIROPRO, "SpiroPro", firmwareVersion };
			return deviceDetails;
		}
		
		#endregion

       
        #region Private Methods

		#region Formatting

		private void FormatPatientNumber()
		{
            // Format the patient to 000 (+1 to make patient 0 - patient 1)
            m_tmpStr = (m_num_patient + 1).ToString("000", CultureInfo.InvariantCulture);
            m_tmpIndex = 0;

			foreach ( char b in m_tmpStr )
			{
				sp_pkt_buf[m_tmpIndex] = (byte)b;
				m_tmpIndex++;
			}

            // Leading zeros become spaces, but only from the left: 5 gives "  5", 13 gives " 13",
            // and 101 stays "101" because its first byte is not zero.
            if (sp_pkt_buf[0] == ASCII.ZERO)
			{
				sp_pkt_buf[0] = ASCII.SPACE;
					
				if ( sp_pkt_buf[1] == ASCII.ZERO )
				{
					sp_pkt_buf[1] = ASCII.SPACE;
				}
			}
		}

		private void FormatMeasurementNumber()
		{
            // Format the patient to 000
            m_tmpStr = m_pat_number.ToString("000", CultureInfo.InvariantCulture);
            m_tmpIndex = 0;

			foreach ( char b in m_tmpStr )
			{
				sp_pkt_buf[m_tmpIndex] = (byte)b;
				m_tmpIndex++;
			}
			
			// Format the measurement to 000 (+1 to make measurement 0 - measurement 1)
			m_tmpStr = (m_num_measurements + 1).ToString("000", CultureInfo.InvariantCulture);

			foreach ( char b in m_tmpStr )
			{
				sp_pkt_buf[m_tmpIndex] = (byte)b;
				m_tmpIndex++;
			}

            if (sp_pkt_buf[0] == ASCII.ZERO)
			{
                sp_pkt_buf[0] = ASCII.SPACE;
					
				if ( sp_pkt_buf[1] == ASCII.ZERO )
				{
                    sp_pkt_buf[1] = ASCII.SPACE;
				}
			}
			
			// The measurement half is padded the same way, checked from byte 3.
			if ( sp_pkt_buf[3] == ASCII.ZERO )
			{
                sp_pkt_buf[3] = ASCII.SPACE;
					
				if ( sp_pkt_buf[4] == ASCII.ZERO )
				{
                    sp_pkt_buf[4] = ASCII.SPACE;
				}	
			}

		}

		private int ConvertStringToInteger()
		{
			string Tmp = "";
			string Val = "";

			// Each character of m_tmpBuf becomes a one-character string inserted at position i,
			// which rebuilds the three characters in order before parsing.
			for ( int i = 0; i < m_tmpBuf.Length; i ++)
			{
				Tmp = Convert.ToString(m_tmpBuf[i], CultureInfo.InvariantCulture);
				Val = Val.Insert(i, Tmp);
			}

			return Int32.Parse(Val, CultureInfo.InvariantCulture.NumberFormat);
		}

		#endregion

		#region Helper Functions

		private void GetNewConnection()
		{
            // Repeats the ENQ handshake with the stored port and baud rate. It does not change
            // m_state, so the caller must already have set the state that should receive its
            // events.
            sp_pkt_buf[0] = ASCII.ENQ;

            try
            {
                if (!m_sp_comms.EstablishConnection(sp_pkt_buf, 1, m_port, m_baudrate))
                {
                    // Pop-up error.
                    SendError();
                    return;
                }
            }
            catch ( ArgumentNullException )
            {
                SendError();
                return;
            }
            catch ( ArgumentException )
            {
                SendError();
                return;
            }
		}
		
		private void SendError()
		{
			// SendError and SendTimeout both set SP_IDLE, so later events for the finished
			// operation are ignored.
			OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_ERROR));
			m_state = SpiroPro.SpiroPro_State.SP_IDLE;
			m_sp_comms.CloseCommsPort();
		}

		private void SendTimeout()
		{
			OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_TIMEOUT));
			m_state = SpiroPro.SpiroPro_State.SP_IDLE;
			m_sp_comms.CloseCommsPort();
		}

		private void SendUploadCancel()
		{
            // The flag is cleared first so the next upload is not cancelled. EndUploadConnection
            // then handles the end-connection reply and closes the port.
            m_isCancelled = false;
			OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_UPLOADCANCEL));
			m_state = SpiroPro.SpiroPro_State.SP_END_UPLOAD_CONNECTION;
			m_sp_comms.SendPacket(sp_pkt_buf, 0, SpiroProPacket.CommandType.CT_END_CONNECTION);
		}

        #endregion

        #endregion

        #region Private Enums

        /// <summary>
        /// SpiroPro Device States
        /// </summary>
        public enum SpiroPro_State
		{
			/// <summary>
			/// PacketEventHandlers drops every event in this state.
			/// </summary>
			SP_IDLE,
			
			//  Upload Process States
				SP_GET_UNIT_INFO,
				SP_UPLOAD_PATS_AND_MEASUREMENTS,
				SP_UPLOAD_PATIENTS,
				SP_UPLOAD_MEASUREMENTS,
			/// <summary>
			/// Also entered from SendUploadCancel and at the end of device configuration;
			/// EndUploadConnection handles its reply in every case.
			/// </summary>
			SP_END_UPLOAD_CONNECTION,
			
			//  Live Mode Process States
				SP_LM_REMOTE_READY,
				SP_LM_RECEIVE_PAT_DETAILS,
				SP_LM_BEGIN_MEASURE,
				SP_LM_MEASUREMENT_MODE,
				SP_LM_MEASUREMENT_DATA,
				SP_LM_LIVE_DATA_RECEIVED,
				SP_LM_MEASUREMENT_DATA_RECEIVED,

			//  Device Configuration Process States
                SP_DC_GET_UNIT_INFO,
				SP_DC_GET_DATE,
				SP_DC_GET_TIME,
				SP_DC_SHOW_DIALOG,
				SP_DC_SET_DATE,
				SP_DC_SET_TIME,
				SP_DC_END_CONNECTION,

			// Find Device
                SP_GET_INFO,

			/// <summary>
			/// Used only by the find-device probe; its handler, EndConnection, is what releases
			/// FindDevice with a result.
			/// </summary>
			SP_END_CONNECTION
		};

        #endregion
	}
}
