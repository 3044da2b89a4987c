using System;
using System.IO.Ports;
using System.Xml.Serialization;



namespace Device
{
    //NOTE: This class is responsible for packet reception/transmission accross the comm port
    internal class USSPacket : Comms
    {
        /// <summary>
        /// States of the receive/transmit machine; each Comms event is routed by the current state
        /// to one handler.
        /// </summary>
        public enum USS_PacketState
        {
            ST_USS_IDLE = 0,
            ST_USS_START_OF_FRAME,
            ST_USS_RX_PACKET,
            ST_USS_TX_PACKET,
            ST_USS_LIVE_SIG,
            ST_USS_LIVEDATA,
            ST_USS_LIVE_PKT_COMPLETE,
        };

        #region USS Commands
        //Hex value of 0x0D to the device , which marks the end of the Command sent.
        private const int SEND_TERMINATOR = 0x0D;
        //Hex value of 0x0A from the device , which marks the end of the Response received. 
        private const int RECEIVE_TERMINATOR = 0x0A;
        //Hex value of 0x0D from the device , which marks the start of the frame
        private const int START_OF_FRAME = 0x0D;
        //Maximum number of receive retries
        private const int MAX_RETRIES = 5;
        //Identifies the device to the USS , which must be used for every USS command sent as the first two characters
        private const string DEVICE_ID = "DS";
        //Acknowledge packet response of the USS after the Command has been processed , indicating a successful command
        private const string ACK = "a";
        //Device Information Command
        public const string COMMAND_DEVICE_INFO = "ID";
        //Serial Number Command
        public const string COMMAND_GET_SERIAL_NUMBER = "GS";
        //Zero Flow Command
        public const string COMMAND_ZERO_FLOW = "ZF";
        //ZERO Pressure Command
        public const string COMMAND_ZERO_PRESSURE = "ZP";
        //Zero Volume Command
        public const string COMMAND_ZERO_VOLUME = "ZV";
        //Set Transfer Command
        public const string COMMAND_SET_TRANSFER = "EI";
        //Set DC-DC Command
        public const string COMMAND_SET_DCDC = "SD";
        //Send Frequency Command
        public const string COMMAND_SEND_FREQUENCY = "SF";
        //Set Sample Rate Command
        public const string COMMAND_SET_SAMPLE_RATE = "SR";
        //Set Ambient Temperature Command
        public const string COMMAND_SET_AMBIENT_TEMP = "ST";
        //Set MRelative Humidity Command
        public const string COMMAND_SET_REL_HUMIDITY = "SH";
        //Set Ambient Pressure Command
        public const string COMMAND_SET_AMBIENT_PRESS = "SP";
        //Set Transfer Table Command
        public const string COMMAND_SET_TRANSFER_TABLE = "TT";
        #endregion 

        //Maximum Buffer size of the packet in bytes
        const int MAX_DATA_LEN = 10240;
        // used to raise events
        public event EventHandler<CommsEventArgs> USSPacketEvent;
        // buffer for send & receive 
        private byte[] m_buffer = new byte[MAX_DATA_LEN];

        /// <summary>
        /// Only ST_USS_IDLE lets GetPacket or ReceiveRaw start a new exchange; every Quit returns
        /// here.
        /// </summary>
        private USS_PacketState m_state;
        /// <summary>
        /// Caller's buffer that GetPacket fills with the data part of a matching reply.
        /// </summary>
        private byte[] m_rxBuffer;
        /// <summary>
        /// Position in m_buf of the byte just read while collecting a reply.
        /// </summary>
        private int m_iIndex;
        /// <summary>
        /// Counts receive retries against MAX_RETRIES; reset to zero by GetPacket.
        /// </summary>
        private int m_retries;
        /* Last command sent, used to check that a response belongs to it */
        private string m_previousPacketCommand;
        /* Length of a live data packet */
        private int m_len;

        /// <summary>
        /// Shared receive buffer; ReceiveRaw replaces it with the caller's buffer, so after live
        /// data it may no longer be MAX_DATA_LEN long.
        /// </summary>
        static byte[] m_buf = new byte[MAX_DATA_LEN];

        #region Eventhandler
        /// <summary>
        /// Reports results to listeners; with no subscriber the result is dropped.
        /// </summary>
        protected virtual void OnUSSPacketEvent(CommsEventArgs e)
        {
            if (this.USSPacketEvent != null) this.USSPacketEvent(this, e);
        }
        #endregion 

