/*
 * Drives an ultrasonic spirometer over a serial link as a state machine. Live, Calibration and
 * FindDevice each set the state field and send a two-letter command through USSPacket, and every
 * packet event raised afterwards is routed by that state to one handler. A handler asks for the
 * reply once the send completes, reads the reply, then sets the next state and sends the next
 * command, or goes idle and closes the port. FindDevice runs an identification and setup chain on
 * a pool thread and blocks on an AutoResetEvent that the chain signals. Live and Calibration share
 * a zeroing chain that streams live volume frames until a timer flags the blow as ended, then
 * publishes the computed results.
 */
using System;
using System.Timers;
using System.Threading;


namespace Device
{
    /// <summary>
    /// Holds one conversation with the device at a time, because the state, the command text and
    /// the receive buffer are single fields shared by every step.
    /// </summary>
    internal class UltraSonicSensor : DeviceInterface
    {

        #region Class variables

        /// <summary>
        /// Shared receive buffer, refilled by each GetPacket or ReceiveRaw call; handlers read its
        /// first byte as the reply status or frame tag, so a reply is only valid until the next
        /// request.
        /// </summary>
        private byte[] pkt_buf = new byte[10240];

        /// <summary>
        /// str_buf keeps the command last sent; port and baudrate are stored by each entry point so
        /// later steps reuse the same link settings.
        /// </summary>
        private string str_buf = null,
                       port = "";
        private int baudrate = 0,
                    manoeuvreType;
        /// <summary>
        /// deviceConnected is the result FindDevice returns; calibrationCheck marks a calibration
        /// run so the shared handlers branch to the calibration path.
        /// </summary>
        private bool deviceConnected = false,
                     calibrationCheck = false;

        /// <summary>
        /// Each value except idle selects the handler that PacketEventHandlers calls; idle makes
        /// incoming events be ignored.
        /// </summary>
        public enum USS_State
        {
            USS_IDLE = 0,
            USS_ZERO_FLOW,
            USS_ADJUST_VOLTAGE,
            USS_ZERO_PRESSURE,
            USS_ZERO_VOLUME,
            USS_MEASUREMENT_MODE,
            USS_END_MEASUREMENT,
            USS_GET_INFO,
            USS_SET_AMBIENT_TEMP,
            USS_SET_RELATIVE_HUMIDITY,
            USS_SET_AMBIENT_PRESSURE,
            USS_SET_TRANSFER_TABLE
        };

        public const short TRIGGER_PULSES = 4;

        private const long TRIGGER_FLOW = 0x8000;
        private const long LB_DATAVALID = 0x1fffff;  // lowest 21 bits of 24-bit number

        /// <summary>
        /// Added to m_timeout_period in OnTimedEvent to form the tick count at which a blow is
        /// treated as ended.
        /// </summary>
        private const int ONE_SECOND20ms = 50;

        /// <summary>
        /// Reply waits passed to GetPacket: TIMER for the zeroing, measurement and temperature
        /// replies, SEARCH_TIMER for most replies in the search chain.
        /// </summary>
        private const short TIMER = 6000;
        private const short SEARCH_TIMER = 1000;

        /// <summary>
        /// Keeps the AutoResetEvent handed to IsConnected so later handlers in the search chain can
        /// signal the thread blocked in FindDevice.
        /// </summary>
        object stateInfo;

        /// <summary>
        /// Sent as the argument of the EI command: VOLUME_DATA_PKT starts the live frame stream,
        /// STOP_TRANSFER stops it.
        /// </summary>
        private const string VOLUME_DATA_PKT = "7";
        private const string STOP_TRANSFER = "0";

        /// <summary>
        /// Must be set before each send, because the completion events for that send are dispatched
        /// by this value.
        /// </summary>
        private USS_State state = USS_State.USS_IDLE;

        private AutoResetEvent autoEvent = new AutoResetEvent(false);

        private USSPacket uss_comms = new USSPacket();
        private USSFormatData formatData = new USSFormatData();

        private VolumeData volumeData = new VolumeData();
        private CalculateResults calculateResults = new CalculateResults();

        private PatientData patient = new PatientData();

        /// <summary>
        /// time grows by 0.002 for each live frame and is reset at the start of Live;
        /// previousVolume lets only changed volumes reach the GUI.
        /// </summary>
        private float time = 0;
        private float previousVolume = 0;

