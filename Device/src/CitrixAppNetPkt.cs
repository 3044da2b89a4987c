/*
 * Exchanges ClientNetPacket requests and responses with a client over a named virtual channel
 * opened through Wfapi.dll. OpenVC obtains the channel handle m_hVC that every other channel
 * operation depends on. WriteVCPacket validates m_NPRequest with FixUpPacket and sends the static
 * ClientNetPacket.RawDataBuff, while ReadVCPacket pulls bytes through ReadVCChunk into m_buffer
 * and parses them into m_NPResponse. DoRequest pairs one write with one read, and PurgeBuffer uses
 * it for a purge request whose reply opcode must match. A failed open query or failed write closes
 * the channel, after which writes and reads return ANP_K_INVHND until OpenVC runs again.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace Device
{
    /// <summary>
    /// Each instance owns one channel handle, one request packet and one response packet;
    /// RawDataBuff and m_rxBuffer are static, so every instance in the process shares them.
    /// </summary>
    class CitrixAppNetPkt
    {
        /// <summary>
        /// The same packet object is reused for every request, and PurgeBuffer overwrites its
        /// opcode with OC_REQ_PURGE_BUFFS.
        /// </summary>
        public ClientNetPacket RequestPkt
        {
            get
            {
                return m_NPRequest;
            }
        }
        /// <summary>
        /// ReadVCPacket resets and refills this same object, so a reference kept by a caller shows
        /// the newest response, not a snapshot of an earlier one.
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
        /// Success is 1, not 0: a zero or default-initialised status reads as ANP_K_APPFAULT, so
        /// callers must compare with ANP_K_SUCCESS rather than test for zero.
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
        /// Size of the unmanaged block passed as the length to each WFVirtualChannelRead call, so
        /// one chunk read asks for at most 2044 bytes.
        /// </summary>
        private const int ANP_K_READBUFSIZE = 2044;
        private ClientNetPacket m_NPRequest = new ClientNetPacket();
        private ClientNetPacket m_NPResponse = new ClientNetPacket();
        private SafeFileHandle m_hVC;
        /// <summary>
        /// After a successful chunk read, ReadVCChunk replaces this array with one exactly as long
        /// as the bytes received, so its length then equals that chunk's size rather than 1604.
        /// </summary>
        private byte[] m_buffer = new byte[1604];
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
        public CitrixAppNetPkt(string szVCName)
        {
            m_szVCName = szVCName;
        }

        public void ClearBuffer()
        {
            Array.Clear(m_buffer, 0, m_buffer.Length);
        }

        public ANP_STATUS OpenVC()
        {
            bool bRetValue = false;

            // Open virtual channel
            try
            {
                // IntPtr.Zero and -1 are passed as server and session. A DllNotFoundException
                // means Wfapi.dll could not be loaded, which is reported as ANP_K_NOCLIENT.
                m_hVC = VCNativeMethods.WFVirtualChannelOpen(IntPtr.Zero, -1, m_szVCName);
            }
            catch (System.DllNotFoundException)
            {
                return ANP_STATUS.ANP_K_NOCLIENT;
            }
            
            // Check if the WFVirtualChannelOpen call succeeded.  If it
            // did not, then return an error.
            if (m_hVC == null)
                return ANP_STATUS.ANP_K_GENERR;

            // query for the file handle
            // wf query for file handle
            const int iSTACK_ALLOC = 256 * 2 + 8; // 520;
            // 520 bytes (256 * 2 + 8) of unmanaged memory receive the query result; the finally
            // block frees it on every path, including the rethrow.
            IntPtr pData = Marshal.AllocHGlobal(iSTACK_ALLOC);
            Int32 iBytesReaded = 0;
            byte[] hFile;

            try
            {
                // Query command 0 writes into pData and reports how many bytes it wrote in
                // iBytesReaded; this import sets SetLastError, so the error code read next belongs
                // to this call.
                bRetValue = VCNativeMethods.WFVirtualChannelQuery(m_hVC, (int) 0, pData, out iBytesReaded);
                int GLE = Marshal.GetLastWin32Error();

                if (bRetValue == false)
                {
                    // Zero return value implies failure
                    CloseVC();
                    // A failed query means the handle is unusable, so it is closed before
                    // returning; inside a terminal session CloseVC also sets m_hVC to null.
                    return ANP_STATUS.ANP_K_GENERR;
                }

                // Create an array to contain the filehandle.
                hFile = new byte[iBytesReaded];
                // Copies exactly iBytesReaded bytes out of the unmanaged block before the finally
                // block frees it.
                Marshal.Copy(pData, hFile, 0, iBytesReaded);

                return ANP_STATUS.ANP_K_SUCCESS;
            }
            catch (Exception e)
            {
                throw (e);
            }
            finally
            {
                Marshal.FreeHGlobal(pData);
            }
        }

        /// <summary>
        /// Outside a terminal server session it returns ANP_K_NOTSESSION without touching m_hVC.
        /// Otherwise a valid handle is closed through WFVirtualChannelClose and marked invalid so
        /// the SafeFileHandle will not release it a second time, and m_hVC is set to null in either
        /// case, so a repeated call just returns success.
        /// </summary>
        public ANP_STATUS CloseVC()
        {
            if (SystemInformation.TerminalServerSession == false)
                return ANP_STATUS.ANP_K_NOTSESSION;

            if (m_hVC != null)
            {
                if (m_hVC.IsInvalid == false)
                {
                    VCNativeMethods.WFVirtualChannelClose(m_hVC);
                    m_hVC.SetHandleAsInvalid();
                }

                m_hVC = null;
            }
            return ANP_STATUS.ANP_K_SUCCESS;
        }

        /// <summary>
        /// Sends only if FixUpPacket on m_NPRequest succeeds. The bytes written are the whole
        /// static ClientNetPacket.RawDataBuff, and that buffer is zero-filled on every exit after
        /// FixUpPacket, whether the write succeeded, failed or was never attempted.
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
                bRetValue = VCNativeMethods.WFVirtualChannelWrite(m_hVC, ClientNetPacket.RawDataBuff, ClientNetPacket.RawDataBuff.Length, ref iBytesWritten);
                if (bRetValue == false)
                {
                    // A failed write closes the channel and is reported as ANP_K_NOCLIENT, so
                    // later writes and reads get ANP_K_INVHND until OpenVC is called again.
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
        /// reset only after the first chunk arrives, so a failed or timed-out read leaves the
        /// previous response in place. A chunk of zero bytes leaves the count at 0, skips the loop
        /// and yields ANP_K_APPFAULT.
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
        /// Repeats one-second WFVirtualChannelRead calls until one returns a nonzero status or the
        /// attempts run out. If more than 6 bytes are already counted, it returns success without
        /// reading.
        /// </summary>
        private ANP_STATUS ReadVCChunk(uint iTimeout)
        {
            int iStatus = 0;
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
            // seconds and using integer division: 0 ms gives 3 attempts, 2500 ms gives 5, and 3000
            // ms gives 6.
            iTimeout = (iTimeout + 3000) / 1000;
            // Reads land in a 2044-byte unmanaged block, which each return path below frees.
            IntPtr pData = Marshal.AllocHGlobal(ANP_K_READBUFSIZE);
            try
            {
                for (iLoopCount = 0; iLoopCount < iTimeout && iStatus == 0; iLoopCount++)
                {
                    // A nonzero status ends the loop, and iBytesRead then holds that call's byte
                    // count.
                    iStatus = VCNativeMethods.WFVirtualChannelRead(m_hVC, 1000, pData, ANP_K_READBUFSIZE, ref iBytesRead);
                }
            }
            catch (System.DllNotFoundException)
            {
                Marshal.FreeHGlobal(pData);
                return ANP_STATUS.ANP_K_GENERR;
            }

            if (iStatus == 0)
            {
                // Every attempt failed: Win32 error 0x102 (258, a wait timeout) maps to
                // ANP_K_TIMEOUT and any other code maps to ANP_K_GENERR.
                int iLastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(pData);
                if (iLastError == 0x102) // 258 = timeout
                {
                    return ANP_STATUS.ANP_K_TIMEOUT;
                }
                else
                {
                    return ANP_STATUS.ANP_K_GENERR;
                }
            }

            // The new array is sized to the bytes received, so m_buffer.Length matches the count
            // passed on to RawDataAppend.
            m_buffer = new byte[iBytesRead];
            System.Runtime.InteropServices.Marshal.Copy(pData, m_buffer, 0, iBytesRead);
            Marshal.FreeHGlobal(pData);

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
        /// attempts. Every failure, including a timeout or a closed channel, becomes ANP_K_GENERR,
        /// and success also requires the reply opcode to be OC_RESP_PURGE_BUFFS.
        /// </summary>
        public ANP_STATUS PurgeBuffer()
        {
            m_NPRequest.SetOpcode(ClientNetPacket.NPTypeOpCode.OC_REQ_PURGE_BUFFS);
            ANP_STATUS anpStatus = DoRequest(3000);
            if (anpStatus != ANP_STATUS.ANP_K_SUCCESS)
            {
                return ANP_STATUS.ANP_K_GENERR;
            }
            // This checks the opcode on the response packet.
            if (m_NPResponse.GetOpcode() != ClientNetPacket.NPTypeOpCode.OC_RESP_PURGE_BUFFS)
            {
                return ANP_STATUS.ANP_K_GENERR;
            }
            return ANP_STATUS.ANP_K_SUCCESS;
        }

        // Native methods for the Virtual Channel.
        internal static class VCNativeMethods
        {
            /// <summary>
            /// If Wfapi.dll is missing, the first call throws DllNotFoundException, which OpenVC
            /// and ReadVCChunk catch. MarshalAs LPStr overrides CharSet.Unicode, so the channel
            /// name is passed as an ANSI string.
            /// </summary>
            [DllImport("Wfapi.dll", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = true)]

            public static extern SafeFileHandle WFVirtualChannelOpen(IntPtr server,
                int sessionId,
                [MarshalAs(UnmanagedType.LPStr)] string virtualName);

            /*
                DWORD ICADECL WFVirtualChannelQuery(
                   HANDLE opaque_data,
                   enum WFVirtualClassCommand cmd,
                   PWFVIRTUALCHANNELDATA out_data,
                   PDWORD data_length
                )
            */
            [DllImport("Wfapi.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]

            [return: MarshalAs(UnmanagedType.I4)]
            public static extern bool WFVirtualChannelQuery(
                SafeFileHandle channelHandle,
                [MarshalAs(UnmanagedType.U4)] int queryType,
                [Out] IntPtr buffer,
                [MarshalAs(UnmanagedType.U4)] out Int32 bytesReaded);

            /// <summary>
            /// Takes the same SafeFileHandle; CloseVC marks it invalid after this call.
            /// </summary>
            [DllImport("Wfapi.dll", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = true)]

            public static extern bool WFVirtualChannelClose(SafeFileHandle channelHandle);

            /// <summary>
            /// Sends length bytes from the managed array and reports the count in bytesWritten;
            /// WriteVCPacket checks only the bool result.
            /// </summary>
            [DllImport("Wfapi.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]

            public static extern bool WFVirtualChannelWrite(SafeFileHandle channelHandle,
                byte[] buffer,
                int length,
                ref int bytesWritten);

            /// <summary>
            /// Returns an int status that ReadVCChunk treats as success when nonzero. The call
            /// fills the unmanaged buffer with up to length bytes and reports the count in
            /// bytesReaded; ReadVCChunk passes 1000 as the timeout on each call.
            /// </summary>
            [DllImport("Wfapi.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]

            [return: MarshalAs(UnmanagedType.I4)]
            public static extern int WFVirtualChannelRead(
                SafeFileHandle channelHandle,
                [MarshalAs(UnmanagedType.U4)] uint timeout,
                [Out] IntPtr buffer,
                [MarshalAs(UnmanagedType.U4)] int length,
                [MarshalAs(UnmanagedType.U4)] ref int bytesReaded);
        }
    }
}
