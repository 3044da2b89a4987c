using System;

namespace Device
{
    /// <summary>
    /// Packet layer of the FenvoRo family (the MM protocol), a state machine driven by comms
    /// events in the pattern of SpiroProPacket and USSPacket.
    ///
    /// Frame, both directions:
    ///     0x02 | type (1) | len hi | len lo | payload (len - 1 bytes) | checksum (1)
    /// where len counts the payload and the checksum, and the checksum is the byte-wise sum mod
    /// 256 of type, both length bytes and the payload. Multi-byte fields are big-endian.
    ///
    /// Acknowledgements are single bytes: ACK 0xFB and NACK 0x15, the same from either side.
    /// SendPacket waits for the device's ACK before it reports COMMS_TX_DONE, resends on a NACK
    /// (up to MAX_RETRIES times) and reports COMMS_TX_TIMEOUT when no answer comes. GetPacket skips
    /// every byte before 0x02 (stray ACKs among them), answers a bad checksum with a NACK and
    /// reads the frame again; it never acknowledges by itself: the caller does with SendAck.
    /// The device acknowledges every valid frame it receives, also those sent with
    /// SendPacketNoReply, and resends its last frame on a NACK.
    ///
    /// The state is static: FenvoRo and the model object it delegates to each own an MMPacket,
    /// and the link's events reach only the instance that opened the port, so an operation
    /// started on one instance has to complete on the other.
    /// </summary>
    class MMPacket : Comms
    {
        public const int EndianLength = 4;       /**< Flash address in front of a program line */
        public const int TXBUFLEN = 128;         /**< Data bytes of a program line */
        public const int RX_TIMEOUT = 6000;
        public const int TX_TIMEOUT = 6000;
        public const int TEST_RX_TIMEOUT = 10000; /**< Results after a live test */

        private const byte STX = 0x02;
        private const byte ACK = 0xFB;
        private const byte NACK = 0x15;
        private const int MAX_RETRIES = 5;
        private const int BYTE_TIMEOUT = 1000;   /**< For every part of a frame after its start byte */
        private const int MAX_LEN = 4096;        /**< Largest length field accepted */

        public enum PacketType
        {
            PT_ACK = 0x01,
            PT_ACK_LAUNCH_APP_MODULES = 0x02,
            PT_ACK_PC_PATIENT_OPERATION = 0x03,
            PT_ACK_UNIT_INFO = 0x04,
            PT_CALIB_REQ = 0x05,
            PT_DELETE_PROGRAM = 0x06,
            PT_DL_ACK = 0x07,
            PT_DL_TIME = 0x08,
            PT_DOWNLOAD_FILE = 0x09,
            PT_DOWNLOAD_FILE_ACK = 0x0A,
            PT_EXAM_END = 0x0B,
            PT_EXAM_START = 0x0C,
            PT_EX_NACK = 0x0D,
            PT_LAUNCH_APP_MODULES = 0x0E,
            PT_LOAD_APP_KERNEL = 0x0F,
            PT_MULTIPLE_PACKET_END = 0x10,
            PT_MULTIPLE_PACKET_START = 0x11,
            PT_ONE_PACKET = 0x12,
            PT_PATIENT_DETAILS = 0x13,
            PT_PAT_END = 0x14,
            PT_PAT_START = 0x15,
            PT_PC_PATIENT_OPERATION = 0x16,
            PT_PROGRAM_LINE = 0x17,
            PT_QUIT_BOOTSTRAPMODE = 0x18,
            PT_REBOOT = 0x19,
            PT_RESETUNIT = 0x1A,
            PT_SET_ACCEPTABLE_VALUE = 0x1B,
            PT_SET_BOOTSRTAPMODE = 0x1C,
            PT_SET_UNIT = 0x1D,
            PT_SHOW_WAIT_BITMAP = 0x1E,
            PT_TEST_END = 0x1F,
            PT_TEST_START = 0x20,
            PT_TIME = 0x21,
            PT_TODAY_LIST = 0x22,
            PT_TODAY_LIST_ACK = 0x23,
            PT_UNIT_INFO = 0x24,
            PT_UNIT_MODULES = 0x25,
            PT_UNIT_MODULES_ACK = 0x26,
            PT_UPLOAD_ALL_STUFF = 0x27,
            PT_UPLOAD_DATA_VERSION = 0x28,
            PT_UPLOAD_NEW_STUFF = 0x29,
            PT_UPLOAD_NEW_STUFF_END = 0x2A,
            PT_UPLOAD_NEW_STUFF_START = 0x2B,
            PT_VERSION_HISTORY = 0x2C,
            PT_VERSION_HISTORY_ACK = 0x2D
        };

        private enum MM_PacketState { ST_IDLE, ST_TXPACKET, ST_TXACK, ST_SIG1, ST_RXHEADER, ST_RXPACKET, ST_RAW };