        /// <summary>
        /// These static fields are shared by every instance; EnableTimer sets m_timeout_period to
        /// 100, so the initial 300 only applies if the timer logic runs without it.
        /// </summary>
        public static uint m_timeout_period= 300;
        public static int blow_timeout = 0;
        private static System.Timers.Timer aTimer = new System.Timers.Timer(10);
        private static bool blow_ended = false;
        /// <summary>
        /// Starts true; cleared when a changed live volume is posted, and tested when the blow ends
        /// to tell a blow with data from one without.
        /// </summary>
        private bool m_live_timeout=true;
        #endregion 

        #region Class constructor

        /// <summary>
        /// Creates an instance of the UltraSonicSensor class and initialises the event handler
        /// </summary>
        public UltraSonicSensor()
        {
            // Every USSPacket completion, timeout or error arrives through this handler, which is
            // why each step is a state rather than a blocking call.
            uss_comms.USSPacketEvent += new EventHandler<CommsEventArgs>(PacketEventHandlers);
        }

        #endregion

        #region Event handler(s)

        /// <summary>
        /// Catches the events raised by the USSPacket class and targets the associated method
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="commsEventArgs">The event arguments raised</param>
        public void PacketEventHandlers(object sender, CommsEventArgs commsEventArgs)
        {
            // Only the message type is passed on; reply data is read from pkt_buf by the handler
            // itself.
            Comms.CommsMessageType commsMsg = commsEventArgs.CommsMsg;

            // The state set by the last send decides which step handles this event.
            switch (state)
            {
                case USS_State.USS_ZERO_FLOW:
                    ZeroFlow( commsMsg );
                    break;

                case USS_State.USS_ZERO_PRESSURE:
                    ZeroPressure( commsMsg );
                    break;

                case USS_State.USS_ZERO_VOLUME:
                    ZeroVolume( commsMsg );
                    break;

                case USS_State.USS_ADJUST_VOLTAGE:
                    AdjustVoltage( commsMsg );
                    break;

                case USS_State.USS_MEASUREMENT_MODE:
                    MeasurementMode( commsMsg );
                    break;

                case USS_State.USS_END_MEASUREMENT:
                    EndMeasurement( commsMsg );
                    break;

                case USS_State.USS_GET_INFO:
                    GetUSSInfo( commsMsg );
                    break;

                case USS_State.USS_SET_AMBIENT_TEMP:
                    AmbientTemperature( commsMsg );
                    break;

                case USS_State.USS_SET_RELATIVE_HUMIDITY:
                    RelativeHumidity( commsMsg );
                    break;

                case USS_State.USS_SET_AMBIENT_PRESSURE:
                    AmbientPressure( commsMsg );
                    break;

                case USS_State.USS_SET_TRANSFER_TABLE:
                    TransferTable( commsMsg );
                    break;

                case USS_State.USS_IDLE:
                default:
                    break;
            }
        }


        #endregion

        #region Public Methods

        /// <summary>
        /// This function returns the capabilities of this device (USS-300 Series)
        /// </summary>
        /// <returns>Returns the device capabilities</returns>
        public override ulong GetCapabilities()
        {
            // The returned value is the three listed flags combined: 0x80 | 0x10 | 0x08 = 0x98.
            return 0x0098;
            // 0x0080 Show Flow
            // 0x0010 Patient ID
            // 0x0008 Predicted Values
        }
        
        /// <summary>
        /// This function returns the concatenated device details ( Device name & firmware version )
        /// </summary>
        /// <param name="firmwareVersion">This is the version number of the firmware being updated</param>
        /// <returns>Returns an object containing the device type and the firmware version</returns>
        static private object[] DeviceDetails(string firmwareVersion)
        {
            // Packs device type, display name and firmware text in that order for DeviceEventArgs;
            // GetUSSInfo passes an empty version when it cannot cut one out.
            object[] deviceDetails = { DeviceFactory.EDeviceType.DT_ULTRA_SONIC_SENSOR, "Ultra Sonic Sensor", firmwareVersion };
            return deviceDetails;
        }

