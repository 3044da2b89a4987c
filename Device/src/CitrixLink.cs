using System;
using System.Text;
using System.Threading;

namespace Device
{
    /// <summary>
    /// Serial link that forwards port traffic over the ICA virtual channel named below. Opening,
    /// writing and closing are request/response exchanges with the client side. Reads run on a
    /// worker thread and fill the shared ClientAppNetPkt.RxBuffer.
    /// </summary>
    internal class CitrixLink : CommsLink
    {
        #region MARKUP
        private const string VC_CHAN_SPIRO = "ICA_SPIRO";
        #endregion

        private CitrixAppNetPkt m_appNetPkt;
        private Thread m_read;
        private bool m_bDataReceived;

        #region CitrixLink Class Methods
        public CitrixLink()
        {
        }
        #endregion

        #region Virtual Channel Methods
        public override bool OpenPort(string port, int baud_rate)
        {
            //
            // Open virtual channel
            //

            if (m_appNetPkt == null)
                m_appNetPkt = new CitrixAppNetPkt(VC_CHAN_SPIRO);

            // The channel object is created once and reused. If the port is already open, no new
            // open request is sent.
            if(IsOpen())
                return true; 

            CitrixAppNetPkt.ANP_STATUS sts;
            sts = m_appNetPkt.OpenVC();
            if(sts == CitrixAppNetPkt.ANP_STATUS.ANP_K_SUCCESS)
            {
                // A successful channel open is not enough; the client must also report the port
                // opened.
                if (reqOpen())
                    return true;
                else
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Execute server open port request.
        /// </summary>
        private bool reqOpen()
        {
            bool bPortOpened = false;
            //
            // Send request to server to open COMM port
            //
            CitrixAppNetPkt.ANP_STATUS sts;
            // The device path is fixed. The port name is sent as ASCII bytes with no terminator,
            // and its length equals the string length.
            string portType = "\\\\.\\mmusb-0";
            // Convert port name string to byte array.
            byte[] portstrArr = new byte[portType.Length];
            ASCIIEncoding enc = new ASCIIEncoding();
            enc.GetBytes(portType, 0, portType.Length, portstrArr, 0);
            
            // Set opcode to OPEN PORT request
            m_appNetPkt.RequestPkt.SetOpcode(
                ClientNetPacket.NPTypeOpCode.OC_REQ_OPEN_PORT);

            // Add port name segment
            m_appNetPkt.RequestPkt.AddSegment(
                ClientNetPacket.NPTypeSegCode.SC_PORT_NAME,
                portstrArr, portstrArr.Length);
            
            // Process request (note that we are using V3 protocol)
            sts = m_appNetPkt.DoRequest(1000);

            if (sts == CitrixAppNetPkt.ANP_STATUS.ANP_K_SUCCESS)
            {
                ClientNetPacket.NPTypeSegCode segCode = 
                    ClientNetPacket.NPTypeSegCode.SC_INVALID;
                byte ucSeg = 0;
                // iLen is passed by value and stays 0. Only segCode and ucSeg come back from
                // GetNextSegment.
                int iLen = 0;

                // For each segment in response packet
                // move to first segment in the response packet
                m_appNetPkt.ResponsePkt.MoveFirstSeg();

                //
                // Parse response packet while there are 
                // more segments
                //
                while (m_appNetPkt.ResponsePkt.GetNextSegment(
                    ref segCode, ref ucSeg, iLen) == 
                    ClientNetPacket.NetPacketSts.NPS_K_SUCCESS)
                {
                    switch (segCode)
                    {
                        case ClientNetPacket.NPTypeSegCode.SC_STATUS:

                            // Get the status value
                            ClientNetPacket.NPTypeStatus seg_sts;
                            // The status segment's single byte is read as an NPTypeStatus.
                            seg_sts = (ClientNetPacket.NPTypeStatus)ucSeg;

                            // Check for success or failure 
                            if(seg_sts == 
                                ClientNetPacket.NPTypeStatus.SV_SUCCESS)
                            {
                               // Only an SC_STATUS segment with SV_SUCCESS makes the open succeed.
                               // The other segment types leave the result unchanged.
                               bPortOpened = true;
                            }

                            break;

                        // We are ignoring the rest of the segment types 
                        // in this packet.
                        
                        case ClientNetPacket.NPTypeSegCode.SC_LAST_OS_ERR:
                            // NOTE: The server will send an OS last error code
                            // to client if it was NOT successfull in opening 
                            // the port.
                            break;

                        case ClientNetPacket.NPTypeSegCode.SC_STS_TEXT:
                            // NOTE: The server will send an OS last error code
                            // to client if it was NOT successfull in opening 
                            // the port.
                            break;

                    }
                }

            }
            // This is false when the request fails or no success status segment arrives.
            return bPortOpened;
        }

        public override bool Send(byte[] buffer, int len)
        {
            // A lone 0xFB byte takes a separate path. It is sent as a buffered read-write request
            // with WriteVCPacket, and no response packet is read, so TX_DONE or TX_ERROR reflects
            // only whether the packet was written to the channel.
            if ((buffer[0] == 0xFB) && (len == 1))
            {
                //
                // Execute serial data write request backed as write with data.
                // We are using iOpcode for performance purposes so no response 
                // packet is checked.
                // This  also uses the non retry version of the transfer
                //
                m_appNetPkt.RequestPkt.SetOpcode(
                    ClientNetPacket.NPTypeOpCode.OC_REQ_DATA_READ_BUFFERED_WRITE);

                // Add write data block segment
                m_appNetPkt.RequestPkt.AddSegment(
                    ClientNetPacket.NPTypeSegCode.SC_DATA_BLOCK, buffer, len);

                // Add write timeout segment (Doesn't seem to wait for this tho)
                // Hovever we need this as the server will fail he port 
                // creation without it.
                byte[] nubnerArray = BitConverter.GetBytes(m_timeout);
                // The server needs the timeout segment even on this path, or it fails the request.
                // The value is m_timeout (2000 ms) as the 4 bytes BitConverter gives for an int.
                m_appNetPkt.RequestPkt.AddSegment(
                ClientNetPacket.NPTypeSegCode.SC_TIMEOUT,
                    nubnerArray, nubnerArray.Length);
                
                CitrixAppNetPkt.ANP_STATUS sts = m_appNetPkt.WriteVCPacket();
                if (sts == CitrixAppNetPkt.ANP_STATUS.ANP_K_SUCCESS)
                    OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_TX_DONE));
                else
                    OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_TX_ERROR));

            }
            else
            {
                //
                // Execute serial data write request 
                //
                m_appNetPkt.RequestPkt.SetOpcode(
                    ClientNetPacket.NPTypeOpCode.OC_REQ_DATA_WRITE);

                // Add write data block segment
                m_appNetPkt.RequestPkt.AddSegment(
                    ClientNetPacket.NPTypeSegCode.SC_DATA_BLOCK, buffer, len);

                // Add write timeout segment
                byte[] nubnerArray = BitConverter.GetBytes(m_timeout);
                m_appNetPkt.RequestPkt.AddSegment(
                    ClientNetPacket.NPTypeSegCode.SC_TIMEOUT,
                    nubnerArray, nubnerArray.Length);

                // Process request (note that we are using V3 protocol)
                CitrixAppNetPkt.ANP_STATUS sts = m_appNetPkt.DoRequest(1000);

                // Each status, OS-error or timeout segment raises its own event, so one reply can
                // produce several events.
                if (sts == CitrixAppNetPkt.ANP_STATUS.ANP_K_SUCCESS)
                {
                    ClientNetPacket.NPTypeSegCode segCode = ClientNetPacket.NPTypeSegCode.SC_INVALID;
                    byte ucSeg = 0;
                    int iLen = 0;

                    // For each segment in response packet
                    // move to first segment in the response packet
                    m_appNetPkt.ResponsePkt.MoveFirstSeg();

                    //
                    // Parse response packet while there are more segments
                    //
                    while (m_appNetPkt.ResponsePkt.GetNextSegment(
                        ref segCode, ref ucSeg, iLen) == ClientNetPacket.NetPacketSts.NPS_K_SUCCESS)
                    {
                        switch (segCode)
                        {
                            case ClientNetPacket.NPTypeSegCode.SC_STATUS:
                                // Get the status value
                                ClientNetPacket.NPTypeStatus seg_sts;
                                seg_sts = (ClientNetPacket.NPTypeStatus)ucSeg;

                                // Check for success or failure
                                if (seg_sts == ClientNetPacket.NPTypeStatus.SV_SUCCESS)
                                {
                                    OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_TX_DONE));
                                }
                                else
                                {
                                    OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_TX_ERROR));
                                }
                                break;

