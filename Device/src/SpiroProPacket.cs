using System;

namespace Device
{
    /// <summary>
    /// This is a packet state machine driven by comms events. Each public operation starts only
    /// from IDLE, and every path ends in Quit, which restores IDLE and raises OnSPPacketEvent.
    /// </summary>
    class SpiroProPacket : Comms
    {
        private const int SPIROPRO_MAX_RETRIES = 5;   /**< Number of times send/receive requests are re-tried before an error is returned. */
        private const int SPIROPRO_SIGNATURE_A = 0x41;  /**< Signature of packets to spirometer */
        private const int SPIROPRO_SIGNATURE_B = 0x42;  /**< Signature of packets from the spirometer */
        private const int SPIROPRO_CR = 0x0D;           /**< <CR> to finish packets */
        private const int SPIROPRO_LF = 0x0A;           /**< <LF> to finish packets */

        private const int SPACK = 0x06;
        private const int SPNACK = 0x15;

        public delegate void SPPacketEventHandler(Comms.CommsMessageType type);

        /** SpiroPro communications event handler for user application */
        public event SPPacketEventHandler OnSPPacketEvent;

        /// <summary>
        /// 10240 bytes is also the largest accepted incoming length field. Larger values are
        /// treated as corrupt and answered with a NACK retry.
        /// </summary>
        private const int SPIROPRO_MAX_DATA_LEN = 10240; /**< Receive buffer must always be big enough too accept any packet */
        private const int TIMER = 5000;
        
        /** Possible packet states are Idle=0, Sig1, RxLen, RcvPacket, TxPacket, Acking, Ack */
        public enum SpiroPro_PacketState
        {
            ST_SPIROPRO_IDLE, ST_SPIROPRO_SIG1, ST_SPIROPRO_RXLEN, ST_SPIROPRO_RXPACKET,
            ST_SPIROPRO_TXPACKET, ST_SPIROPRO_ACKING, ST_SPIROPRO_ACK, ST_SPIROPRO_CONNECTION, ST_SPIROPRO_LIVEDATA
        };
        

        private byte[]    m_buf = new byte[SPIROPRO_MAX_DATA_LEN];    
        private byte[]  m_rxBuf;

        private byte[] m_ack = new byte[1];
        private short   m_len    = 0;

        /// <summary>
        /// The retry counter is static, so it is shared across instances. SendPacket and GetPacket
        /// reset it, and RetryRX and RetryTX increment it.
        /// </summary>
        private static short   m_retries       = 0;

        public enum CommandType
        {
            CT_GET_CONNECTION = 0x05,
            CT_END_CONNECTION = 0x5A,
            CT_SETTING_DATE = 0x44,
            CT_GET_DATE = 0x64,
            CT_SETTING_TIME = 0x54,
            CT_GET_TIME = 0x74,
            CT_GET_NO_SAVED_PAT_AND_MEASUREMENTS = 0x61,
            CT_READ_PAT_DATA = 0x70,
            CT_READ_MEASUREMENT_DATA = 0x6D,
            CT_START_ONLINE_MEASUREMENT = 0x68,
            CT_LIVE_MODE_ACKNOWLEDGE = 0x07
        };

        private SpiroPro_PacketState        m_state = SpiroPro_PacketState.ST_SPIROPRO_IDLE;

        public SpiroProPacket()
        {
            OnCommsEvent += CommsEventHandlers;
        }