        /// <summary>
        /// This function starts a calibration 
        /// </summary>
        /// <param name="port">The port to be used for communication</param>
        /// <param name="baud">The baud rate to be used</param>
        public override void Calibration(string port, int baud, int manoeuvreType)
        {
            try
            {
                baudrate = baud;
                this.port = port;

                this.manoeuvreType = manoeuvreType;

                // Forces BlowType to 3 for calibration runs, where Live takes it from its typeTest
                // argument.
                calculateResults.BlowType = 3;
                // Set before the first send so AmbientTemperature skips the humidity chain and
                // EndMeasurement raises a calibration event instead of exam data.
                calibrationCheck = true;
                UInt16 temp = ( 37 );
                // Formats two fields separated by a space: 37 as four hex digits then 0, giving
                // "0025 0"; GetUSSInfo sends the same value with 1.
                String code = String.Format("{0} {1}", temp.ToString("X4"), 0);

                // After the ST reply, AmbientTemperature sends ZF, so calibration then follows the
                // same zeroing path as Live.
                state = USS_State.USS_SET_AMBIENT_TEMP;
                str_buf = "ST";
                uss_comms.SendPacket(str_buf, code, this.port, baudrate);
            }
            catch
            {
                SendError();
            }
        }

        /// <summary>
        /// This function starts a live test
        /// </summary>
        /// <param name="port">The port to be used for communication</param>
        /// <param name="baud">The baud rate to be used</param>
        public override void Live(string port, int baud, int typeTest)   
        {
            try
            {
                baudrate = baud;
                this.port = port;

                calculateResults.BlowType = typeTest;
                // Resets the formatter before zeroing so data from an earlier blow is not carried
                // into this one.
                formatData.InitialiseSpiro();

                time = 0;
                state = USS_State.USS_ZERO_FLOW;
                str_buf = "ZF";

                // A failed send raises no packet events, so the state is reset here and the error
                // is reported directly.
                if (!uss_comms.SendPacket(str_buf, null, this.port, baudrate))
                {
                    state = USS_State.USS_IDLE;

                    OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_ERROR));
                }
            }
            catch
            {
                SendError();
            }
        }

        /// <summary>
        /// This function will zero the flow sensor
        /// </summary>
        /// <param name="type">The data from the packet buffer</param>
        private void ZeroFlow(Comms.CommsMessageType type)
        {
            // Each handler follows the same pattern: TX_DONE requests the reply, RX_DONE acts on
            // pkt_buf, timeouts and errors end the run through End, and aborts are ignored.
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    uss_comms.GetPacket(pkt_buf, TIMER);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:
                    // Reply '0' moves on to zero volume; '1' or '2' sends SD to adjust the voltage
                    // and then retries zero flow; any other byte leaves the state unchanged, so
                    // nothing further is sent.
                    switch (pkt_buf[0])
                    {
                        case (byte)'0':
                            state = USS_State.USS_ZERO_VOLUME;
                            str_buf = "ZV";

                            uss_comms.SendPacket(str_buf, null, port, baudrate);
                            break;

                        case (byte)'1':
                        case (byte)'2':
                            state = USS_State.USS_ADJUST_VOLTAGE;
                            str_buf = "SD";

                            uss_comms.SendPacket(str_buf, null, port, baudrate);
                            break;

                        default:
                            break;
                    }
                    break;

                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    End(DeviceFactory.MessageType.E_TIMEOUT);
                    break;

                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    End(DeviceFactory.MessageType.E_ERROR);
                    break;

                case Comms.CommsMessageType.COMMS_TX_ABORT:
                default:
                    break;
            }
        }

        private void AdjustVoltage(Comms.CommsMessageType type)
        {
          switch (type)
          {
            case Comms.CommsMessageType.COMMS_TX_DONE:
              uss_comms.GetPacket(pkt_buf, TIMER);
              break;

            case Comms.CommsMessageType.COMMS_RX_DONE:
              // '0' returns to zero flow, so a run can alternate ZF and SD until zero flow answers
              // '0'; '1' or '2' ends the run with an error, and other bytes leave it waiting.
              switch (pkt_buf[0])
              {
                case (byte)'0':
                  state = USS_State.USS_ZERO_FLOW;
                  str_buf = "ZF";

                  uss_comms.SendPacket(str_buf, null, port, baudrate);
                  break;

                case (byte)'1':
                case (byte)'2':
                  End(DeviceFactory.MessageType.E_ERROR);
                  break;
              }
              break;

            case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
            case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
              End(DeviceFactory.MessageType.E_TIMEOUT);
              break;

            case Comms.CommsMessageType.COMMS_TX_ERROR:
            case Comms.CommsMessageType.COMMS_RX_ERROR:
              End(DeviceFactory.MessageType.E_ERROR);
              break;

            case Comms.CommsMessageType.COMMS_TX_ABORT:
            default:
              break;
          }
        }

        private void ZeroPressure(Comms.CommsMessageType type)
        {
          switch (type)
          {
            case Comms.CommsMessageType.COMMS_TX_DONE:
              uss_comms.GetPacket(pkt_buf, TIMER);
              break;

            case Comms.CommsMessageType.COMMS_RX_DONE:
              // Any reply moves on to zero flow; the reply content is not checked.
              state = USS_State.USS_ZERO_FLOW;
              str_buf = "ZF";

              uss_comms.SendPacket(str_buf, null, port, baudrate);
              break;

            case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
            case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
              End(DeviceFactory.MessageType.E_TIMEOUT);
              break;

            case Comms.CommsMessageType.COMMS_TX_ERROR:
            case Comms.CommsMessageType.COMMS_RX_ERROR:
              End(DeviceFactory.MessageType.E_ERROR);
              break;

            case Comms.CommsMessageType.COMMS_TX_ABORT:
            default:
              break;
          }
        }

        private void ZeroVolume(Comms.CommsMessageType type)
        {
          switch (type)
          {
            case Comms.CommsMessageType.COMMS_TX_DONE:
              uss_comms.GetPacket(pkt_buf, TIMER);
              break;

            case Comms.CommsMessageType.COMMS_RX_DONE:
              
              // The state changes before EI is sent so the stream frames that follow are handled
              // by MeasurementMode.
              state = USS_State.USS_MEASUREMENT_MODE;                        //  enter Measurement mode 
              // Tells listeners the test has begun, then resets the end-of-blow flag, tick count
              // and previous volume before the timer starts counting.
              OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_BEGINTEST));
              blow_ended = false;
              formatData.BlowTimeout = 0;
              previousVolume = 0;
              EnableTimer();
              
              str_buf = "EI";
              // EI with VOLUME_DATA_PKT starts the frame stream; its acknowledgment and every
              // later frame arrive as RX_DONE events in MeasurementMode.
              uss_comms.SendPacket(str_buf, VOLUME_DATA_PKT, port, baudrate);
              break;

            case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
            case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
              End(DeviceFactory.MessageType.E_TIMEOUT);
              break;

            case Comms.CommsMessageType.COMMS_TX_ERROR:
            case Comms.CommsMessageType.COMMS_RX_ERROR:
              End(DeviceFactory.MessageType.E_ERROR);
              break;

            case Comms.CommsMessageType.COMMS_TX_ABORT:
            default:
              break;
          }
        }

        private void MeasurementMode(Comms.CommsMessageType type)
        {
          int temp;
          float liveFlow, liveVolume;


          switch (type)
          {
            case Comms.CommsMessageType.COMMS_TX_DONE:
              uss_comms.GetPacket(pkt_buf, TIMER);
              break;

            case Comms.CommsMessageType.COMMS_RX_DONE:
              // The first byte is the frame tag; only frames tagged 'V' feed the live curve,
              // though every frame is parsed below.
              temp = pkt_buf[0];

              formatData.FlowStart = true;
              volumeData.PopulateLive(pkt_buf);

              // Frames are processed while the blow is running; once the timer has set blow_ended,
              // the next frame triggers the stop sequence instead.
              if (!blow_ended && temp == 'V') // 'V' is for Live Volume
              {
                    // Frames go to the formatter only after a changed volume has been posted; when
                    // GetUSSPack returns true the tick count restarts, which pushes back the end
                    // of the blow.
                    if (!m_live_timeout)
                        if (formatData.GetUSSPack(volumeData.GetFlow(), volumeData.GetVolume(),volumeData.GetTimeBaseCounter()))
                            formatData.BlowTimeout = 0;

                    // Flow and volume are negated before display.
                    liveFlow = -volumeData.CalculateFlow();
                    liveVolume = -volumeData.CalculateVolume();
                    time += 0.002f;		// It us the time not the frames
                    // Equal consecutive volumes are not posted, so a still reading produces no
                    // live points and does not clear m_live_timeout.
                    if (previousVolume != liveVolume)//Place Live data to GUI if different from previous
                    {
                        m_live_timeout = false;
                        OnLivePointEvent(new LiveDataEventArgs((float)liveVolume, (float)liveFlow, (float)Math.Round(time,2)));
                    }
                    previousVolume = liveVolume;
                    
              }
              else if(blow_ended)
              {
                  // If no changed volume was posted during the blow, the run ends as a timeout
                  // instead of computing results.
                  if (m_live_timeout)
                  {
                      End(DeviceFactory.MessageType.E_TIMEOUT);
                      return;
                  }
                  // Re-armed here so the next run again needs a changed volume before its frames
                  // are kept.
                  m_live_timeout = true;
                  // Stops the stream with EI STOP_TRANSFER; its reply is handled by
                  // EndMeasurement, and returning skips the request for another frame.
                  state = USS_State.USS_END_MEASUREMENT;
                  str_buf = "EI";
                  uss_comms.SendPacket(str_buf, STOP_TRANSFER, port, baudrate);
                  return;

              }
             
              // Requests the next stream frame into pkt_buf, which raises the next RX_DONE and
              // keeps this loop going until the blow ends or an error occurs.
              uss_comms.ReceiveRaw(pkt_buf, 10);
              break;

            case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
            case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
              End(DeviceFactory.MessageType.E_TIMEOUT);
              break;

            case Comms.CommsMessageType.COMMS_TX_ERROR:
            case Comms.CommsMessageType.COMMS_RX_ERROR:
              End(DeviceFactory.MessageType.E_ERROR);
              break;

            case Comms.CommsMessageType.COMMS_TX_ABORT:
            default:
              break;
          }
        }

        private void EndMeasurement(Comms.CommsMessageType type)
        {
          switch (type)
          {
            case Comms.CommsMessageType.COMMS_TX_DONE:
              // Waits a third of TIMER, 2000, for the reply to the stop command.
              uss_comms.GetPacket(pkt_buf, TIMER/3);
              break;

            case Comms.CommsMessageType.COMMS_RX_DONE:

                  // If results cannot be computed, no data or calibration event is raised, but the
                  // run still goes idle and closes the port.
                  if (calculateResults.CalculateAllResults(patient))
                  {
                      //if the spiromter is in callibration mode
                      if (calibrationCheck)
                      {
                          // Cleared before sending so the next run is handled as a normal test
                          // even if the calibration check fails.
                          calibrationCheck = false;
                          if (!formatData.SendCalibCheck(manoeuvreType, patient))
                          {
                              End(DeviceFactory.MessageType.E_ERROR);
                          }
                          else
                          {
                              OnCalibrationEvent(new CalibrationEventArgs(formatData.ExpVolume, formatData.InspVolume, formatData.MMEF));
                          }
                      }
                      else
                      {
                          // Publishes the exam, then clears patient and results so the next test
                          // starts empty.
                          OnXmlDataEvent(new ExamDataEventArgs(formatData.AddToDatabase(true, patient)));
                          patient.Clear();
                          calculateResults.ClearExam();
                          patient.EmptyPatient();
                      }
                  }
              state = USS_State.USS_IDLE;
              uss_comms.CloseCommsPort();
              break;

            case Comms.CommsMessageType.COMMS_TX_ERROR:
            case Comms.CommsMessageType.COMMS_RX_ERROR:
              End(DeviceFactory.MessageType.E_ERROR);
              break;

            case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
            case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
              End(DeviceFactory.MessageType.E_TIMEOUT);
              break;

            case Comms.CommsMessageType.COMMS_TX_ABORT:
            default:
              break;
          }
        }
      
    /// <summary>
    /// This method enables the timer
    /// </summary>
    private void EnableTimer()
    {
        // With a limit of 100 plus ONE_SECOND20ms (50), the blow ends on the 151st tick without a
        // restart; at 200 each that is 30200 after enabling, unless GetUSSPack resets the count.
        m_timeout_period = 100;      
        // Removing the handler before adding it keeps repeated runs from attaching it twice, which
        // would double the count per tick.
        aTimer.Elapsed -= OnTimedEvent;
        aTimer.Elapsed += OnTimedEvent;
        aTimer.Interval = 200;
        aTimer.Enabled = true;
    }

