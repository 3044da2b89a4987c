/*
 * Exchanges ClientNetPacket requests and responses with the client over a named virtual channel
 * opened through the Windows Terminal Services API in Wtsapi32.dll. OpenVC opens the channel
 * handle m_hVC and then performs a reset handshake, sending OC_REQ_RESET and requiring an
 * OC_RESP_RESET reply before it reports success. After that, WriteVCPacket validates m_NPRequest
 * and sends the static ClientNetPacket.RawDataBuff, ReadVCPacket reads into m_buffer through
 * ReadVCChunk and parses into m_NPResponse, and DoRequest and PurgeBuffer combine the two.
 * Exceptions thrown by the native calls are caught and turned into status codes, and a failed
 * write closes the channel.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace Device
{
    /// <summary>
    /// Each instance owns one channel handle and one request and response packet pair; RawDataBuff
    /// and m_rxBuffer are static and shared by all instances in the process.
    /// </summary>
    class ClientAppNetPkt
    {
        /// <summary>
        /// OpenVC sets this packet's opcode to OC_REQ_RESET and PurgeBuffer sets it to
        /// OC_REQ_PURGE_BUFFS, replacing whatever a caller set before.
        /// </summary>
        public ClientNetPacket RequestPkt
        {
            get
            {
                return m_NPRequest;
            }
        }
        /// <summary>
        /// ReadVCPacket resets and refills this same object, so a held reference always shows the
        /// newest response.
        /// </summary>
        public ClientNetPacket ResponsePkt
        {
            get
            {
                return m_NPResponse;
            }
        }

        /// <summary>
        /// Hands out the static list itself, so every instance and caller sees one shared list.
        /// </summary>
        public static ArrayList RxBuffer
        {
            get
            {
                return m_rxBuffer;
            }
        }

        /// <summary>
        /// Success is 1, not 0, so a zero or default-initialised status reads as ANP_K_APPFAULT;
        /// compare with ANP_K_SUCCESS rather than testing for zero.
        /// </summary>
        public enum ANP_STATUS
        {
            ANP_K_APPFAULT = 0,  // Application Fault
            ANP_K_SUCCESS = 1, // Operation was successful
            ANP_K_NOTSESSION = 2, // operation attempted in a non-ts session
            ANP_K_NOCLIENT = 3, // VC not accessible on the client
            ANP_K_TIMEOUT = 4, // Opeation timed out
            ANP_K_INVHND = 5, // Invalid VC handle
            ANP_K_GENERR = 6, // Generic error
            ANP_K_PROTOCOLERR = 7, // ICA level protocol error
            ANP_K_INVALIDMSG = 8, // invalid message
            ANP_K_MEMALLOC = 9, // memory allocation problem
            ANP_K_INVPACKET = 10  // Invalid packet
        }

        /// <summary>
        /// Length passed to each WTSVirtualChannelRead; because m_buffer holds 1604 bytes, a full
        /// read leaves 4 bytes to spare.
        /// </summary>
        private const int ANP_K_READBUFSIZE = 1600;
        private ClientNetPacket m_NPRequest = new ClientNetPacket();
        private ClientNetPacket m_NPResponse = new ClientNetPacket();
        private SafeFileHandle m_hVC;
        /// <summary>
        /// WTSVirtualChannelRead writes straight into this array, and its size never changes.
        /// ReadVCChunk clears the whole array first, so bytes past the last read count are zero.
        /// </summary>
        private byte[] m_buffer = new byte[1604]; //ANP_K_READBUFSIZE + 4 = 1604
        private System.Collections.ArrayList m_rawDataBuffer = new System.Collections.ArrayList();
        private string m_szVCName;
        /// <summary>
        /// Count of received bytes waiting to be parsed; ReadVCPacket sets it to 0 at the start of
        /// every read and ReadVCChunk adds each chunk's byte count.
        /// </summary>
        private int m_iBuffUsage;

        private static System.Collections.ArrayList m_rxBuffer = new System.Collections.ArrayList();

        /// <summary>
        /// Only stores the channel name; nothing is opened until OpenVC is called.
        /// </summary>
        public ClientAppNetPkt(string szVCName)
        {
            m_szVCName = szVCName;
        }

        public void ClearBuffer()
        {
            Array.Clear(m_buffer, 0, m_buffer.Length);
        }

        /// <summary>
        /// Outside a terminal server session it stops with ANP_K_NOTSESSION. A missing Wtsapi32.dll
        /// gives ANP_K_NOCLIENT, and a failed reset write closes the channel and gives
        /// ANP_K_GENERR. A failed read status is returned as it is, and a reply with any opcode
        /// other than OC_RESP_RESET gives ANP_K_PROTOCOLERR while the channel stays open.
        /// </summary>
        public ANP_STATUS OpenVC()
        {
            bool bRetValue = false;
            int iBytesWritten = 0;

            if (SystemInformation.TerminalServerSession == false)
                return ANP_STATUS.ANP_K_NOTSESSION;

            // Open virtual channel
            // Open the RDP virtual channel to the container.
            try
            {
                // IntPtr.Zero and -1 are the WTS values for the current server and the current
                // session, so the channel is opened in the caller's own session. Other exceptions
                // are swallowed, and the null test below decides the outcome.
                m_hVC = WTSVirtualChannel.WTSVirtualChannelOpen(IntPtr.Zero, -1, m_szVCName);
            }
            catch (System.DllNotFoundException)
            {
                return ANP_STATUS.ANP_K_NOCLIENT;
            }
            catch (Exception)
            {
            }

            // Check if the WTSVirtualChannelOpen call succeeded.  If it
            // did not, then return an error.
            if (m_hVC == null)
                return ANP_STATUS.ANP_K_GENERR;

            m_NPRequest.SetOpcode(ClientNetPacket.NPTypeOpCode.OC_REQ_RESET);

            try
            {
                // The reset request is written straight from the static RawDataBuff, without the
                // FixUpPacket check and buffer clearing that WriteVCPacket performs. An exception
                // leaves bRetValue false and is treated as a failed write.
                bRetValue = WTSVirtualChannel.WTSVirtualChannelWrite(m_hVC, ClientNetPacket.RawDataBuff, ClientNetPacket.RawDataBuff.Length, ref iBytesWritten);
            }
            catch (Exception)
            {
            }

            if (bRetValue == false)
            {
                // Zero return value implies failure
                CloseVC();
                return ANP_STATUS.ANP_K_GENERR;
            }

            // Make sure we read a packet and were successful.
            ANP_STATUS anpStatus;
            // A timeout of 0 still allows (0 + 3000) / 1000 = 3 one-second read attempts for the
            // reset reply.
            anpStatus = ReadVCPacket(0);
            if (anpStatus != ANP_STATUS.ANP_K_SUCCESS)
            {
                return anpStatus;
            }

            // Make sure we got back a response packet.
            if (m_NPResponse.GetOpcode() == ClientNetPacket.NPTypeOpCode.OC_RESP_RESET)
            {
                return ANP_STATUS.ANP_K_SUCCESS;
            }

            return ANP_STATUS.ANP_K_PROTOCOLERR;
        }

        /// <summary>
        /// Outside a terminal server session it returns ANP_K_NOTSESSION without touching m_hVC. A
        /// valid handle is closed and marked invalid so the SafeFileHandle will not release it
        /// again. Exceptions from the close are swallowed, and m_hVC is set to null in every case,
        /// so IsPortOpen becomes false and a repeated call just returns success.
        /// </summary>
        public ANP_STATUS CloseVC()
        {
            if (SystemInformation.TerminalServerSession == false)
                return ANP_STATUS.ANP_K_NOTSESSION;

            if (m_hVC != null)
            {
                if (m_hVC.IsInvalid == false)
                {
                    try
                    {
                        WTSVirtualChannel.WTSVirtualChannelClose(m_hVC);
                        m_hVC.SetHandleAsInvalid();
                    }
                    catch (Exception)
                    {
                    }
                }

                m_hVC = null;
            }
            return ANP_STATUS.ANP_K_SUCCESS;
        }

        /// <summary>
        /// Sends only if FixUpPacket on m_NPRequest succeeds, writing the whole static
        /// ClientNetPacket.RawDataBuff. That buffer is zero-filled on every exit after FixUpPacket,
        /// whether the write succeeded, failed or was skipped.
        /// </summary>
        public ANP_STATUS WriteVCPacket()
        {
            bool bRetValue = false;
            int iBytesWritten = 0;

            if (m_hVC == null)
                return ANP_STATUS.ANP_K_INVHND;

            // Check the input to make sure it's a valid packet.
            // Return false on error.
            ClientNetPacket.NetPacketSts nRetValFixup = m_NPRequest.FixUpPacket();
            if (nRetValFixup == ClientNetPacket.NetPacketSts.NPS_K_SUCCESS)
            {
                // Write the data to the virtual channel.
                // If the write fails, then just close the virtual channel.
                try
                {
                    bRetValue = WTSVirtualChannel.WTSVirtualChannelWrite(m_hVC, ClientNetPacket.RawDataBuff, ClientNetPacket.RawDataBuff.Length, ref iBytesWritten);
                }
                catch (Exception)
                {
                }

                // bRetValue stays false if the write threw, so an exception is handled like a
                // failed write: the channel is closed and ANP_K_NOCLIENT is returned, and later
                // writes and reads get ANP_K_INVHND until OpenVC runs again.
                if (bRetValue == false)
                {
                    CloseVC();
                    Array.Clear(ClientNetPacket.RawDataBuff, 0, ClientNetPacket.RawDataBuff.Length);
                    return ANP_STATUS.ANP_K_NOCLIENT;
                }
                Array.Clear(ClientNetPacket.RawDataBuff, 0, ClientNetPacket.RawDataBuff.Length);
                return ANP_STATUS.ANP_K_SUCCESS;
            }
            else
            {
                Array.Clear(ClientNetPacket.RawDataBuff, 0, ClientNetPacket.RawDataBuff.Length);
                return ANP_STATUS.ANP_K_INVPACKET;
            }
        }

        /// <summary>
        /// Zeroes the byte count, reads one chunk, then hands m_buffer and the count to
        /// m_NPResponse.RawDataAppend and maps the packet status to an ANP_STATUS. m_NPResponse is
        /// reset only after the first chunk arrives, so a failed read leaves the previous response
        /// in place. A successful read of zero bytes skips the loop and yields ANP_K_APPFAULT.
        /// </summary>
        public ANP_STATUS ReadVCPacket(uint iTimeout)
        {
            m_iBuffUsage = 0;

            ClientNetPacket.NetPacketSts nRetValue = ClientNetPacket.NetPacketSts.NPS_K_UNKNOWN;
            ANP_STATUS nRetValChunk = ReadVCChunk(iTimeout);
            if (nRetValChunk != ANP_STATUS.ANP_K_SUCCESS)
            {
                return nRetValChunk;
            }

            // Put the new packet into the m_NPResponse packet, after
            // a call to Reset().
            m_NPResponse.Reset();

            while (m_iBuffUsage > 0)
            {
                int iBuffUsageCopy = m_iBuffUsage;
                nRetValue = m_NPResponse.RawDataAppend(iBuffUsageCopy, m_buffer);
                switch (nRetValue)
                {
                    case ClientNetPacket.NetPacketSts.NPS_K_SUCCESS:
                        m_iBuffUsage = iBuffUsageCopy;
                        return ANP_STATUS.ANP_K_SUCCESS;

                    case ClientNetPacket.NetPacketSts.NPS_K_UNKNOWN:
                        // We should have a full read packet, if we had started reading 1 byte,
                        // there is a fault but return appropriately 
                        if (iBuffUsageCopy > 0)
                        {
                            return ANP_STATUS.ANP_K_APPFAULT;
                        }
                        m_iBuffUsage = iBuffUsageCopy;
                        nRetValChunk = ReadVCChunk(iTimeout);
                        if (nRetValChunk != ANP_STATUS.ANP_K_SUCCESS)
                        {
                            return nRetValChunk;
                        }
                        break;

                    // A timeout reported by the packet parser is returned as ANP_K_TIMEOUT, the
                    // same code as a channel read that runs out of attempts.
                    case ClientNetPacket.NetPacketSts.NPS_K_TIMEOUT:
                        return ANP_STATUS.ANP_K_TIMEOUT;

                    default:
                        // We're messed up protocol wise.
                        return ANP_STATUS.ANP_K_PROTOCOLERR;
                }
            }
            return ANP_STATUS.ANP_K_APPFAULT;
        }

        /// <summary>
        /// Repeats one-second WTSVirtualChannelRead calls into m_buffer until one succeeds or the
        /// attempts run out. If more than 6 bytes are already counted, it returns success without
        /// reading.
        /// </summary>
        private ANP_STATUS ReadVCChunk(uint iTimeout)
        {
            bool bRetValue = false;
            int iBytesRead = 0;
            int iLoopCount = 0;
            Array.Clear(m_buffer, 0, m_buffer.Length);

            if (m_hVC == null)
            {
                return ANP_STATUS.ANP_K_INVHND;
            }

            if (m_iBuffUsage > 6)
            {
                // If we have a full packet or more, then process it.
                return ANP_STATUS.ANP_K_SUCCESS;
            }

            // Turns the millisecond timeout into a count of one-second attempts, adding three
            // seconds and using integer division: 0 ms gives 3 attempts, 1500 ms gives 4, and 3000
            // ms gives 6.
            iTimeout = (iTimeout + 3000) / 1000;

            try
            {
                for (iLoopCount = 0; iLoopCount < iTimeout && bRetValue == false; iLoopCount++)
                {
                    // Reads up to 1600 bytes directly into m_buffer; iBytesRead holds the count
                    // from the call that succeeded.
                    bRetValue = WTSVirtualChannel.WTSVirtualChannelRead(m_hVC, 1000, m_buffer, ANP_K_READBUFSIZE, ref iBytesRead);
                }
            }
            catch (System.DllNotFoundException)
            {
                return ANP_STATUS.ANP_K_GENERR;
            }
            catch (Exception)
            {
            }

            // Evaluate reason read returned Zero
            if (bRetValue == false)
            {
                // Also reached when a call threw an exception other than DllNotFoundException,
                // because bRetValue stays false. Win32 error 0x3E4 (996, I/O incomplete) maps to
                // ANP_K_TIMEOUT and every other code maps to ANP_K_GENERR.
                int iLastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                if (iLastError == 0x3E4) // 996 = I/O incomplete
                {
                    return ANP_STATUS.ANP_K_TIMEOUT;
                }
                else
                {
                    // This may indicate and error or closure of VC
                    // Indicate Client is NOT present although that may not be the situation
                    // Reasons are closure of Client or time out of waiting response
                    // Indicate clien is NOT present
                    return ANP_STATUS.ANP_K_GENERR;
                }
            }
            // The chunk size is added to the count rather than assigned; after ReadVCPacket's
            // reset the sum equals this chunk's size.
            m_iBuffUsage = m_iBuffUsage + iBytesRead;
            return ANP_STATUS.ANP_K_SUCCESS;
        }

        /// <summary>
        /// A read is attempted only after a successful write; otherwise the write's status
        /// (ANP_K_INVHND, ANP_K_INVPACKET or ANP_K_NOCLIENT) is returned unchanged.
        /// </summary>
        public ANP_STATUS DoRequest(uint iTimeout)
        {
            ANP_STATUS anpStatus = WriteVCPacket();
            if (anpStatus == ANP_STATUS.ANP_K_SUCCESS)
            {
                return ReadVCPacket(iTimeout);
            }
            return anpStatus;
        }

        /// <summary>
        /// True whenever a handle object is held; it does not check whether that handle is still
        /// valid.
        /// </summary>
        public bool IsPortOpen()
        {
            return !(null == m_hVC);
        }

        /// <summary>
        /// Sends OC_REQ_PURGE_BUFFS with a 3000 ms timeout, which gives six one-second read
        /// attempts. Every failure becomes ANP_K_GENERR, and success also requires the reply opcode
        /// to be OC_RESP_PURGE_BUFFS.
        /// </summary>
        public ANP_STATUS PurgeBuffer()
        {
            m_NPRequest.SetOpcode(ClientNetPacket.NPTypeOpCode.OC_REQ_PURGE_BUFFS);
            ANP_STATUS anpStatus = DoRequest(3000);
            if (anpStatus != ANP_STATUS.ANP_K_SUCCESS)
            {
                return ANP_STATUS.ANP_K_GENERR;
            }
            if (m_NPResponse.GetOpcode() != ClientNetPacket.NPTypeOpCode.OC_RESP_PURGE_BUFFS)
            {
                return ANP_STATUS.ANP_K_GENERR;
            }
            return ANP_STATUS.ANP_K_SUCCESS;
        }

        // Native methods for the Virtual Channel.
        internal static class WTSVirtualChannel
        {
            /// <summary>
            /// MarshalAs LPStr overrides CharSet.Unicode, so the channel name is passed as an ANSI
            /// string. If Wtsapi32.dll is missing, the call throws DllNotFoundException, which
            /// OpenVC catches.
            /// </summary>
            [DllImport("Wtsapi32.dll",
                CharSet = CharSet.Unicode,
                SetLastError = false,
                ExactSpelling = true)]
            public static extern SafeFileHandle WTSVirtualChannelOpen(IntPtr server,
                int sessionId,
                [MarshalAs(UnmanagedType.LPStr)] string virtualName);

            [DllImport("Wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
            [return: MarshalAs(UnmanagedType.I4)]
            public static extern int WTSVirtualChannelQuery(
                SafeFileHandle channelHandle,
                [MarshalAs(UnmanagedType.U4)] uint virtualFileHandle, 
                [MarshalAs(UnmanagedType.U4)] ref Int32 iFileHandle, 
                [MarshalAs(UnmanagedType.U4)] ref Int32 bytesReaded );

            /// <summary>
            /// Takes the same SafeFileHandle; CloseVC marks it invalid after this call succeeds.
            /// </summary>
            [DllImport("Wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = true)]
            public static extern bool WTSVirtualChannelClose(SafeFileHandle channelHandle);

            /// <summary>
            /// Sends length bytes from the managed array and reports the count in bytesWritten;
            /// OpenVC and WriteVCPacket check only the bool result.
            /// </summary>
            [DllImport("Wtsapi32.dll",
                CharSet = CharSet.Unicode,
                SetLastError = true,
                CallingConvention = CallingConvention.StdCall
                )]
            public static extern bool WTSVirtualChannelWrite(SafeFileHandle channelHandle,
                byte[] buffer,
                int length,
                ref int bytesWritten);

            /// <summary>
            /// The Out and LPArray marshalling lets the native call fill the managed byte array,
            /// and SetLastError lets ReadVCChunk read the failure code after a false return.
            /// </summary>
            [DllImport("Wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]

            public static extern bool WTSVirtualChannelRead(
                SafeFileHandle channelHandle,
                [MarshalAs(UnmanagedType.U4)] uint timeout,
                [Out, MarshalAs(UnmanagedType.LPArray)] byte[] buffer,
                [MarshalAs(UnmanagedType.U4)] int length,
                [MarshalAs(UnmanagedType.U4)] ref int bytesReaded);
        }
    }
}