        public USSPacket()
        {
            // Every Comms completion, timeout or error arrives through this handler and drives the
            // state machine.
            this.OnCommsEvent += new EventHandler<CommsEventArgs>(CommsEventHandlers);
        }

        #region Private Methods


        //Handle all the Events from the Comms class
        private void CommsEventHandlers(object sender, CommsEventArgs commsEventArgs)
        {
            // Events arriving while idle, or in a state with no handler, are ignored.
            Device.Comms.CommsMessageType type = commsEventArgs.CommsMsg;
            switch (m_state)
            {
                case USS_PacketState.ST_USS_IDLE:
                    {
                        break;
                    }
                case USS_PacketState.ST_USS_START_OF_FRAME:
                    {
                        OnStartOfFrame(type); break;
                    }
                case USS_PacketState.ST_USS_TX_PACKET:
                    {
                        OnTxPacket(type);
                        break;
                    }
                case USS_PacketState.ST_USS_RX_PACKET:
                    {
                        OnRxPacket(type);
                        break;
                    }
                case USS_PacketState.ST_USS_LIVE_SIG:
                    {
                        OnLiveSig(type);
                        break;
                    }
                case USS_PacketState.ST_USS_LIVEDATA:
                    {
                        OnLiveDataReceive(type);
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        /* Sends a command to the device and builds a package before sending
         * seCommand - command to be sent
         * sData - Data to be sent (optional)
         * port - Port to sent.
         */
        public bool SendPacket(string sCommandCode, string sCommandData, string port, int baud)
        {
            // A null command sends nothing and returns false; null data only means no data field.
            if (sCommandCode == null)
            {
                return false;
            }

            try
            {
                // Stored so OnRxPacket can match the reply against the acknowledgement for this
                // command.
                m_previousPacketCommand = sCommandCode;

                FlushSensorBuffer();
                string command = null;
                // Frame is "DS <code>[ <data>]" followed by 0x0D, e.g. "DS ZF" plus the terminator
                // gives 6 bytes.
                command = DEVICE_ID + " " + sCommandCode;
                if (sCommandData != null)
                {
                    //if the data needs passing with the command
                    command = command + " " + sCommandData;
                }
                m_buffer = CommsUtilities.StrToByteArray(command);
                //resize the buffer to length of the buffer+1
                System.Array.Resize(ref m_buffer, m_buffer.Length + 1);
                //Assign the last byte of the buffer with Hex value 0x0D
                m_buffer[m_buffer.Length - 1] = SEND_TERMINATOR;

                // Set before sending so the TX_DONE event is handled by OnTxPacket, which reports
                // it and returns to idle.
                m_state = USS_PacketState.ST_USS_TX_PACKET;

                //opens port and Sends the package onto port
                if (OpenPort(port, baud) && Send(m_buffer, m_buffer.Length) == true)
                {
                    return true;
                }
                else
                {
                    m_state = USS_PacketState.ST_USS_IDLE;
                    return false;
                }
            }
            catch
            {
                throw;
            }
        }

        //Gets Response for USS commands from the device
        public bool GetPacket(byte[] buf, int timer)
        {
            // A call while an exchange is running returns false without touching either buffer.
            if (m_state == USS_PacketState.ST_USS_IDLE)
            {
                System.Array.Clear(buf, 0, buf.Length);
                m_buf = new byte[MAX_DATA_LEN];
                m_rxBuffer = buf;
                m_retries = 0;
                // Bytes are read one at a time; each RX_DONE event drives the next read from the
                // handlers.
                m_state = USS_PacketState.ST_USS_START_OF_FRAME;
                try
                {
                    //keep receiving till we identify the response
                    if (Receive(m_buf, 0, 1, timer) == true)
                    {
                        return true;
                    }
                }
                catch (OutOfMemoryException)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Skips bytes until 0x0D arrives, then collects the reply one byte at a time.
        /// </summary>
        private void OnStartOfFrame(CommsMessageType type)
        {
            switch (type)
            {
                case CommsMessageType.COMMS_RX_DONE:
                    {
                        m_iIndex = 0;
                        // The first byte of a new frame is checked at index 0.
                        if (m_buf[0] == START_OF_FRAME)
                        {
                            m_state = USS_PacketState.ST_USS_RX_PACKET;
                            //keep Receiveing data
                            if (Receive(m_buf, 0, 1, 3000) == false)
                            {
                                Quit(CommsMessageType.COMMS_RX_ERROR);
                            }
                        }
                        else
                        {
                            //if the start of frame is not found keep waiting for it
                            Receive(m_buf, 0, 1, 3000);
                        }
                        break;
                    }
                // A TX_DONE here ends the wait like an error, so a send completion must not reach
                // this state.
                case CommsMessageType.COMMS_TX_DONE:
                case CommsMessageType.COMMS_RX_TIMEOUT:
                case CommsMessageType.COMMS_RX_ERROR:
                    {
                        Quit(type);
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        /*
         *Handles Responses from the USS
         */
        private void OnRxPacket(CommsMessageType type)
        {
            switch (type)
            {
                //if REecieve completes
                case CommsMessageType.COMMS_RX_DONE:
                    {
                        //Once command is fully received
                        if (m_buf[m_iIndex] == RECEIVE_TERMINATOR)
                        {
                            //look for the start of the from info from the buffer
                            int iSOF = System.Array.IndexOf(m_buf, (byte)START_OF_FRAME);
                            // No 0x0D in the buffer means the text is taken from the start.
                            iSOF = (iSOF == -1 ? 0 : iSOF);
                            // A matching reply reads as "aDS <command>", e.g. "aDS GS" for the
                            // serial number request.
                            string sAckPkt = "a" + DEVICE_ID + " " + m_previousPacketCommand;
                            // The text runs up to the byte before the 0x0A terminator.
                            string sBuffString = CommsUtilities.ConvertToString(m_buf, iSOF, m_iIndex - 1);
                            //if the response contains the previous command we assume
                            //that it is a Response from the previous command
                            if (sBuffString.Contains(sAckPkt))
                            {
                                //found the buffer
                                int pos = sBuffString.IndexOf(m_previousPacketCommand) + 3;
                                // A reply holding only the acknowledgement copies nothing and
                                // leaves the caller's buffer cleared.
                                if (pos < sBuffString.Length)
                                {
                                    //if the Response contains data then copy that into a
                                    //buffer and return that buffer as the packet
                                    CommsUtilities.CopyArray(m_buf, pos, m_rxBuffer, 0, sBuffString.Length - pos);
                                }
                                Quit(CommsMessageType.COMMS_RX_DONE);
                            }
                            else
                            {
                                Quit(CommsMessageType.COMMS_RX_ERROR);
                            }
                        }
                        else
                        {
                            //if the receive terminater 0x0A is not received increment the
                            //ptr and keep receiving.
                            m_iIndex++;
                            // Every reply byte is stored at its own index, so a reply must fit
                            // within m_buf.
                            Receive(m_buf, m_iIndex, 1, 3000);
                        }
                        break;
                    }
                case CommsMessageType.COMMS_RX_TIMEOUT:
                case CommsMessageType.COMMS_RX_ERROR:
                    {
                        Quit(type);
                        break;
                    }
            }
        }

        //For Transmittion of packets on the comm port
        private void OnTxPacket(CommsMessageType type)
        {
            switch (type)
            {
                case CommsMessageType.COMMS_TX_DONE:
                    {
                        Quit(type);
                        break;
                    }
                default:
                    {
                        Quit(CommsMessageType.COMMS_TX_ERROR);
                        break;
                    }
            }
        }

        //If no response is received for a command sent then retry reveive the response
        private void RetryRX()
        {
            // Allows MAX_RETRIES further attempts before reporting an error.
            if (m_retries++ < MAX_RETRIES)
            {
                m_state = USS_PacketState.ST_USS_START_OF_FRAME;
                if (Receive(m_buf, m_iIndex, 1, 3000) == false)
                {
                    Quit(CommsMessageType.COMMS_RX_ERROR);
                }
            }
            else
            {
                Quit(CommsMessageType.COMMS_RX_ERROR);
            }
        }

        //Returns to idle and reports the result
        private void Quit(CommsMessageType type)
        {
            // The state goes back to idle before listeners hear of it, so they can start the next
            // exchange at once.
            m_state = USS_PacketState.ST_USS_IDLE;
            OnUSSPacketEvent(new CommsEventArgs(type));
        }

        private void FlushSensorBuffer()
        {
        }

        #endregion 

        #region Public methods
        //When opening a connection to the device through the comm port
        public bool OpenCommsPort(string port, int baud_rate)
        {
            bool bResult = OpenPort(port, baud_rate);
            return bResult;
        }

        //Used when closing a connection to the device through the comm port
        public void CloseCommsPort()
        {
            ClosePort(); 
        }

        //Receives raw data from the device , used for transfer of data
        //This is in a seperate method as protocol used for transferring data is different from normal packet transfer
        public bool ReceiveRaw(byte[] buf, int len)
        {
            // The old shared buffer is cleared before being replaced by the caller's buffer.
            System.Array.Clear(m_buf, 0, m_buf.Length);
            System.Array.Clear(buf, 0, buf.Length);
            // len is the full frame length, including the leading 0x56 and the trailing checksum
            // byte.
            m_len = len;
            m_buf = buf;
            //if not used by any other Component
            if (m_state == USS_PacketState.ST_USS_IDLE)
            {
                // The wait for the first byte of a live frame uses a 30 second timeout.
                m_state = USS_PacketState.ST_USS_LIVE_SIG;
                if (Receive(m_buf, 0, 1, 30000) == false)
                {
                    Quit(CommsMessageType.COMMS_RX_ERROR);
                    return false;
                }
                return true;
            }
            // Another exchange is running: nothing was started.
            return false;
        }
        #endregion


        #region Live Data handling
        //For Live data transfer
        private void OnLiveSig(CommsMessageType type)
        {
            switch (type)
            {
                case CommsMessageType.COMMS_RX_DONE:
                    // A live frame starts with 0x56; the rest of the frame, m_len - 1 bytes, is
                    // then read in one call.
                    if (m_buf[0] == 0x56)
                    {
                        m_state = USS_PacketState.ST_USS_LIVEDATA;
                        if (Receive(m_buf, 1, m_len - 1, 10000) == false)
                        {
                            Quit(CommsMessageType.COMMS_RX_ERROR);
                        }
                    }
                    //else if byte not received then keep receiving
                    else
                    {
                        if (Receive(m_buf, 0, 1, 10000) == false)
                        {
                            Quit(CommsMessageType.COMMS_RX_ERROR);
                        }
                    }
                    break;
                case CommsMessageType.COMMS_RX_ERROR:
                    {
                        Quit(CommsMessageType.COMMS_RX_ERROR);
                        break;
                    }
                case CommsMessageType.COMMS_RX_TIMEOUT:
                    {
                        // Receive timeouts and aborts are reported as TX codes here.
                        Quit(CommsMessageType.COMMS_TX_TIMEOUT);
                        break;
                    }
                case CommsMessageType.COMMS_RX_ABORT:
                    {
                        Quit(CommsMessageType.COMMS_TX_ABORT);
                        break;
                    }
                default:
                    {
                        Quit(CommsMessageType.COMMS_TX_ERROR);
                        break;
                    }
            }
        }

        //Reveives the live data
        private void OnLiveDataReceive(CommsMessageType type)
        {
            switch (type)
            {
                case CommsMessageType.COMMS_RX_DONE:
                    // The last byte must equal the sum of the bytes before it; a mismatch drops
                    // the frame and waits for the next 0x56.
                    if (m_buf[m_len - 1] == Checksum(m_buf))
                    {
                        Quit(CommsMessageType.COMMS_RX_DONE);
                    }
                    else
                    {
                        m_state = USS_PacketState.ST_USS_LIVE_SIG;

                        if (Receive(m_buf, 0, 1, 10000) == false)
                        {
                            Quit(CommsMessageType.COMMS_RX_ERROR);
                        }
                    }
                    break;
                case CommsMessageType.COMMS_RX_ERROR:
                    {
                        Quit(CommsMessageType.COMMS_RX_ERROR);
                        break;
                    }
                case CommsMessageType.COMMS_RX_TIMEOUT:
                    {
                        Quit(CommsMessageType.COMMS_TX_TIMEOUT);
                        break;
                    }
                case CommsMessageType.COMMS_RX_ABORT:
                    {
                        Quit(CommsMessageType.COMMS_TX_ABORT);
                        break;
                    }
                default:
                    {
                        Quit(CommsMessageType.COMMS_TX_ERROR);
                        break;
                    }
            }
        }

        /// <summary>
        /// Byte-sized sum of the first m_len - 1 bytes, wrapping past 255, so 200 + 100 gives 44.
        /// </summary>
        private byte Checksum(byte[] buf)
        {
            byte sum = 0;
            for (var i = 0; i < m_len - 1; ++i)
            {
                sum += buf[i];
            }
            return sum;
        }

        //Cancells the live mode of the device
        public void LiveCancelled()
        {
            // Forces idle without raising an event, so listeners get no result for the cancelled
            // read.
            m_state = USS_PacketState.ST_USS_IDLE;
            ClearBuffer();
            TerminateReader();
        }
        #endregion     


    }
}