        private static MM_PacketState m_state = MM_PacketState.ST_IDLE;
        private static bool m_muteTx;
        private static short m_retries;
        private static int m_timer;
        private static byte[] m_rxBuf;
        private static byte[] m_txBuf = new byte[MAX_LEN + 5];
        private static int m_txLen;
        private static byte[] m_byte = new byte[1];
        private static byte[] m_header = new byte[3];
        private static byte[] m_body = new byte[MAX_LEN];
        private static PacketType m_pktType;
        private static int m_packetLength;

        public event EventHandler<CommsEventArgs> MMPacketEvent;

        public MMPacket()
        {
            OnCommsEvent += CommsEventHandlers;
        }

        /// <summary>
        /// Type of the last packet GetPacket completed.
        /// </summary>
        public PacketType PktType
        {
            get { return m_pktType; }
        }

        /// <summary>
        /// Length field of the last packet GetPacket completed: its payload plus the checksum.
        /// </summary>
        public static int PacketLength
        {
            get { return m_packetLength; }
        }

        public static void ResetPacket()
        {
            m_state = MM_PacketState.ST_IDLE;
            m_retries = 0;
        }

        public bool OpenCommsPort(string port, int baud)
        {
            ResetPacket();
            return OpenPort(port, baud);
        }

        public void CloseCommsPort()
        {
            ResetPacket();
            ClosePort();
        }

        public bool CancelReader()
        {
            ResetPacket();
            return TerminateReader();
        }

