/*
 * Carries the CommsLink calls to a device on a remote client by turning each one into a request
 * packet on a single virtual channel and waiting for the client's response. OpenPort and
 * ClearOutBuffer create the channel object on first use. Send, Receive, ClosePort and
 * TerminateReader send nothing until OpenPort has opened both the channel and the port. Receive
 * returns at once while a background ReadData pulls bytes into ClientAppNetPkt.RxBuffer with
 * buffered read requests. ReadData then takes the bytes through CitrixLink.Read and reports the
 * outcome as a comms event.
 */
using System;
using System.Text;
using System.Threading;

namespace Device
{
    /// <summary>
    /// The remote desktop counterpart of CitrixLink: the device hangs on the client machine and is
    /// reached through a terminal services virtual channel (ClientAppNetPkt over Wtsapi32.dll),
    /// speaking the ClientNetPacket protocol with the client's plug-in. Outside a terminal server
    /// session OpenVC fails, and so does OpenPort.
    /// </summary>
    internal class TerminalServerLink : CommsLink
    {
        private const string VC_CHAN_SPIRO = "SPIRO";   /**< Virtual channel names are at most 7 characters */
        private const uint REQUEST_TIMEOUT = 1000;

        /// <summary>
        /// Stays null until OpenPort or ClearOutBuffer first runs, and IsOpen counts null as
        /// closed.
        /// </summary>
        private ClientAppNetPkt m_appNetPkt;

        public override bool OpenPort(string port, int baud_rate)
        {
            if (m_appNetPkt == null)
                m_appNetPkt = new ClientAppNetPkt(VC_CHAN_SPIRO);

            if (IsOpen())
                return true;

            // The port request can only go out once the channel is open, so a failed channel
            // leaves the port closed.
            if (m_appNetPkt.OpenVC() != ClientAppNetPkt.ANP_STATUS.ANP_K_SUCCESS)
                return false;

            // The client opens the same device the USB link opens locally.
            byte[] portName = Encoding.ASCII.GetBytes("\\\\.\\mmusb-0");
            m_appNetPkt.RequestPkt.SetOpcode(ClientNetPacket.NPTypeOpCode.OC_REQ_OPEN_PORT);
            m_appNetPkt.RequestPkt.AddSegment(ClientNetPacket.NPTypeSegCode.SC_PORT_NAME, portName, portName.Length);
            // A delivered request is not enough: the client must also answer with a success status
            // segment.
            return Request(REQUEST_TIMEOUT) && StatusIsSuccess();
        }

        public override bool IsOpen()
        {
            return (m_appNetPkt != null) && m_appNetPkt.IsPortOpen();
        }

        public override void ClosePort()
        {
            if (IsOpen())
            {
                m_appNetPkt.RequestPkt.SetOpcode(ClientNetPacket.NPTypeOpCode.OC_REQ_CLOSE_PORT);
                // The close request's result is ignored, so the channel is closed even when the
                // client does not answer.
                Request(REQUEST_TIMEOUT);
                m_appNetPkt.CloseVC();
            }
        }

