/*
 * Exchanges framed XML messages with an analyzer over a serial link, using the Send and Receive
 * methods of the Comms base class. Each frame is a start byte (0x01, or 0x15 for a negative
 * reply), a five-digit zero-padded decimal length, the XML text and an end byte 0x04. Each Send or
 * Receive result comes back as a Comms event, and CommsEventHandlers passes it to the OnXml
 * handler chosen by m_xmlState; that handler issues the next read or write and moves the state on.
 * Quit ends an exchange by returning to idle and reporting the outcome through OnFSPacketEvent, so
 * callers wait for that event before starting another SendXmlPacket or GetXmlPacket.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Globalization;


namespace Device
{
    /// <summary>
    /// State machine over the Comms transport. All exchange state lives in the fields below, so
    /// only one send or receive can be in progress at a time.
    /// </summary>
    internal class FsXmlPacket : Comms
    {
        #region Constants

        // Commands to the Analyzer
        private const int FLOWSCREEN_MAX_DATA_LEN = 10240;  // 1024 * 10
        /// <summary>
        /// Retry budget shared by RetryRX and RetryTX. The check is a post-increment against this
        /// value, so five resends or negative replies are made (counter values 0 to 4) before the
        /// exchange fails.
        /// </summary>
        private const int FLOWSCREEN_MAX_RETRIES = 5;

        // XML Ack Message
        private const string MULTIPLE_PACKET_ACK = "OK";
        /// <summary>
        /// Text the analyzer sends to confirm our frame, and also the ack this class sends after a
        /// single packet or after the last packet of a multi-packet message.
        /// </summary>
        private const string PACKET_ACK = "complete";
        /// <summary>
        /// Reply text that marks a rejected frame; PacketAck and RetryRX use the same literal "NO"
        /// to choose the 0x15 start byte.
        /// </summary>
        private const string PACKET_NACK = "NO";

        private const int EOF = 0x04;
        private const int SOF = 0x01;
        private const int NACK = 0x15;

        private const char ascii_EOF = (char)EOF;
        private const char ascii_SOF = (char)SOF;
        private const char ascii_NACK = (char)NACK;

        /// <summary>
        /// Timeout passed to every follow-up Receive; only the first byte read in GetXmlPacket uses
        /// the caller's own value.
        /// </summary>
        private const int TIMER = 1000;

        #endregion

        #region State Variables

        /// <summary>
        /// Current step of the exchange. The event handler dispatches on it, and Quit resets it to
        /// idle.
        /// </summary>
        private FlowScreen_PacketState m_xmlState;

        /// <summary>
        /// Caller's buffer from GetXmlPacket. It receives a copy of the XML body and must be at
        /// least as long as the announced length.
        /// </summary>
        private byte[] m_XmlBuf;
        /// <summary>
        /// Shared receive buffer. Single-byte reads land at index 0, the five length digits at 0 to
        /// 4, and the body from offset 5, which is why announced lengths are capped at
        /// FLOWSCREEN_MAX_DATA_LEN - 5.
        /// </summary>
        private byte[] m_FsBuf = new byte[FLOWSCREEN_MAX_DATA_LEN];
        /// <summary>
        /// Bytes of the most recently framed outgoing message, from either SendXmlPacket or
        /// PacketAck; RetryTX resends whatever it holds.
        /// </summary>
        private byte[] m_buf;
        /// <summary>
        /// Body length parsed from the five digits. Int16 limits it to 32767, so larger digit
        /// strings fail to parse.
        /// </summary>
        private Int16 m_XmlLen;
        /// <summary>
        /// Decides what OnXmlAck and OnXmlTXPacket do with the byte that follows a packet.
        /// </summary>
        private AckType m_eAck;

        /// <summary>
        /// Set to zero in GetXmlPacket and raised by each RetryRX or RetryTX call.
        /// </summary>
        private Int16 m_xmlRetries;
        /// <summary>
        /// Header values of the current packet, filled from reader.TPC, PC and FID. They are echoed
        /// in every PacketAck; the code treats PC as a zero-based index that runs up to TPC - 1.
        /// </summary>
        private Int16 m_nTPC;
        private Int16 m_nPC;
        private Int16 m_nFID;
        /// <summary>
        /// Length of m_multiPktString so far. Each packet's text is inserted at this index, which
        /// amounts to appending it.
        /// </summary>
        private int m_nOldLength;

        /// <summary>
        /// Text of a message that arrives spread over several packets.
        /// </summary>
        private string m_multiPktString = "";
        /// <summary>
        /// Set by RetryRX after it has already issued a read, so the TX_DONE of its NACK frame
        /// arriving in SIG1 does not start a second read.
        /// </summary>
        private bool m_rxRetry;

        /// <summary>
        /// Text of the packet just received, passed from OnXmlRXPacket to SinglePacket and
        /// MultiplePackets.
        /// </summary>
        private string dataString;

        #endregion

        /// <summary>
        /// Parser that holds the header fields, the ack text, patient records and device details
        /// taken from received XML.
        /// </summary>
        private FsXmlReader reader = new FsXmlReader();

        public FsXmlReader ReaderObj
        {
            get { return reader; }
        }

        public FsXmlPacket()
        {
            // Every Comms completion event is routed through CommsEventHandlers.
            OnCommsEvent += new System.EventHandler<CommsEventArgs>(CommsEventHandlers);
        }

        // State enumeration

        private enum FlowScreen_PacketState
        {
            /// <summary>
            /// No exchange in progress; the public methods start one only from this state.
            /// </summary>
            ST_FLOWSCREEN_IDLE,
            /// <summary>
            /// Waiting for the first byte of a frame. A TX_DONE can also arrive here, after a
            /// resend or after an "OK" ack.
            /// </summary>
            ST_FLOWSCREEN_SIG1,
            ST_FLOWSCREEN_RXLEN,
            ST_FLOWSCREEN_RXPACKET,
            /// <summary>
            /// The analyzer has replied to our frame; waiting for its end byte to finish the
            /// exchange or resend.
            /// </summary>
            ST_FLOWSCREEN_TXPACKET,
            /// <summary>
            /// The final "complete" ack is being sent; its TX_DONE ends the receive as a success.
            /// </summary>
            ST_FLOWSCREEN_ACKING,
            /// <summary>
            /// Waiting for the end byte of a received packet before an ack is sent.
            /// </summary>
            ST_FLOWSCREEN_ACK,
            /// <summary>
            /// The frame from SendXmlPacket is being sent.
            /// </summary>
            ST_FLOWSCREEN_SENDING
        }

        private enum AckType
        {
            /// <summary>
            /// Single or final packet, or a confirmed reply; the next end byte completes the
            /// exchange.
            /// </summary>
            FS_ACK,
            /// <summary>
            /// The analyzer answered "NO"; the next byte triggers a resend.
            /// </summary>
            FS_NACK,
            /// <summary>
            /// Intermediate packet; answer "OK" and wait for the next packet.
            /// </summary>
            FS_MULTIPLE_ACK
        }


        #region Event handling for Flowscreen Packet Events

        /// <summary>
        /// Receives the outcome passed to Quit: TX_DONE, RX_DONE, or an error or timeout type.
        /// </summary>
        public delegate void FSPacketEventHandler(Comms.CommsMessageType type);

        /// <summary>
        /// Receives the results string built by AddToDatabase.
        /// </summary>
        public delegate void DataEventHandler(String data);
        #endregion

        #region Public methods

        public event FSPacketEventHandler OnFSPacketEvent;
        public event DataEventHandler OnFSDataEvent;

        private void CommsEventHandlers(object sender, CommsEventArgs commsEventArgs)
        {
            CommsMessageType type = commsEventArgs.CommsMsg;

            // Events that arrive while idle are dropped, so a completion that comes after Quit has
            // no effect.
            switch (m_xmlState)
            {
                case FlowScreen_PacketState.ST_FLOWSCREEN_SIG1:
                    OnXmlSig1(type);
                    break;
                case FlowScreen_PacketState.ST_FLOWSCREEN_RXLEN:
                    OnXmlLength(type);
                    break;
                case FlowScreen_PacketState.ST_FLOWSCREEN_RXPACKET:
                    OnXmlRXPacket(type);
                    break;
                case FlowScreen_PacketState.ST_FLOWSCREEN_TXPACKET:
                    OnXmlTXPacket(type);
                    break;
                case FlowScreen_PacketState.ST_FLOWSCREEN_ACKING:
                    OnXmlAcking(type);
                    break;
                case FlowScreen_PacketState.ST_FLOWSCREEN_ACK:
                    OnXmlAck(type);
                    break;
                case FlowScreen_PacketState.ST_FLOWSCREEN_SENDING:
                    OnXmlSendComplete(type);
                    break;
                case FlowScreen_PacketState.ST_FLOWSCREEN_IDLE:
                default:
                    break;
            }
        }

        /// <summary>
        /// XML Functions
        /// </summary>
        public bool SendXmlPacket(String strBuf, int len)
        {
            // Frames strBuf and starts sending it. Returns true only if the send was accepted; the
            // final outcome arrives later through OnFSPacketEvent by way of OnXmlSendComplete.
            // Returns false if an exchange is already running or the frame is too long.
            String sLength;
            ASCIIEncoding ascii;
            bool b = false;

            if (m_xmlState == FlowScreen_PacketState.ST_FLOWSCREEN_IDLE)
            {
                // The length field counts only the XML text; for example, len 42 gives "00042".
                sLength = len.ToString("D5", CultureInfo.InvariantCulture);
                // The end byte is inserted at index len, then the digits and the start byte go in
                // front; each insert at 0 shifts the text right. For example, "<a/>" with len 4
                // becomes 0x01, "00004", "<a/>", 0x04.
                strBuf = strBuf.Insert(len, ascii_EOF.ToString(CultureInfo.InvariantCulture));
                strBuf = strBuf.Insert(0, sLength);
                strBuf = strBuf.Insert(0, ascii_SOF.ToString(CultureInfo.InvariantCulture));

                // Checked on the whole frame. With strBuf exactly len long, text over 10233
                // characters is refused and the state stays idle.
                if (strBuf.Length> FLOWSCREEN_MAX_DATA_LEN)
                {
                    return false;
                }

                // Set before Send so that the TX_DONE event reaches the SENDING handler.
                m_xmlState = FlowScreen_PacketState.ST_FLOWSCREEN_SENDING;
                m_buf = new byte[strBuf.Length];

                ascii = new ASCIIEncoding();
                ascii.GetBytes(strBuf, 0, strBuf.Length, m_buf, 0);

                try
                {
                    b = base.Send(m_buf, m_buf.Length);
                    if (!b)
                    {
                        // A refused Send returns to idle without raising OnFSPacketEvent, so the
                        // false return is the only signal.
                        m_xmlState = FlowScreen_PacketState.ST_FLOWSCREEN_IDLE;
                    }
                }
                catch (ArgumentNullException)
                {
                    // Exceptions end the exchange through Quit, so subscribers see TX_ERROR and
                    // the method returns false.
                    Quit(CommsMessageType.COMMS_TX_ERROR);
                }
                catch (ArgumentOutOfRangeException)
                {
                    Quit(CommsMessageType.COMMS_TX_ERROR);
                }
                catch (ArgumentException)
                {
                    Quit(CommsMessageType.COMMS_TX_ERROR);
                }

            }

            return b;
        }

        private void OnXmlSendComplete(CommsMessageType type)
        {
            // Any event other than TX_DONE while sending is reported as a transmit error.
            switch (type)
            {
                case CommsMessageType.COMMS_TX_DONE:
                    Quit(CommsMessageType.COMMS_TX_DONE);
                    break;
                default:
                    Quit(CommsMessageType.COMMS_TX_ERROR);
                    break;
            }
        }

        public bool GetXmlPacket(byte[] buf, int timer)
        {
            // Starts receiving a frame into buf by reading its first byte with the caller's
            // timeout. Returns false if an exchange is already running or the read could not
            // start.
            bool b = false;

            if (m_xmlState == FlowScreen_PacketState.ST_FLOWSCREEN_IDLE)
            {
                m_xmlState = FlowScreen_PacketState.ST_FLOWSCREEN_SIG1;
                m_xmlRetries = 0;

                // Kept for OnXmlRXPacket, so buf must stay in use until the exchange ends.
                m_XmlBuf = buf;
                try
                {
                    b= base.Receive(m_FsBuf, 0, 1, timer);
                }
                catch (System.OutOfMemoryException)
                {
                    b = false;
                }
                if (!b)
                {
                    m_xmlState = FlowScreen_PacketState.ST_FLOWSCREEN_IDLE;
                }
            }

            return b;
        }

        private void OnXmlSig1(CommsMessageType type)
        {
            // Handles the first byte of a frame. SOF leads to reading the five length digits; NACK
            // means the analyzer rejected our last frame, so it is resent; any other byte fails as
            // a transmit error.
            switch (type)
            {
                case CommsMessageType.COMMS_RX_DONE:
                    if (m_FsBuf[0] == SOF)
                    {
                        m_xmlState = FlowScreen_PacketState.ST_FLOWSCREEN_RXLEN;
                        try
                        {
                            if (base.Receive(m_FsBuf, 0, 5, TIMER) == false)
                            {
                                Quit(CommsMessageType.COMMS_RX_ERROR);
                            }
                        }
                        catch (System.OutOfMemoryException)
                        {
                            Quit(CommsMessageType.COMMS_RX_ERROR);
                        }
                    }
                    else if (m_FsBuf[0] == NACK)
                    {
                        RetryTX();
                    }
                    else
                    {
                        Quit(CommsMessageType.COMMS_TX_ERROR);
                    }
                    break;
                // A damaged read is answered with a NACK frame and a fresh read, within the retry
                // budget.
                case CommsMessageType.COMMS_RX_ERROR:
                    RetryRX();
                    break;
                case CommsMessageType.COMMS_RX_TIMEOUT:
                    Quit(type);
                    break;
                // Here TX_DONE follows a resend from RetryTX or an "OK" ack from OnXmlAck, and it
                // starts the read for the next first byte. After RetryRX that read is already
                // pending, so only the flag is cleared.
                case CommsMessageType.COMMS_TX_DONE:
                    if (!m_rxRetry)
                    {
                        try
                        {
                            if (base.Receive(m_FsBuf, 0, 1, TIMER) == false)
                            {
                                Quit(CommsMessageType.COMMS_RX_ERROR);
                            }
                        }
                        catch (System.OutOfMemoryException)
                        {
                            Quit(CommsMessageType.COMMS_RX_ERROR);
                        }
                    }
                    else
                    {
                        m_rxRetry = false;
                    }
                    break;
                default:
                    Quit(CommsMessageType.COMMS_RX_ERROR);
                    break;
            }
        }

        private void OnXmlLength(CommsMessageType type)
        {
            string temp;

            switch (type)
            {
                case CommsMessageType.COMMS_RX_DONE:
                    // The whole buffer is converted, but only the first five characters are
                    // parsed; for example, "00128" gives 128. Non-digit or too-short text becomes
                    // a receive error.
                    temp = CommsUtilities.ConvertToString(m_FsBuf, 0, m_FsBuf.Length);
                    try
                    {
                        m_XmlLen = Int16.Parse(temp.Substring(0, 5), CultureInfo.InvariantCulture);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        Quit(CommsMessageType.COMMS_RX_ERROR);
                        return;
                    }
                    catch (ArgumentNullException)
                    {
                        Quit(CommsMessageType.COMMS_RX_ERROR);
                        return;
                    }
                    catch (FormatException)
                    {
                        Quit(CommsMessageType.COMMS_RX_ERROR);
                        return;
                    }
                    catch (OverflowException)
                    {
                        Quit(CommsMessageType.COMMS_RX_ERROR);
                        return;
                    }

                    // The body must fit after offset 5 in m_FsBuf (at most 10235 bytes) and must
                    // fit in the caller's buffer; a length of zero passes.
                    if (m_XmlLen < 0 || m_XmlLen > FLOWSCREEN_MAX_DATA_LEN - 5 ||
                        m_XmlBuf == null || m_XmlLen > m_XmlBuf.Length)
                    {
                        Quit(CommsMessageType.COMMS_RX_ERROR);
                        return;
                    }

                    m_xmlState = FlowScreen_PacketState.ST_FLOWSCREEN_RXPACKET;
                    try
                    {
                        // The body is read from offset 5, after the length digits that occupy
                        // indexes 0 to 4.
                        if (base.Receive(m_FsBuf, 5, m_XmlLen, TIMER) == false)
                        {
                            Quit(CommsMessageType.COMMS_RX_ERROR);
                        }
                    }
                    catch (System.OutOfMemoryException)
                    {
                        Quit(CommsMessageType.COMMS_RX_ERROR);
                    }
                    break;
                case CommsMessageType.COMMS_RX_ERROR:
                    RetryRX();
                    break;

                case CommsMessageType.COMMS_RX_TIMEOUT:
                default:
                    Quit(CommsMessageType.COMMS_RX_ERROR);
                    break;
            }
        }

        /// <summary>
        /// Copies the body out, reads its header, then takes the single-packet or multi-packet
        /// path; both paths then read the trailing end byte.
        /// </summary>
        private void OnXmlRXPacket(CommsMessageType type)
        {
            switch (type)
            {
                case CommsMessageType.COMMS_RX_DONE:
                    if (m_XmlLen <= FLOWSCREEN_MAX_DATA_LEN)
                    {

                        if (!CommsUtilities.CopyArray(m_FsBuf, 5, m_XmlBuf, 0, m_XmlLen))
                        {
                            Quit(CommsMessageType.COMMS_RX_ERROR);
                        }
                    }

                    // The caller's buffer may be longer than the body and hold older bytes, so the
                    // string is cut to m_XmlLen.
                    dataString = CommsUtilities.ConvertToString(m_XmlBuf, 0, m_XmlBuf.Length);
                    if (dataString.Length > m_XmlLen)
                    {
                        try
                        {
                            dataString = dataString.Remove(m_XmlLen);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            Quit(CommsMessageType.COMMS_RX_ERROR);
                        }
                    }

                    // Escape characters (0x1B) become spaces before parsing.
                    dataString = dataString.Replace((char)0x1B, ' ');
                    reader.XmlPacketInfo(dataString);

                    try
                    {
                        // TPC, FID and PC must each parse as Int16; a missing or malformed value
                        // ends the exchange.
                        m_nTPC = Int16.Parse(reader.TPC, NumberFormatInfo.InvariantInfo);
                        m_nFID = Int16.Parse(reader.FID, NumberFormatInfo.InvariantInfo);
                        m_nPC = Int16.Parse(reader.PC, NumberFormatInfo.InvariantInfo);
                    }
                    catch (ArgumentNullException)
                    {
                        Quit(CommsMessageType.COMMS_RX_ERROR);
                        return;
                    }
                    catch (FormatException)
                    {
                        Quit(CommsMessageType.COMMS_RX_ERROR);
                        return;
                    }
                    catch (OverflowException)
                    {
                        Quit(CommsMessageType.COMMS_RX_ERROR);
                        return;
                    }

                    // A total above 1 means the message arrives in several packets.
                    if (m_nTPC > 1)
                    {
                        MultiplePackets();
                        break;
                    }

                    SinglePacket();
                    break;
                case CommsMessageType.COMMS_RX_ERROR:
                    RetryRX();
                    break;
                case CommsMessageType.COMMS_RX_TIMEOUT:
                default:
                    Quit(CommsMessageType.COMMS_RX_ERROR);
                    break;
            }
        }

        private void OnXmlAck(CommsMessageType type)
        {
            string strMessage;

            // After a received packet, expects the end byte 0x04, then sends "complete" (single or
            // final packet) or "OK" (intermediate packet). Any other byte or event fails the
            // receive.
            switch (type)
            {
                case CommsMessageType.COMMS_RX_DONE:
                    switch (m_eAck)
                    {
                        case AckType.FS_ACK:
                            if (EOF == (int)m_FsBuf[0])
                            {
                                // The state is set before PacketAck because a failed send inside
                                // it calls Quit, and the idle state that Quit sets must not be
                                // overwritten.
                                m_xmlState = FlowScreen_PacketState.ST_FLOWSCREEN_ACKING;

                                strMessage = PACKET_ACK;

                                PacketAck(m_nFID, m_nTPC, m_nPC, strMessage);
                            }
                            else
                            {
                                Quit(CommsMessageType.COMMS_RX_ERROR);
                            }
                            break;
                        case AckType.FS_MULTIPLE_ACK:
                            if (EOF == (int)m_FsBuf[0])
                            {
                                // Back to SIG1, where the TX_DONE of this "OK" ack issues the read
                                // for the next packet's first byte.
                                m_xmlState = FlowScreen_PacketState.ST_FLOWSCREEN_SIG1;

                                strMessage = MULTIPLE_PACKET_ACK;

                                PacketAck(m_nFID, m_nTPC, m_nPC, strMessage);
                            }
                            else
                            {
                                Quit(CommsMessageType.COMMS_RX_ERROR);
                            }
                            break;
                        case AckType.FS_NACK:
                        default:
                            Quit(CommsMessageType.COMMS_RX_ERROR);
                            break;
                    }
                    break;
                default:
                    Quit(CommsMessageType.COMMS_RX_ERROR);
                    break;
            }
        }

        private void OnXmlAcking(CommsMessageType type)
        {
            // The final ack has gone out, so the whole receive is reported as RX_DONE.
            switch (type)
            {
                case CommsMessageType.COMMS_TX_DONE:
                    Quit(CommsMessageType.COMMS_RX_DONE);
                    break;
                default:
                    Quit(CommsMessageType.COMMS_RX_ERROR);
                    break;
            }
        }

        private void OnXmlTXPacket(CommsMessageType type)
        {
            // Handles the end byte of the analyzer's reply to our frame; the TX_DONE case does
            // nothing. With FS_ACK, byte 0x04 completes the send as TX_DONE; with FS_NACK, the
            // frame in m_buf is resent.
            switch (type)
            {
                case CommsMessageType.COMMS_TX_DONE:
                    break;
                case CommsMessageType.COMMS_RX_DONE:
                    switch (m_eAck)
                    {
                        case AckType.FS_ACK:
                            if (EOF == (int)m_FsBuf[0])
                            {
                                Quit(CommsMessageType.COMMS_TX_DONE);
                            }
                            else
                            {
                                Quit(CommsMessageType.COMMS_TX_ERROR);
                            }
                            break;
                        case AckType.FS_NACK:
                            RetryTX();
                            break;
                        default:
                            break;
                    }

                    break;
                default:
                    Quit(CommsMessageType.COMMS_RX_ERROR);
                    break;
            }
        }

        private void RetryRX()
        {
            string strMessage;

            // Sends a NACK frame that carries the last header values, returns to SIG1 and reads a
            // fresh first byte. Once the budget is spent, or the read cannot start, the receive
            // fails.
            if (m_xmlRetries++ < FLOWSCREEN_MAX_RETRIES)
            {
                strMessage = "NO";
                PacketAck(m_nFID, m_nTPC, m_nPC, strMessage);
                // PacketAck sets idle through Quit when its send fails; returning here keeps the
                // exchange ended.
                if (m_xmlState == FlowScreen_PacketState.ST_FLOWSCREEN_IDLE)
                {
                    return;
                }
                m_xmlState = FlowScreen_PacketState.ST_FLOWSCREEN_SIG1;
                m_rxRetry = true;

                try
                {
                    // A read that starts returns here; otherwise control falls through to the
                    // final Quit.
                    if (base.Receive(m_FsBuf, 0, 1, TIMER) == true)
                    {
                        return;
                    }
                }
                catch (System.OutOfMemoryException)
                {
                    Quit(CommsMessageType.COMMS_RX_ERROR);
                }
            }

            Quit(CommsMessageType.COMMS_RX_ERROR);
        }

        private void RetryTX()
        {
            // Resends m_buf and waits in SIG1 for the reply's first byte, which the TX_DONE
            // handled there requests. Past the budget the send fails as TX_ERROR.
            if (m_xmlRetries++ < FLOWSCREEN_MAX_RETRIES)
            {
                m_xmlState = FlowScreen_PacketState.ST_FLOWSCREEN_SIG1;
                try
                {
                    if (Send(m_buf, m_buf.Length) == false)
                    {
                        Quit(CommsMessageType.COMMS_TX_ERROR);
                    }
                }
                catch (ArgumentNullException)
                {
                    Quit(CommsMessageType.COMMS_TX_ERROR);
                }
                catch (ArgumentOutOfRangeException)
                {
                    Quit(CommsMessageType.COMMS_TX_ERROR);
                }
                catch (ArgumentException)
                {
                    Quit(CommsMessageType.COMMS_TX_ERROR);
                }
            }
            else
            {
                Quit(CommsMessageType.COMMS_TX_ERROR);
            }
        }

        private void Quit(CommsMessageType type)
        {
            // Idle is set before the event is raised, so subscribers can start a new exchange from
            // inside their handler.
            m_xmlState = FlowScreen_PacketState.ST_FLOWSCREEN_IDLE;

            if (OnFSPacketEvent != null)
            {
                OnFSPacketEvent(type);
            }
        }

        public bool OpenCommsPort(string port, int baud)
        {
            // Thin wrappers over the port methods of the base class.
            return OpenPort(port, baud);
        }

        public void CloseCommsPort()
        {
            ClosePort();
        }

        private void PacketAck(Int16 FID, Int16 TPC, Int16 PC, string strMessage)
        {
            String strBuf;
            String sLength;
            int iLen;

            ASCIIEncoding ascii;

            // Builds the ack XML from the header values and the message text, frames it the way
            // SendXmlPacket does and sends it; the frame replaces m_buf. The message "NO" gets the
            // 0x15 start byte so the analyzer reads it as a negative reply, and every other
            // message gets 0x01.
            FsXmlWriter writer = new FsXmlWriter();
            strBuf = writer.XmlAck(FID.ToString(CultureInfo.InvariantCulture), TPC.ToString(CultureInfo.InvariantCulture), PC.ToString(CultureInfo.InvariantCulture), strMessage);

            iLen = strBuf.Length;
            sLength = iLen.ToString("D5", CultureInfo.InvariantCulture);  // returns decimal number formatted as 5 char string

            if (strMessage == "NO")
            {
                strBuf = strBuf.Insert(iLen, ascii_EOF.ToString(CultureInfo.InvariantCulture));
                strBuf = strBuf.Insert(0, sLength);
                strBuf = strBuf.Insert(0, ascii_NACK.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                strBuf = strBuf.Insert(iLen, ascii_EOF.ToString(CultureInfo.InvariantCulture));
                strBuf = strBuf.Insert(0, sLength);
                strBuf = strBuf.Insert(0, ascii_SOF.ToString(CultureInfo.InvariantCulture));
            }

            m_buf = new byte[strBuf.Length];
            // Translate the passed message into ASCII and store it as a Byte array.
            ascii = new ASCIIEncoding();
            ascii.GetBytes(strBuf, 0, strBuf.Length, m_buf, 0);

            try
            {
                if (Send(m_buf, m_buf.Length) == false)
                {
                    Quit(CommsMessageType.COMMS_TX_ERROR);
                }
            }
            catch (ArgumentNullException)
            {
                Quit(CommsMessageType.COMMS_TX_ERROR);
            }
            catch (ArgumentOutOfRangeException)
            {
                Quit(CommsMessageType.COMMS_TX_ERROR);
            }
            catch (ArgumentException)
            {
                Quit(CommsMessageType.COMMS_TX_ERROR);
            }
        }

        private void MultiplePackets()
        {
            // Joins packet texts so the result has one opening tag and one closing "</Packet>".
            // For example, with "<Packet>A</Packet>", "<Packet>B</Packet>" and
            // "<Packet>C</Packet>", the first keeps "<Packet>A" (length 9), the middle adds "B"
            // (10), and the last adds "C</Packet>", giving "<Packet>ABC</Packet>".
            if (m_nPC == (m_nTPC - 1))
            {
                // Final Packet:  Change the value of 'data' so everything following the first '>' is saved in m_multiPktString
                dataString = dataString.Remove(0, dataString.IndexOf(">") + 1);
                // The final packet keeps its closing tag, so the assembled text becomes complete
                // XML.
                m_multiPktString = m_multiPktString.Insert(m_nOldLength, dataString);
                m_multiPktString = m_multiPktString.Replace((char)0x1B, ' ');
                // Only the final packet triggers parsing; earlier packets are just stored.
                reader.XmlPacketReader(m_multiPktString);

                // The final packet is answered with "complete" after its end byte; the other
                // branches answer "OK".
                m_eAck = AckType.FS_ACK;
                m_xmlState = FlowScreen_PacketState.ST_FLOWSCREEN_ACK;

                try
                {
                    if (base.Receive(m_FsBuf, 0, 1, TIMER) == false)
                    {
                        Quit(CommsMessageType.COMMS_RX_ERROR);
                    }
                }
                catch (System.OutOfMemoryException)
                {
                    Quit(CommsMessageType.COMMS_RX_ERROR);
                }
                return;
            }
            else if (m_nPC == 0)
            {
                // First Packet:  find off position of '</Packet>' and read everything before it into m_multiPktString
                int index = dataString.IndexOf("</Packet>");
                // If "</Packet>" is not found, IndexOf returns -1 and the exchange ends with an
                // error.
                if (index < 0)
                {
                    Quit(CommsMessageType.COMMS_RX_ERROR);
                    return;
                }
                m_multiPktString = dataString.Substring(0, index);
                m_nOldLength = index;
                m_eAck = AckType.FS_MULTIPLE_ACK;
                m_xmlState = FlowScreen_PacketState.ST_FLOWSCREEN_ACK;

                try
                {
                    if (base.Receive(m_FsBuf, 0, 1, TIMER) == false)
                    {
                        Quit(CommsMessageType.COMMS_RX_ERROR);
                    }
                }
                catch (System.OutOfMemoryException)
                {
                    Quit(CommsMessageType.COMMS_RX_ERROR);
                }
                return;
            }
            else
            {
                // Other Packets:  Change the value of 'data' so everything following the first '>' is saved in m_multiPktString
                dataString = dataString.Remove(0, dataString.IndexOf(">") + 1);

                int index = dataString.IndexOf("</Packet>");
                if (index < 0)
                {
                    Quit(CommsMessageType.COMMS_RX_ERROR);
                    return;
                }
                m_multiPktString = m_multiPktString.Insert(m_nOldLength, dataString.Substring(0, index));
                m_nOldLength += index;
                m_eAck = AckType.FS_MULTIPLE_ACK;
                m_xmlState = FlowScreen_PacketState.ST_FLOWSCREEN_ACK;

                try
                {
                    if (base.Receive(m_FsBuf, 0, 1, TIMER) == false)
                    {
                        Quit(CommsMessageType.COMMS_RX_ERROR);
                    }
                }
                catch (System.OutOfMemoryException)
                {
                    Quit(CommsMessageType.COMMS_RX_ERROR);
                }
                return;
            }
        }

        private void SinglePacket()
        {
            // If the packet is the analyzer's reply to our frame, its ack text picks FS_ACK
            // ("complete") or FS_NACK ("NO") and the state becomes TXPACKET. Otherwise the packet
            // is data: it is parsed now and acked with "complete" once its end byte arrives.
            if (reader.Ack == PACKET_ACK)  // When Flowscreen sends 'complete', must wait for TX to complete, then move back to idle
            {
                m_eAck = AckType.FS_ACK;
                m_xmlState = FlowScreen_PacketState.ST_FLOWSCREEN_TXPACKET;
                // Clearing reader.Ack keeps the same reply text from matching again on a later
                // packet.
                reader.Ack = null;
            }
            else if (reader.Ack == PACKET_NACK)  // When Flowscreen returns NACK move back to idle after TX
            {
                m_eAck = AckType.FS_NACK;
                m_xmlState = FlowScreen_PacketState.ST_FLOWSCREEN_TXPACKET;
                reader.Ack = null;
            }
            else  // Flowscreen sent an xml, acknowledge it.
            {
                m_eAck = AckType.FS_ACK;
                m_xmlState = FlowScreen_PacketState.ST_FLOWSCREEN_ACK;
                dataString = dataString.Replace((char)0x1B, ' ');

                try
                {
                    reader.XmlPacketReader(dataString);
                }
                catch (ArgumentOutOfRangeException)
                {
                    Quit(CommsMessageType.COMMS_RX_ERROR);
                }
            }

            try
            {
                // Reads the end byte, whichever state was chosen above.
                if (base.Receive(m_FsBuf, 0, 1, TIMER) == false)
                {
                    Quit(CommsMessageType.COMMS_RX_ERROR);
                }
            }
            catch (System.OutOfMemoryException)
            {
                Quit(CommsMessageType.COMMS_RX_ERROR);
            }

            return;
        }

        public void AddToDatabase(bool bIsLive)
        {
            // Builds a results string from the reader's current patient with XmlResultsWriter and
            // passes bIsLive through. It hands the string to OnFSDataEvent subscribers, then
            // clears that patient so the next result starts empty.
            XmlResultsWriter writer = new XmlResultsWriter();
            string data = writer.XMLResults(reader.m_patient, bIsLive);
            if (OnFSDataEvent != null)
            {
                OnFSDataEvent(data);
            }

            reader.m_patient.Clear();
            reader.m_patient.EmptyPatient();
        }

        public PatientData GetPatient(int index)
        {
            // Casts the stored entry to PatientData.
            return (PatientData)reader.patientData[index];
        }

        public int PatientCount()
        {
            return reader.patientData.Count;
        }

        public void PatientListClear()
        {
            reader.patientData.Clear();
        }

        public void ClearPatients()
        {
            reader.ClearAllPatients();
        }

        public string DeviceID()
        {
            // Returns values the reader stored while parsing received packets.
            return reader.DeviceID;
        }

        public string FirmwareVersion()
        {
            return reader.SoftwareRelease;
        }

        #endregion

    }
}