        /**
         * @brief Event handlers for communications events, Tx Done, Rx done, times out etc
         * @param [in] sender Communications driver EDSS_Hal
         * @param [in] args Event coming in for processing
         */
        private void CommsEventHandlers(object sender, CommsEventArgs commsEventArgs)
        {
            Comms.CommsMessageType     type;

            type = commsEventArgs.CommsMsg;
            
            // Events that arrive while the state is IDLE are ignored, so a late link event after
            // Quit does nothing.
            switch (m_state)
            {
                case SpiroPro_PacketState.ST_SPIROPRO_SIG1:
                     OnSig1(type);
                     break;

                case SpiroPro_PacketState.ST_SPIROPRO_RXLEN:
                            OnLength(type);
                            break;

                case SpiroPro_PacketState.ST_SPIROPRO_RXPACKET:
                            OnRXPacket(type);
                            break;

                case SpiroPro_PacketState.ST_SPIROPRO_ACKING:
                            OnAcking(type);
                            break;

                case SpiroPro_PacketState.ST_SPIROPRO_TXPACKET:
                            OnTXPacket(type);
                            break;

                case SpiroPro_PacketState.ST_SPIROPRO_ACK:
                            OnAck(type);
                            break;

                case SpiroPro_PacketState.ST_SPIROPRO_CONNECTION:
                            OnEstablishConnection(type);
                            break;

                case SpiroPro_PacketState.ST_SPIROPRO_LIVEDATA:
                            OnLiveDataReceive(type);
                            break;
            }

        }
       

        /**
       * @brief          Establishes connection, Opens the port, first sends out getConnection Character, Receives connection character after sending. 
       * @param[in]      buf   Connection character
       * @param[in]      int   Connection Character length
       * @param[in]      port  COM Port number
       * @param[in]      baud  Buadrate.
       * @param[out]     int   Return true if connection is established else returns false
       */
        public bool EstablishConnection(byte[] buf, int len, string port, int baud)
        {
            // The connection is attempted only from IDLE. A call during any other operation
            // returns false without touching the port.
            if (m_state == SpiroPro_PacketState.ST_SPIROPRO_IDLE)
            {
                try
                {   
                    //Open the Port
                    if (!OpenPort(port, baud))
                    {
                        return false;
                    }

                    m_state = SpiroPro_PacketState.ST_SPIROPRO_CONNECTION;
                        
                }
                catch (ArgumentOutOfRangeException)
                {
                    Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                }

                try
                {
                    //Sends out the Connection character to the Device
                    if (!Send(buf, len))
                    {
                        m_state = SpiroPro_PacketState.ST_SPIROPRO_IDLE;
                        return false;
                    }
                }
                catch (ArgumentNullException)
                {
                    Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                }
                catch (ArgumentOutOfRangeException)
                {
                    Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                }
                catch (ArgumentException)
                {
                    Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                }

                 // This returns true even when an exception routed through Quit. It only means the
                 // attempt was made; the real result comes from the OnSPPacketEvent event.
                 return true;
            }

            return false;
        }

        /**
        * @brief          Event handler function of Establish connection caller
        * @param[in]      SpiroPro event type
        * @param[out]     None  
        */
        private void OnEstablishConnection(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                            Quit(Comms.CommsMessageType.COMMS_TX_DONE);
                            break;

                default:
                            Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                            break;
            }
        }
        /**
         * @brief         Sends a text based packet condtaining the command type and the data to the spirometer.
         * @param[in]     buf The data which should be sent with the payload
         * @param[in]     len Length of entire data buffer, including payload
         * @param[in]     type Command type we are sending to the device
         * @param[out]    bool  returns true is packet can be sent, false if not
         */
        public bool SendPacket(byte[] buf, int len, CommandType type)
        {
            if (m_state == SpiroPro_PacketState.ST_SPIROPRO_IDLE)
            {
                // Frame overhead is 7 bytes: signature, two length bytes, command, checksum, CR
                // and LF. For example, a 3-byte payload gives a length of 10.
                m_len = (short)(len + 7);

                // make sure the buffer is big enough to hold the outgoing packet
                if (m_len > SPIROPRO_MAX_DATA_LEN)
                {
                    return false;
                }

                // fill in the packet signature and length
                m_buf[0] = SPIROPRO_SIGNATURE_A;
                // The length is written big-endian, and it counts the whole frame including
                // overhead. For example, a length of 300 is sent as 0x01 and then 0x2C.
                m_buf[1] = (byte)(m_len / 256);
                m_buf[2] = (byte)(m_len % 256);

                // now add in the command type
                m_buf[3] = (byte)type;

                // now fill in the payload if any 
                try
                {
                    if (len > 0)
                    {
                        Array.Copy(buf,  0              , m_buf, m_buf.GetLowerBound(0) + 4, len); 
                    }
                }
                catch (ArgumentOutOfRangeException)
                {
                    return false;
                }
                catch (ArgumentException)
                {
                    return false;
                }
                catch (IndexOutOfRangeException)
                {
                    return false;
                }
                // now the checksum
                try
                {
                    // The checksum covers bytes 0 to m_len-4, which are the signature, length,
                    // command and payload, and it sits right before CR LF.
                    m_buf[m_len - 3] = Checksum(m_buf, m_len - 3);
                }
                catch (IndexOutOfRangeException)
                {
                    return false;
                }
                m_buf[m_len - 2] = SPIROPRO_CR;
                m_buf[m_len - 1] = SPIROPRO_LF;

                // The state must be TXPACKET before Send, because the TX_DONE event may fire
                // before Send returns.
                m_state = SpiroPro_PacketState.ST_SPIROPRO_TXPACKET;
                m_retries = 0;

                try
                {
                    if (Send(m_buf, m_len))
                    {
                        // we trust that nothing can go wrong with the operation - except that the port might have closed
                        // we cannot trust the value of the return since the operation may have completed before returns
                        // so true - request to send accepted does not tell us whether the packet was sent successfully
                        return true;
                    }
                    m_state = SpiroPro_PacketState.ST_SPIROPRO_IDLE;
                }
                catch (ArgumentNullException)
                {
                    // Handled here as no further handling is required
                    Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                }
                catch (ArgumentOutOfRangeException)
                {
                    // Handled here as no further handling is required
                    Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                }
                catch (ArgumentException)
                {
                    // Handled here as no further handling is required
                    Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                }

            }

            return false;
        }