/// <summary>
/// This method is the Timer handler
/// </summary>
/// <param name="source">The object raising the event</param>
/// <param name="e">An ElapsedEventArgs that contains the event data</param>
private void OnTimedEvent(object source, ElapsedEventArgs e)
    {
        // System.Timers.Timer raises Elapsed on a pool thread, so this count and blow_ended are
        // also written outside the packet event path.
        formatData.BlowTimeout++;
        if (formatData.BlowTimeout > m_timeout_period + ONE_SECOND20ms)
        {
            // Only flags the end; MeasurementMode acts on it when the next frame arrives.
            blow_ended = true;
            aTimer.Enabled = false;
            aTimer.Close();
        }
        
    }

      private void End(DeviceFactory.MessageType message)
      {
        // Going idle first makes any event that still arrives from the closed exchange fall into
        // the ignored idle case.
        state = USS_State.USS_IDLE;
        OnMessageEvent(new MessageEventArgs(message));

        uss_comms.CloseCommsPort();
      }

    public override bool FindDevice(string port, int baud)
    {
      // Stored so IsConnected and the rest of the search chain use the same link settings.
      this.port = port; 
      baudrate = baud;

      // The search runs on a pool thread, with autoEvent passed as its state so any step of the
      // chain can release this wait.
      ThreadPool.QueueUserWorkItem(new WaitCallback(IsConnected), autoEvent);
      // Replies that end the search without a signal leave the wait to its bound.
      autoEvent.WaitOne(60000);
      // Read after the wait returns, so it holds whatever the chain set before signaling, or its
      // earlier value if the wait ran out.
      if (deviceConnected)
      {
          return true;
      }
        return false;
    }

    private void IsConnected(object stateInfo)
    {

        // Saved in a field because GetUSSInfo and the setup handlers that follow need this event
        // to signal completion.
        this.stateInfo = stateInfo;
      try
      {
          // ID asks the device to identify itself; its reply is handled by GetUSSInfo.
          str_buf = "ID";

          state = USS_State.USS_GET_INFO;

          // A failed send raises no events, so the waiter is released here with a negative result.
          if (!uss_comms.SendPacket(str_buf, null, this.port, baudrate))
          {
              state = USS_State.USS_IDLE;
              uss_comms.CloseCommsPort();
              deviceConnected = false;
              ((AutoResetEvent)(stateInfo)).Set();
          }

      }
      catch (ArgumentNullException)
      {
          SendError();
          deviceConnected = false;
          ((AutoResetEvent)(stateInfo)).Set();
          return;
      }
      catch (ArgumentOutOfRangeException)
      {
          SendError();
          deviceConnected = false;
          ((AutoResetEvent)(stateInfo)).Set();
          return;
      }
      catch (ArgumentException)
      {
          SendError();
          deviceConnected = false;
          ((AutoResetEvent)(stateInfo)).Set();
          return;
      }
      catch
      {
            SendError();
            state = USS_State.USS_IDLE;
            uss_comms.CloseCommsPort();
            deviceConnected = false;
            ((AutoResetEvent)(stateInfo)).Set();
            return;
      }
    }

    private void GetUSSInfo(Comms.CommsMessageType type)
        {
        int version_pos;

        UInt16 temp;
        String code;

        
        switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    uss_comms.GetPacket(pkt_buf, SEARCH_TIMER);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:
                    // The whole buffer is converted and trimmed before searching, so the reply
                    // text is found wherever it lies in pkt_buf.
                    String strPack = CommsUtilities.ConvertToString(pkt_buf, 0, pkt_buf.Length);

                    strPack = strPack.Trim();
                    // Only a reply containing "DS" counts as this device; any other reply falls
                    // through to the not-connected exit below.
                    if (strPack.Contains("DS"))
                    {
                        try
                        {
                            // The version is the text from the first 'V' up to the next space. If
                            // the reply were "DS V1.23 0", 'V' is at 3 and the space at 8, so five
                            // characters "V1.23" are taken.
                            version_pos = strPack.IndexOf(" ", strPack.IndexOf('V')) - strPack.IndexOf('V');

                            OnDeviceEvent(new DeviceEventArgs(DeviceDetails(strPack.Substring(strPack.IndexOf('V'), version_pos))));
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            OnDeviceEvent(new DeviceEventArgs(DeviceDetails(string.Empty)));
                        }

                        // Set before the trailing-digit check so that the setup chain started by
                        // "0" keeps a positive result unless one of its steps fails.
                        deviceConnected = true;

                        // The last character of the reply decides the next step: 1 to 9 end the
                        // search at once, 0 starts the setup chain ST, SH, SP, TT, and anything
                        // else is an error.
                        switch (strPack.Substring(strPack.Length - 1))
                        {
                            case "1":
                            case "2":
                            case "3":
                            case "4":
                            case "5":
                            case "6":
                            case "7":
                            case "8":
                            case "9":
                                state = USS_State.USS_IDLE;
                                uss_comms.CloseCommsPort();
                                ((AutoResetEvent)(stateInfo)).Set();
                                break;

                            case "0":
                                temp = 37;
                                // Formats as "0025 1"; calibration sends the same value with 0.
                                code = String.Format("{0} {1}", temp.ToString("X4"), 1);

                                state = USS_State.USS_SET_AMBIENT_TEMP;
                                str_buf = "ST";

                                uss_comms.SendPacket(str_buf, code, port, baudrate);
                                break;

                            default:
                                state = USS_State.USS_IDLE;
                                OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_ERROR));
                                uss_comms.CloseCommsPort();
                                deviceConnected = false;
                                ((AutoResetEvent)(stateInfo)).Set();
                                break;
                        }
                        break;
                    }

                    // Reached only when "DS" is missing, so the device is reported as not found.
                    deviceConnected = false;
                    state = USS_State.USS_IDLE;
                    uss_comms.CloseCommsPort();
                    ((AutoResetEvent)(stateInfo)).Set();
                    break;

                // Any failure during the search releases the waiter with a negative result.
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    state = USS_State.USS_IDLE;
                    uss_comms.CloseCommsPort();
                    deviceConnected = false;
                    ((AutoResetEvent)(stateInfo)).Set();
                    break;

                default:
                    SendError();
                    break;
            }
        }

        private void AmbientTemperature(Comms.CommsMessageType type)
        {
          float temperature;
          UInt16 temp;
          String code;

          switch (type)
          {
            case Comms.CommsMessageType.COMMS_TX_DONE:
              uss_comms.GetPacket(pkt_buf, TIMER);
              break;

            case Comms.CommsMessageType.COMMS_RX_DONE:
              // In a calibration run the ST reply leads straight to zero flow, skipping the
              // humidity, pressure and table steps used during the search.
              if (calibrationCheck)
              {
                  state = USS_State.USS_ZERO_FLOW;
                  str_buf = "ZF";

                  uss_comms.SendPacket(str_buf, null, port, baudrate);
                  break;
              }

              // Builds the SH argument: 100 plus 0.5 is 100.5, times 10 is 1005, cut to 1005 and
              // formatted as four hex digits, "03ED"; the 0.5 rounds to nearest before the cut.
              temperature = 100.0f;
              temperature += 0.5f;
              temperature *= 10.0f;
              temp = (UInt16)temperature;
              code = String.Format("{0}", temp.ToString("X4"));

              state = USS_State.USS_SET_RELATIVE_HUMIDITY;
              str_buf = "SH";

              uss_comms.SendPacket(str_buf, code, port, baudrate);
              break;

            case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
            case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
              End(DeviceFactory.MessageType.E_TIMEOUT);
              // Outside calibration this step belongs to the search, so the waiting FindDevice
              // thread must also be released with a negative result.
              if (!calibrationCheck)
              {
                  deviceConnected = false;
                  ((AutoResetEvent)(stateInfo)).Set();
              }
              break;

            case Comms.CommsMessageType.COMMS_TX_ERROR:
            case Comms.CommsMessageType.COMMS_RX_ERROR:
              End(DeviceFactory.MessageType.E_ERROR);
              if (!calibrationCheck)
              {
                  deviceConnected = false;
                  ((AutoResetEvent)(stateInfo)).Set();
              }
              break;

            case Comms.CommsMessageType.COMMS_TX_ABORT:
            default:
              break;
          }
        }

        private void RelativeHumidity(Comms.CommsMessageType type)
        {
          UInt16 temp;
          String code;

          switch (type)
          {
              case Comms.CommsMessageType.COMMS_TX_DONE:
                  uss_comms.GetPacket(pkt_buf, SEARCH_TIMER);
                  break;

              case Comms.CommsMessageType.COMMS_RX_DONE:
                  // 9600 is formatted as four hex digits, "2580", for the SP step that follows.
                  temp = 96 * 100;		// this is a percentage
                  code = String.Format("{0}", temp.ToString("X4"));

                  state = USS_State.USS_SET_AMBIENT_PRESSURE;
                  str_buf = "SP";

                  uss_comms.SendPacket(str_buf, code, port, baudrate);
                  break;

              case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
              case Comms.CommsMessageType.COMMS_TX_ERROR:
              case Comms.CommsMessageType.COMMS_TX_ABORT:
              case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
              case Comms.CommsMessageType.COMMS_RX_ERROR:
              case Comms.CommsMessageType.COMMS_RX_ABORT:
                  // These setup steps run only within the search, so each failure also releases
                  // the waiter.
                  state = USS_State.USS_IDLE;
                  uss_comms.CloseCommsPort();
                  deviceConnected = false;
                  ((AutoResetEvent)(stateInfo)).Set();
                  break;

              default:
                  SendError();
                  break;
          }
        }

        private void AmbientPressure(Comms.CommsMessageType type)
        {
            String code;

            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    uss_comms.GetPacket(pkt_buf, SEARCH_TIMER);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:
                    // The reply is not checked; TT is sent with the fixed argument "1" as the last
                    // command of the setup chain.
                    code = "1";

                    state = USS_State.USS_SET_TRANSFER_TABLE;
                    str_buf = "TT";

                    uss_comms.SendPacket(str_buf, code, port, baudrate);
                    break;

                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    state = USS_State.USS_IDLE;
                    uss_comms.CloseCommsPort();
                    deviceConnected = false;
                    ((AutoResetEvent)(stateInfo)).Set();
                    break;

                default:
                    SendError();
                    break;
            }
        }

        private void TransferTable(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    uss_comms.GetPacket(pkt_buf, SEARCH_TIMER);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:
                    // Ends the search with the port closed; deviceConnected keeps the true value
                    // set by GetUSSInfo, so FindDevice reports success.
                    state = USS_State.USS_IDLE;
                    uss_comms.CloseCommsPort();
                    ((AutoResetEvent)(stateInfo)).Set();
                    break;

                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    state = USS_State.USS_IDLE;
                    uss_comms.CloseCommsPort();
                    deviceConnected = false;
                    ((AutoResetEvent)(stateInfo)).Set();
                    break;

                default:
                    SendError();
                    break;
            }
        }

        private void SendError()
        {
            // Used for failures outside a reply sequence; it reports, goes idle and closes the
            // port, like End with an error.
            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_ERROR));
            state = USS_State.USS_IDLE;
            uss_comms.CloseCommsPort();
        }

        public sealed override void LiveCancel()
        {
            // Clears calibration mode so a later run is treated as a normal test.
            calibrationCheck = false;
            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_LIVECANCEL));
            
            // Stops the blow timer so it no longer counts toward ending a blow that has been
            // cancelled.
            aTimer.Stop();

            // Idle is set before EI STOP_TRANSFER is sent, so the events from that send are
            // ignored instead of driving a measurement step.
            state = USS_State.USS_IDLE;

            str_buf = "EI";
            uss_comms.SendPacket(str_buf, STOP_TRANSFER, port, baudrate);
            uss_comms.LiveCancelled();
        }

        /// <summary>
        /// This method reads the pulse duration from
        /// the ultrasonic sensor
        /// </summary>
        /// <returns>long representing pulse duration in microseconds</returns>
       long ReadPulseDuration()
        {
            long pulseDuration = 0;
            // Returns the pulse duration held by formatData; no device command is sent.
            pulseDuration = formatData.PulseDuration;
            return pulseDuration;
        }

        /// <summary>
        /// This method reads the pulse count from
        /// the ultrasonic sensor
        /// </summary>
        /// <returns>unsigned int representing pulse count</returns>
        uint ReadPulseCount()
        {
            // Returns the pulse count held by formatData; no device command is sent.
            uint pulseCount = formatData.PulseCount;
            return pulseCount;
        }

        #endregion
    }
}