        public override bool Send(byte[] buffer, int len)
        {
            if (!IsOpen())
                return false;

            m_appNetPkt.RequestPkt.SetOpcode(ClientNetPacket.NPTypeOpCode.OC_REQ_DATA_WRITE);
            m_appNetPkt.RequestPkt.AddSegment(ClientNetPacket.NPTypeSegCode.SC_DATA_BLOCK, buffer, len);
            if (!Request(REQUEST_TIMEOUT))
                return false;
            OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_TX_DONE));
            return true;
        }

        public override bool Receive(byte[] buf, int OffSet, int len, int timer)
        {
            if (!IsOpen())
                return false;

            // The read runs on a background thread, so true here only means the read was started;
            // its result arrives as a comms event.
            Thread reader = new Thread(() => ReadData(new ReadBuffer(buf, OffSet, len, timer)));
            reader.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            reader.IsBackground = true;
            reader.Start();
            return true;
        }

        /// <summary>
        /// Asks the client for the bytes still missing until the buffer holds len of them or the
        /// timer runs out; ends in exactly one RX event.
        /// </summary>
        private void ReadData(ReadBuffer readBuffer)
        {
            // A negative timer means no deadline, taken as int.MaxValue milliseconds.
            DateTime end = DateTime.Now.AddMilliseconds(readBuffer.tmp_timer < 0 ? int.MaxValue : readBuffer.tmp_timer);
            // Locking the packet object keeps two ReadData threads from building requests in the
            // same packet at once.
            lock (m_appNetPkt)
            {
                while (ClientAppNetPkt.RxBuffer.Count < readBuffer.tmp_len && DateTime.Now < end)
                {
                    m_appNetPkt.RequestPkt.SetOpcode(ClientNetPacket.NPTypeOpCode.OC_REQ_DATA_READ_BUFFERED);
                    // Asks only for the shortfall: with len 10 and 4 bytes already buffered, the
                    // segment carries 6.
                    byte[] size = BitConverter.GetBytes(readBuffer.tmp_len - ClientAppNetPkt.RxBuffer.Count);
                    m_appNetPkt.RequestPkt.AddSegment(ClientNetPacket.NPTypeSegCode.SC_DATASIZE, size, size.Length);
                    // A negative timer is sent as 0, both in this segment and as the request's own
                    // timeout.
                    byte[] timeout = BitConverter.GetBytes(Math.Max(readBuffer.tmp_timer, 0));
                    m_appNetPkt.RequestPkt.AddSegment(ClientNetPacket.NPTypeSegCode.SC_TIMEOUT, timeout, timeout.Length);
                    if (!Request((uint)Math.Max(readBuffer.tmp_timer, 0)))
                    {
                        // A failed request ends the read with RX_ERROR, and whatever already
                        // reached RxBuffer stays there.
                        OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_RX_ERROR));
                        return;
                    }
                }
            }
            // If the bytes taken from the buffer fall short of len, the loop stopped at the
            // deadline, and the read is reported as a timeout.
            if (CitrixLink.Read(readBuffer.tmp_buf, readBuffer.tmp_OffSet, readBuffer.tmp_len) == readBuffer.tmp_len)
                OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_RX_DONE));
            else
                OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_RX_TIMEOUT));
        }

        public override bool TerminateReader()
        {
            // With no open port there is no pending read to cancel, so this counts as success.
            if (!IsOpen())
                return true;
            m_appNetPkt.RequestPkt.SetOpcode(ClientNetPacket.NPTypeOpCode.OC_READ_CANCEL);
            return Request(REQUEST_TIMEOUT);
        }

        public override bool ClearOutBuffer()
        {
            // Created here too, so the buffer can be purged before the port has been opened.
            if (m_appNetPkt == null)
                m_appNetPkt = new ClientAppNetPkt(VC_CHAN_SPIRO);
            return m_appNetPkt.PurgeBuffer() == ClientAppNetPkt.ANP_STATUS.ANP_K_SUCCESS;
        }

        private bool Request(uint timeout)
        {
            return m_appNetPkt.DoRequest(timeout) == ClientAppNetPkt.ANP_STATUS.ANP_K_SUCCESS;
        }

        /// <summary>
        /// True when the response carries a status segment that says success.
        /// </summary>
        private bool StatusIsSuccess()
        {
            ClientNetPacket.NPTypeSegCode segCode = ClientNetPacket.NPTypeSegCode.SC_INVALID;
            byte ucSeg = 0;
            // Segment reading restarts from the first segment, whatever earlier parsing left
            // behind.
            m_appNetPkt.ResponsePkt.MoveFirstSeg();
            while (m_appNetPkt.ResponsePkt.GetNextSegment(ref segCode, ref ucSeg, 0) == ClientNetPacket.NetPacketSts.NPS_K_SUCCESS)
            {
                if (segCode == ClientNetPacket.NPTypeSegCode.SC_STATUS &&
                    (ClientNetPacket.NPTypeStatus)ucSeg == ClientNetPacket.NPTypeStatus.SV_SUCCESS)
                    return true;
            }
            return false;
        }
    }
}