        /// <summary>
        /// Sends a frame and completes with COMMS_TX_DONE once the device has acknowledged it.
        /// </summary>
        public bool SendPacket(byte[] buf, short len, PacketType type, int timer)
        {
            if (m_state != MM_PacketState.ST_IDLE)
            {
                return false;
            }
            BuildFrame(buf, len, type);
            m_timer = timer;
            m_retries = 0;
            m_state = MM_PacketState.ST_TXPACKET;
            if (!SendFrame())
            {
                m_state = MM_PacketState.ST_IDLE;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends a frame at once and raises no event; the device's acknowledgement is not read.
        /// </summary>
        public bool SendPacketNoReply(byte[] buf, short len, PacketType type, int timer)
        {
            BuildFrame(buf, len, type);
            return SendSilently(m_txBuf, m_txLen);
        }

        /// <summary>
        /// Receives one frame into buf (payload only, the rest zeroed); completes with
        /// COMMS_RX_DONE, COMMS_RX_TIMEOUT or COMMS_RX_ERROR.
        /// </summary>
        public bool GetPacket(byte[] buf, int timer)
        {
            if (m_state != MM_PacketState.ST_IDLE)
            {
                return false;
            }
            Array.Clear(buf, 0, buf.Length);
            m_rxBuf = buf;
            m_timer = timer;
            m_retries = 0;
            m_state = MM_PacketState.ST_SIG1;
            if (!Receive(m_byte, 0, 1, timer))
            {
                m_state = MM_PacketState.ST_IDLE;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Acknowledges the last packet received. No event; PktType and PacketLength stay.
        /// </summary>
        public bool SendAck()
        {
            return SendSilently(new byte[] { ACK }, 1);
        }

        public bool ReceiveRaw(byte[] buf, int len)
        {
            return ReceiveRaw(buf, len, RX_TIMEOUT);
        }

        /// <summary>
        /// Reads exactly len unframed bytes into buf; completes with COMMS_RX_DONE or
        /// COMMS_RX_TIMEOUT.
        /// </summary>
        public bool ReceiveRaw(byte[] buf, int len, int timer)
        {
            if (m_state != MM_PacketState.ST_IDLE)
            {
                return false;
            }
            m_state = MM_PacketState.ST_RAW;
            if (!Receive(buf, 0, len, timer))
            {
                m_state = MM_PacketState.ST_IDLE;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes unframed bytes at once and raises no event.
        /// </summary>
        public bool SendRaw(byte[] buf, int len)
        {
            return SendSilently(buf, len);
        }

        private void BuildFrame(byte[] buf, short len, PacketType type)
        {
            int packetLen = len + 1;
            m_txBuf[0] = STX;
            m_txBuf[1] = (byte)type;
            m_txBuf[2] = (byte)(packetLen >> 8);
            m_txBuf[3] = (byte)packetLen;
            if (len > 0)
            {
                Array.Copy(buf, 0, m_txBuf, 4, len);
            }
            m_txBuf[4 + len] = CheckSum(m_txBuf, 1, len + 3);
            m_txLen = len + 5;
        }

        public static byte CheckSum(byte[] buf, int offset, int count)
        {
            int sum = 0;
            for (int i = offset; i < offset + count; i++)
            {
                sum += buf[i];
            }
            return (byte)(sum & 0xFF);
        }

        private bool SendFrame()
        {
            try
            {
                return Send(m_txBuf, m_txLen);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A link raises COMMS_TX_DONE from inside Send; these writes are not operations of the
        /// state machine, so that event is dropped.
        /// </summary>
        private bool SendSilently(byte[] buf, int len)
        {
            m_muteTx = true;
            try
            {
                return Send(buf, len);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                m_muteTx = false;
            }
        }

        private void CommsEventHandlers(object sender, CommsEventArgs commsEventArgs)
        {
            Comms.CommsMessageType type = commsEventArgs.CommsMsg;

            if (m_muteTx && type <= Comms.CommsMessageType.COMMS_TX_ABORT)
            {
                return;
            }
            switch (m_state)
            {
                case MM_PacketState.ST_TXPACKET:
                    OnTXPacket(type);
                    break;

                case MM_PacketState.ST_TXACK:
                    OnTXAck(type);
                    break;

                case MM_PacketState.ST_SIG1:
                    OnSig1(type);
                    break;

                case MM_PacketState.ST_RXHEADER:
                    OnRXHeader(type);
                    break;

                case MM_PacketState.ST_RXPACKET:
                    OnRXPacket(type);
                    break;

                case MM_PacketState.ST_RAW:
                    OnRaw(type);
                    break;
            }
        }

        private void OnTXPacket(Comms.CommsMessageType type)
        {
            if (type == Comms.CommsMessageType.COMMS_TX_DONE)
            {
                m_state = MM_PacketState.ST_TXACK;
                if (!Receive(m_byte, 0, 1, m_timer))
                {
                    Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                }
            }
            else
            {
                Quit(type);
            }
        }

        private void OnTXAck(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    if (m_byte[0] == ACK)
                    {
                        Quit(Comms.CommsMessageType.COMMS_TX_DONE);
                    }
                    else if (m_byte[0] == NACK)
                    {
                        // The device refused the frame: resend it while retries remain.
                        if (++m_retries > MAX_RETRIES)
                        {
                            Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                        }
                        else
                        {
                            m_state = MM_PacketState.ST_TXPACKET;
                            if (!SendFrame())
                            {
                                Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                            }
                        }
                    }
                    else if (!Receive(m_byte, 0, 1, m_timer))
                    {
                        Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                    }
                    break;

                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    Quit(Comms.CommsMessageType.COMMS_TX_TIMEOUT);
                    break;

                case Comms.CommsMessageType.COMMS_RX_ABORT:
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                    Quit(Comms.CommsMessageType.COMMS_TX_ABORT);
                    break;

                default:
                    Quit(Comms.CommsMessageType.COMMS_TX_ERROR);
                    break;
            }
        }

        private void OnSig1(Comms.CommsMessageType type)
        {
            if (type != Comms.CommsMessageType.COMMS_RX_DONE)
            {
                Quit(type);
            }
            else if (m_byte[0] == STX)
            {
                m_state = MM_PacketState.ST_RXHEADER;
                ReceiveOrFail(m_header, 3);
            }
            else if (!Receive(m_byte, 0, 1, m_timer))
            {
                Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
            }
        }

        private void OnRXHeader(Comms.CommsMessageType type)
        {
            if (type != Comms.CommsMessageType.COMMS_RX_DONE)
            {
                Quit(type);
                return;
            }
            int len = (m_header[1] << 8) | m_header[2];
            if (len < 1 || len > MAX_LEN)
            {
                RetryRX();
                return;
            }
            m_state = MM_PacketState.ST_RXPACKET;
            ReceiveOrFail(m_body, len);
        }

        private void OnRXPacket(Comms.CommsMessageType type)
        {
            if (type != Comms.CommsMessageType.COMMS_RX_DONE)
            {
                Quit(type);
                return;
            }
            int len = (m_header[1] << 8) | m_header[2];
            int sum = CheckSum(m_header, 0, 3) + CheckSum(m_body, 0, len - 1);
            if ((byte)sum != m_body[len - 1])
            {
                RetryRX();
                return;
            }
            Array.Copy(m_body, 0, m_rxBuf, 0, Math.Min(len - 1, m_rxBuf.Length));
            m_pktType = (PacketType)m_header[0];
            m_packetLength = len;
            Quit(Comms.CommsMessageType.COMMS_RX_DONE);
        }

        private void OnRaw(Comms.CommsMessageType type)
        {
            Quit(type);
        }

        /// <summary>
        /// A corrupt frame is answered with a NACK, and the device's resent frame is read while
        /// retries remain.
        /// </summary>
        private void RetryRX()
        {
            if (++m_retries > MAX_RETRIES)
            {
                Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
                return;
            }
            m_state = MM_PacketState.ST_SIG1;
            SendSilently(new byte[] { NACK }, 1);
            if (!Receive(m_byte, 0, 1, m_timer))
            {
                Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
            }
        }

        private void ReceiveOrFail(byte[] buf, int len)
        {
            if (!Receive(buf, 0, len, BYTE_TIMEOUT))
            {
                Quit(Comms.CommsMessageType.COMMS_RX_ERROR);
            }
        }

        /// <summary>
        /// Every operation ends here: the state goes back to IDLE before the event is raised, so
        /// the handler can start the next operation from inside the callback.
        /// </summary>
        private void Quit(Comms.CommsMessageType type)
        {
            m_state = MM_PacketState.ST_IDLE;
            EventHandler<CommsEventArgs> handler = MMPacketEvent;
            if (handler != null)
            {
                handler(this, new CommsEventArgs(type));
            }
        }
    }
}