        /**
         * @brief         Receives a text based packet containing a command type and data
         * @param[in]     buf[]  The data which should be read 
         * @param[in]     timer  has fault timer for the receive operation
         * @param[out]    bool  returns true is packet can be read, false if it can not.
         */
        public bool GetPacket(byte[] buf ,int timer)
        {
            if (m_state == SpiroPro_PacketState.ST_SPIROPRO_IDLE)
            {
                // The caller's buffer is kept in m_rxBuf and receives only the payload after a
                // valid frame. It is zeroed first, so stale data never looks like a reply.
                System.Array.Clear(buf, 0, buf.Length);

                m_state = SpiroPro_PacketState.ST_SPIROPRO_SIG1;
                m_retries = 0;
                m_rxBuf = buf;
                
                try
                {
                    if (Receive(m_buf, 0, 1, timer))
                    {
                        return true;
                    }
                }
                catch (OutOfMemoryException)
                {
                    m_state = SpiroPro_PacketState.ST_SPIROPRO_IDLE;
                    return false;
                }

                m_state = SpiroPro_PacketState.ST_SPIROPRO_IDLE;
                return false;
            }

            return false;
        }

        /**
        * @brief          Event handler function of first byte.
        * @param[in]      Comms event type
        * @param[out]     None  
        */
        private void OnSig1(Comms.CommsMessageType type)
        {
            byte sig;

            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                            // Bytes are read one at a time until the 0x42 signature appears. Any
                            // other byte is discarded, and the wait restarts without counting a
                            // retry.
                            sig = m_buf[0];
                            if (sig == SPIROPRO_SIGNATURE_B)
                            {
                                m_state = SpiroPro_PacketState.ST_SPIROPRO_RXLEN;

                                try
                                {
                                    if (!Receive(m_buf, 1, 2, SpiroProPacket.TIMER))
                                    {
                                        Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                                    }
                                }
                                catch (OutOfMemoryException)
                                {
                                    Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                                }
                            }
                            else
                            {
                                try
                                {
                                    if (!Receive(m_buf, 0, 1, TIMER))
                                    {
                                        Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                                    }
                                }
                                catch (OutOfMemoryException)
                                {
                                    Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                                }
                            }
                            break;

                case Comms.CommsMessageType.COMMS_RX_ERROR:
                            RetryRX();
                            break;

                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                            Quit(type);
                            break;

                case Comms.CommsMessageType.COMMS_TX_DONE:
                            break;
                
                default: 
                            Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                            break;
            }
        }

        /**
       * @brief          Event handler function of length of packet.
       * @param[in]      Comms event type
       * @param[out]     None  
       */
        private void OnLength(Comms.CommsMessageType type)
        {
            byte[] lenbuf;

            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                            lenbuf = new byte[2];
                            if (!CommsUtilities.CopyArray(m_buf, 1, lenbuf, 0, 2))
                            {
                                Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                            }
                            // The length is rebuilt big-endian from bytes 1 and 2. Because m_len
                            // is a short, values of 0x8000 and above turn negative.
                            m_len = (short)((lenbuf[0] << 8) | lenbuf[1]);
                            if ((m_len >= 3) && (m_len <= SPIROPRO_MAX_DATA_LEN))
                            {
                                m_state = SpiroPro_PacketState.ST_SPIROPRO_RXPACKET;

                                try
                                {
                                    // The signature and the length (3 bytes) are already in place,
                                    // so only the rest of the frame is read. It lands at offset 3,
                                    // which keeps the checksum position consistent.
                                    if (!Receive(m_buf, 3, m_len - 3, TIMER))
                                    {
                                        Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                                    }
                                }
                                catch (OutOfMemoryException)
                                {
                                    Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                                }
                            }
                            else
                            {
                                RetryRX();
                            }
                            break;

                case Comms.CommsMessageType.COMMS_RX_ERROR:
                            RetryRX();
                            break;

                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                default:
                            Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                            break;
            }
        }
        /**
        * @brief          Event handler function of incoming packet.
        * @param[in]      Comms event type
        * @param[out]     None  
        */
        private void OnRXPacket(Comms.CommsMessageType type)
        {
            short len = m_len;
            byte[] ack ;
           
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                            try
                            {
                                if (Checksum(m_buf, m_len - 3) == m_buf[m_len - 3])
                                {
                                    // The payload length is the frame length minus 6: signature,
                                    // length, command stay at the front and checksum, CR and LF at
                                    // the end. The copy starts at index 3, so the command byte is
                                    // included. A frame of 6 bytes or fewer copies nothing.
                                    if ((len > 6) && (!CommsUtilities.CopyArray(m_buf, 3, m_rxBuf, 0, (len - 6))))
                                    {
                                        Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                                        break;
                                    }
                                    
                                    ack = new byte[1];
                                    ack[0] = (SPACK);
                                    // The state is set to ACKING before the ACK is sent, so that
                                    // its TX_DONE is what completes the receive as RX_DONE.
                                    m_state = SpiroPro_PacketState.ST_SPIROPRO_ACKING;

                                    try
                                    {
                                        if (!Send(ack, 1))
                                        {
                                            Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                                        }
                                    }
                                    catch (ArgumentNullException)
                                    {
                                        Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                                    }
                                    catch (ArgumentOutOfRangeException)
                                    {
                                        Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                                    }
                                    catch (ArgumentException)
                                    {
                                        Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                                    }
                                    
                                }
                                else
                                {
                                    // On a checksum mismatch a NACK is sent and the receiver waits
                                    // for the device to resend from the signature.
                                    RetryRX();
                                }
                            }
                            catch (IndexOutOfRangeException)
                            {
                                Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                            }
                            break;

                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                            Quit(type);
                            break;
             
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                            RetryRX();
                            break;

                default:
                            Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                            break;
            }
        }
        /**
        * @brief          Event handler function of host after sending an acknowlegment for received packet.
        * @param[in]      Comms event type
        * @param[out]     None  
        */
        private void OnAcking(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                            Quit(Comms.CommsMessageType.COMMS_RX_DONE);
                            break;

                default:
                            Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                            break;
            }
        }
        /**
         * @brief          Event handler function of  sending TX packets.
         * @param[in]      Comms event type
         * @param[out]     None  
         */
        private void OnTXPacket(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                            m_state = SpiroPro_PacketState.ST_SPIROPRO_ACK;
                            try
                            {
                                // The single reply byte from the device goes into m_ack. It is
                                // separate from m_buf so that m_buf stays intact in case a resend
                                // is needed.
                                if (!Receive(m_ack, 0, 1, SpiroProPacket.TIMER))
                                {
                                    Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                                }
                            }
                            catch (OutOfMemoryException)
                            {
                                Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                            }
                            break;
                            
                default:
                            Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                            break;
            }
        }
        /**
        * @brief          Event handler function, which deals with events when the packet is acknowlegding for received packet.
        * @param[in]      Comms event type
        * @param[out]     None  
        */
        private void OnAck(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                            switch (m_ack[0])
                            {
                                case (SPACK):   Quit(Comms.CommsMessageType.COMMS_TX_DONE);
                                                break;
                            
                                case (SPNACK):  RetryTX(); 
                                                break;
                              
                                // Any reply byte other than NACK counts as success, the same as
                                // ACK.
                                default:        Quit(Comms.CommsMessageType.COMMS_TX_DONE);
                                                break;
                            }
                            break;

                case Comms.CommsMessageType.COMMS_RX_ERROR:
                            RetryTX(); 
                            break;

                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                            Quit(Comms.CommsMessageType.COMMS_TX_TIMEOUT);
                            break;

                case Comms.CommsMessageType.COMMS_RX_ABORT:
                            Quit(Comms.CommsMessageType.COMMS_TX_ABORT);
                            break;

                default:
                            Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                            break;
            }
        }

        /**
        * @brief          Retriesto recevice the packet if the reception fails  
        * @param[in]      None
        * @param[out]     None  
        */
        private void RetryRX()
        {
            byte[] err;

            // The counter is incremented after the comparison, so 5 retries are allowed before the
            // error is reported.
            if (m_retries++ < SPIROPRO_MAX_RETRIES)
            {
                err = new byte[1];
                err[0] = SPNACK;
                
                try
                {
                    // The state returns to SIG1 before the NACK is sent, so its TX_DONE is ignored
                    // and the resent frame is read from its first byte.
                    m_state = SpiroPro_PacketState.ST_SPIROPRO_SIG1;

                    if (Send(err, 1))
                    {
                        if (Receive(m_buf, 0, 1, TIMER))
                        {
                            return;
                        }
                    }

                    Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                }
                catch (ArgumentNullException)
                {
                    Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                }
                catch (ArgumentOutOfRangeException)
                {
                    Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                }
                catch (ArgumentException)
                {
                    Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                }
                catch (OutOfMemoryException)
                {
                    Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                }
            }
            else
            {
                Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
            }
        }

        /**
        * @brief          Retries to send the packet if the transmission fails  
        * @param[in]      None
        * @param[out]     None 
        */
        private void RetryTX()
        {
            if (m_retries++ < SPIROPRO_MAX_RETRIES)
            {
                m_state = SpiroPro_PacketState.ST_SPIROPRO_TXPACKET;

                try
                {
                    // The frame in m_buf and m_len is resent unchanged. This relies on nothing
                    // overwriting the buffer between the send and the NACK.
                    if (!Send(m_buf, m_len))
                    {
                        Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                    }
                }
                catch (ArgumentNullException)
                {
                    Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                }
                catch (ArgumentOutOfRangeException)
                {
                    Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                }
                catch (ArgumentException)
                {
                    Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                }
            }
            else
            {
                Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
            }
        }

        /**
        * @brief          Puts the packet state to idle and Rises the Event to the Application signifying that the packet has completed Receving or transmitting
        * @param[in]      Comms event type
        * @param[out]     None
        * @note           Rises Event to the ApplicationEncapsulation 
        */
        private void Quit(Comms.CommsMessageType type)
        {
            // The state goes to IDLE before the event is raised, so a handler can start the next
            // operation from within the callback.
            m_state = SpiroPro_PacketState.ST_SPIROPRO_IDLE;
            
            if (OnSPPacketEvent != null)
            {
                OnSPPacketEvent(type);
            }
            
        }

        /**
         * @brief          Opens the commnication port for communication with the Device (PC)  
         * @param[in]      port: Port name
         * @param[in]      baud: Baudrate
         * @param[out]     bool: Returns true if able to open port else false
         */
        public bool OpenCommsPort(String port, int baud)
        {
            return OpenPort(port, baud);
        }

        /**
        * @brief          Closes the port
        * @param[in]      None
        * @param[out]     None
        */
        public void CloseCommsPort()
        {
            ClosePort();
        }

        /**
         * @brief          Sends Live data request to the spirometer
         * @param[in]      buf[] :buffer containing Live request command   
         * @param[out]     None
         */
        public void SendLive(byte[] buf)
        {
            // This is a fixed 7-byte frame with a length of 7 and the payload 'O'. There is no
            // checksum byte, and it uses the full 7-byte layout otherwise. The buffer must hold at
            // least 7 bytes.
            buf[0] = SPIROPRO_SIGNATURE_A;
            buf[1] = 0;
            buf[2] = 7;
            buf[3] = (byte)CommandType.CT_LIVE_MODE_ACKNOWLEDGE;
            buf[4] = (byte)'O';
            buf[5] = SPIROPRO_CR;
            buf[6] = SPIROPRO_LF;
            
            try
            {
                if (Send(buf, 7))
                {
                    // Quit is called right after Send is accepted and does not wait for TX_DONE.
                    // The state is also not moved out of IDLE, so later link events are ignored.
                    Quit(Comms.CommsMessageType.COMMS_TX_DONE);
                }
                else
                {
                    Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                }
            }
            catch (ArgumentNullException)
            {
                Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
            }
            catch (ArgumentOutOfRangeException)
            {
                Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
            }
            catch (ArgumentException)
            {
                Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
            }
        }

        /**
        * @brief          Receives a raw packet (without filtering checksumming signals etc 
        * @param[in]      buf[]: buffer to get raw packet int
        * @param[in]      len: Length of the packet to be read
        * @param[out]     None. But upon successful reception, the event OnSPPacketEvent is fired
        */
        public bool ReceiveRaw(byte[] buf, int len, int timer)
        {

            // do not error when attempting to clear the buffer
            Array.Clear(buf, 0, buf.Length);

            if (m_state == SpiroPro_PacketState.ST_SPIROPRO_IDLE)
            {
                m_state = SpiroPro_PacketState.ST_SPIROPRO_LIVEDATA;

                if (!Receive(buf, 0, len, timer))
                {
                    Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                    return false;
                }
                return true;
            }
            // Another operation is in progress: no receive was started.
            return false;
        }


        /**
        * @brief          Event function to receive the live data packets  
        * @param[in]      Comms event type
        * @param[out]     None  
        */
        private void OnLiveDataReceive(Comms.CommsMessageType type)
        {

            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                            Quit(Comms.CommsMessageType.COMMS_RX_DONE);
                            break;

                case Comms.CommsMessageType.COMMS_RX_ERROR:
                            // A receive error in live mode resends the last framed packet from
                            // m_buf rather than re-arming the raw receive.
                            RetryTX(); 
                            break;

                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                            Quit(Comms.CommsMessageType.COMMS_RX_TIMEOUT);
                            break;

                case Comms.CommsMessageType.COMMS_RX_ABORT:
                            Quit(Comms.CommsMessageType.COMMS_RX_ABORT);
                            break;

                default:
                            Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                            break;
            }
        }

        /*!
         * @brief          This function resets the packet state to IDLE for cancels the ongoing operation   
         * @param[in]      None   
         * @param[out]     None  
         */
        public void ResetPacket()
        {
            // Only the state changes here. Any pending receive on the link stays active, and its
            // event is dropped once the state is IDLE.
            m_state = SpiroPro_PacketState.ST_SPIROPRO_IDLE;
        }
         
        /*!
         * @brief          Calculates the checksum of a packet
         * @param[in]      buf: Data for which the checksum has to be determined.
         * @param[in]      len: Length of the Data
         * @param[out]     byte: checksum of the the corresponding data.
         * @note           checksum = sum of (all the bytes in the packet up to but not including the checksum itself) 
         *				   overflowing at 255 back to 0. Any carry is ignored. The transmit checksum should be calculated
         *				   just before the packet is sent (after the current time is inserted for instance). 
         */
        static private byte Checksum(byte[] buf, int len)
        {
            // The sum is taken modulo 256 and the carry is dropped, because byte addition wraps.
            // For example, 0xF0 + 0x20 gives 0x10.
            byte sum = 0;
            for (int i = 0; i < len; i++)
            {
                sum += buf[i];
            }
            return sum;
        }
    }
}