                            case ClientNetPacket.NPTypeSegCode.SC_LAST_OS_ERR:
                                OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_TX_ERROR));
                                break;

                            case ClientNetPacket.NPTypeSegCode.SC_TIMEOUT:
                                OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_TX_TIMEOUT));
                                break;

                            default:
                                // An unknown segment type ends parsing and returns false, even if
                                // events were already raised for earlier segments.
                                return (false);
                        }
                    }
                }
                else
                {
                    // A failed request returns false without raising any TX event.
                    return (false);
                }
            }
            return (true);
        }

        public override bool Receive(byte[] buf, int OffSet, int len, int timer)
        {
            try
            {
                // Each Receive starts a new thread and replaces m_read, so TerminateReader can
                // only reach the latest one.
                m_read = new Thread(new ParameterizedThreadStart(this.ReadData));
                // The worker uses the caller's UI culture, which applies to any localized text
                // produced on it.
                m_read.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
                // Arguments go to the worker packed in one object, because
                // ParameterizedThreadStart takes a single parameter.
                m_read.Start(new ReadTSBuffer(buf, OffSet, len, timer));
            }
            catch (ArgumentNullException)
            {	// Sent only when thread start is called but fn pointer is not passed.
                return false;
            }
            catch (ThreadStateException)
            {	// Sent if the thread is not in a correct thread state.
                return false;
            }
            catch (InvalidOperationException)
            {	//Sent when thread is created from a process that currently doesn't own it.
                return false;
            }
            catch (OutOfMemoryException)
            {	// Sent when thread cannot be launched because of insufficient memory.
                return false;
            }
            catch (ThreadStartException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the data on a separate thread since the server 
        /// will block until it receives all bytes or it times out.
        /// </summary>
        private void ReadData(object data)
        {
            // This is reset at the start of every read. TerminateReader relies on it to decide
            // whether a cancel request is needed.
            m_bDataReceived = false;
            ReadTSBuffer readTS = (ReadTSBuffer)data;

            try
            {
                // RxBuffer is static, so bytes left over from earlier reads count here. If enough
                // are already buffered, no server round trip is made.
                if (ClientAppNetPkt.RxBuffer.Count < readTS.Len)
                {
                    //
                    // Send request to read from active serial port.
                    // Request a block of serial data at least 1024 
                    // since this is optimul for buffered reads.
                    //
                    m_appNetPkt.RequestPkt.SetOpcode(ClientNetPacket.NPTypeOpCode.OC_REQ_DATA_READ_BUFFERED);

                    // The buffered read asks for at least 1024 bytes. For example, Len 10 sends
                    // 1024 and Len 2000 sends 2000.
                    int tmpLen = (readTS.Len > 1024 ? readTS.Len : 1024);
                    byte[] nubnerArray = BitConverter.GetBytes(tmpLen);
                    m_appNetPkt.RequestPkt.AddSegment(ClientNetPacket.NPTypeSegCode.SC_DATASIZE, nubnerArray, nubnerArray.Length);

                    //
                    // Tell server side to wait at least 6000 ms as we know that it can be 
                    // sometimes be a lengthy amount of time before the comslink write operation completes.
                    //
                    int tmpTimer = (readTS.Timer > 6000 ? readTS.Timer : 6000); 
                    // The server-side wait is at least 6000 ms. For example, Timer 500 sends 6000.
                    // The local DoRequest below still waits only readTS.Timer.
                    nubnerArray = BitConverter.GetBytes(tmpTimer);
                    m_appNetPkt.RequestPkt.AddSegment(ClientNetPacket.NPTypeSegCode.SC_TIMEOUT, nubnerArray, nubnerArray.Length);

                    //
                    // Execute serial data read request.
                    //
                    CitrixAppNetPkt.ANP_STATUS sts = CitrixAppNetPkt.ANP_STATUS.ANP_K_INVHND;

                    // This serializes the exchange with any other code that locks on the same
                    // m_appNetPkt.
                    lock (m_appNetPkt)
                    {
                        sts = m_appNetPkt.DoRequest((uint)readTS.Timer);

                        switch (sts)
                        {
                            case CitrixAppNetPkt.ANP_STATUS.ANP_K_SUCCESS:

                                //
                                // Populate buffer with response info.
                                //
                                if (m_appNetPkt.ResponsePkt.GetOpcode() == ClientNetPacket.NPTypeOpCode.OC_RESP_DATA_READ)
                                {
                                    if (ClientAppNetPkt.RxBuffer.Count < readTS.Len)
                                    {
                                        // request the rest of the buffer
                                        m_appNetPkt.RequestPkt.SetOpcode(ClientNetPacket.NPTypeOpCode.OC_REQ_DATA_READ_BUFFERED);

                                        // Only the shortfall is requested. For example, Len 100
                                        // with 40 bytes already buffered asks for 60. When this
                                        // pass completes, the data is copied into Buf and an RX
                                        // event is raised.
                                        tmpLen = readTS.Len - ClientAppNetPkt.RxBuffer.Count;
                                        nubnerArray = BitConverter.GetBytes(tmpLen);
                                        m_appNetPkt.RequestPkt.AddSegment(ClientNetPacket.NPTypeSegCode.SC_DATASIZE, nubnerArray, nubnerArray.Length);

                                        //
                                        // Tell server side to wait 3000 ms for the rest of the data.
                                        //
                                        nubnerArray = BitConverter.GetBytes(3000);
                                        m_appNetPkt.RequestPkt.AddSegment(ClientNetPacket.NPTypeSegCode.SC_TIMEOUT, nubnerArray, nubnerArray.Length);

                                        sts = m_appNetPkt.DoRequest((uint)readTS.Timer);
                                    }
                                    if ((sts == CitrixAppNetPkt.ANP_STATUS.ANP_K_SUCCESS) && (CitrixLink.Read(readTS.Buf, readTS.OffSet, readTS.Len) == readTS.Len))
                                    {
                                        m_bDataReceived = true;
                                        OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_RX_DONE));
                                    }
                                    else if ((sts == CitrixAppNetPkt.ANP_STATUS.ANP_K_TIMEOUT) || (sts == CitrixAppNetPkt.ANP_STATUS.ANP_K_NOCLIENT))
                                        OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_RX_TIMEOUT));
                                    else
                                        OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_RX_ERROR));
                                }
                                else
                                {
                                    OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_RX_ERROR));
                                }
                                break;

                            case CitrixAppNetPkt.ANP_STATUS.ANP_K_GENERR:
                                OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_RX_ERROR));
                                break;

                            case CitrixAppNetPkt.ANP_STATUS.ANP_K_NOCLIENT:
                            // A missing client is reported the same way as a timeout.
                            case CitrixAppNetPkt.ANP_STATUS.ANP_K_TIMEOUT:
                                OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_RX_TIMEOUT));
                                break;

                            default:
                                OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_RX_ERROR));
                                break;
                        }
                    }
                }
                else
                {
                    if (CitrixLink.Read(readTS.Buf, readTS.OffSet, readTS.Len) == readTS.Len)
                    {
                        m_bDataReceived = true;
                        OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_RX_DONE));
                    }
                    else
                        OnCommsLinkEvent(new CommsEventArgs(Comms.CommsMessageType.COMMS_RX_ERROR));
                }
            }
            catch (ThreadAbortException)
            {
            }
        }

        public static int Read(byte[] buf, int OffSet, int len)
        {
            int i = 0;
            // Nothing is copied unless the whole len is available. Otherwise 0 is returned and
            // RxBuffer is left untouched.
            if (len <= ClientAppNetPkt.RxBuffer.Count)
            {
                try
                {
                    for (i = 0; i < len; i++)
                        buf[i + OffSet] = (byte)ClientAppNetPkt.RxBuffer[i];
                    // Consumed bytes are removed from the front, so the next Read starts at the
                    // following byte.
                    ClientAppNetPkt.RxBuffer.RemoveRange(0, len);
                }
                catch (IndexOutOfRangeException)
                {
                    // If Buf is too small for OffSet plus len, the count copied so far is returned
                    // and RxBuffer keeps all its bytes.
                    return i;
                }
                catch (System.NullReferenceException)
                {
                }
            }
            return i;
        }

        public override bool IsOpen()
        {
            // This is false until OpenPort has created the channel object.
            return ((m_appNetPkt != null) && (m_appNetPkt.IsPortOpen()));
        }

        public override void ClosePort()
        {
            //
            // Close virtual channel
            //

            // Set opcode to close port request
            m_appNetPkt.RequestPkt.SetOpcode(ClientNetPacket.NPTypeOpCode.OC_REQ_CLOSE_PORT);

            // Process request (note that we are using V3 protocol)
            CitrixAppNetPkt.ANP_STATUS sts = m_appNetPkt.DoRequest(1000);

            // If the first reply is not the close response, one more packet is read and checked.
            // The method returns nothing in every case.
            if (sts == CitrixAppNetPkt.ANP_STATUS.ANP_K_SUCCESS)
            {
                // Check for close port response opcode
                if (m_appNetPkt.ResponsePkt.GetOpcode() == ClientNetPacket.NPTypeOpCode.OC_RESP_CLOSE_PORT)
                {
                    return;
                }

                //
                // Host has called select. Check for request and send reply.
                //
                m_appNetPkt.ReadVCPacket(1000);

                // Check for close port response opcode
                if (m_appNetPkt.ResponsePkt.GetOpcode() == ClientNetPacket.NPTypeOpCode.OC_RESP_CLOSE_PORT)
                {
                    return;
                }
            }
        }

        public override bool TerminateReader()
        {
            // Once the current read has delivered its data, there is nothing to cancel, so this
            // reports success.
            if (!m_bDataReceived)
            {
                bool bAborted = true;
                // Stop receive data thread 
                if ((m_read != null) && (m_read.
                    IsAlive))
                {
                    // Abort and then Join, so the worker has stopped before RequestPkt is reused
                    // for the cancel request. ReadData swallows the ThreadAbortException.
                    m_read.Abort();
                    m_read.Join();

                    //
                    // Send server read abort request,
                    // so it does not stay in the red for 6000 seconds.
                    //
                    m_appNetPkt.RequestPkt.SetOpcode(ClientNetPacket.NPTypeOpCode.OC_READ_CANCEL);

                    CitrixAppNetPkt.ANP_STATUS sts =
                        m_appNetPkt.DoRequest(1000);
                    switch (sts)
                    {
                        case CitrixAppNetPkt.ANP_STATUS.ANP_K_SUCCESS:

                            ClientNetPacket.NPTypeSegCode segCode
                                = ClientNetPacket.NPTypeSegCode.SC_INVALID;
                            byte ucSeg = 0;
                            int iLen = 0;

                            // For each segment in response packet
                            // move to first segment in the response packet
                            m_appNetPkt.ResponsePkt.MoveFirstSeg();

                            //
                            // Parse response packet while there are
                            // more segments
                            //
                            while (m_appNetPkt.ResponsePkt.GetNextSegment(
                                ref segCode, ref ucSeg, iLen)
                                == ClientNetPacket.NetPacketSts.NPS_K_SUCCESS)
                            {
                                switch (segCode)
                                {
                                    case ClientNetPacket.
                                        NPTypeSegCode.SC_DATA_BLOCK:
                                        m_appNetPkt.ClearBuffer();
                                        break;

                                    case ClientNetPacket.
                                        NPTypeSegCode.SC_STATUS:
                                        break;
                                    case ClientNetPacket.
                                        NPTypeSegCode.SC_TIMEOUT:
                                        break;
                                    case ClientNetPacket.
                                        NPTypeSegCode.SC_DATASIZE:
                                        break;
                                    // Any segment type not listed here marks the cancel as failed.
                                    default:
                                        bAborted = false;
                                        break;
                                }
                            }
                            break;

                        // A timeout on the cancel still counts as aborted.
                        case CitrixAppNetPkt.ANP_STATUS.ANP_K_TIMEOUT:
                            break;
                        default:
                            bAborted = false;
                            break;

                    }

                    return bAborted;
                }
                return (bAborted);
            }
            return (true);
        }

        public override bool ClearOutBuffer()
        {
            // This creates the channel object if needed but does not open the channel before
            // purging.
            if (m_appNetPkt == null)
                m_appNetPkt = new CitrixAppNetPkt(VC_CHAN_SPIRO);

            if (m_appNetPkt.PurgeBuffer() == CitrixAppNetPkt.ANP_STATUS.ANP_K_SUCCESS)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Holds Receive's arguments for the read worker.
        /// </summary>
        internal class ReadTSBuffer
        {
            private byte[] tmp_buf;
            private int tmp_OffSet;
            private int tmp_len;
            private int tmp_timer;

            public ReadTSBuffer(byte[] buf, int offset, int len, int timer)
            {
                Buf = buf;
                OffSet = offset;
                Len = len;
                Timer = timer;
            }

            public byte[] Buf { get { return tmp_buf; } set { tmp_buf = value; } }
            public int OffSet { get { return tmp_OffSet; } set { tmp_OffSet = value; } }
            public int Len { get { return tmp_len; } set { tmp_len = value; } }
            public int Timer { get { return tmp_timer; } set { tmp_timer = value; } }
        }

        /// <summary>
        /// This is the write timeout in milliseconds that Send places in its timeout segment.
        /// </summary>
        private int m_timeout = 2000;

        #endregion
    }
}
