using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;

namespace Device
{
   /// <summary>
   /// Header fields, segment fields and the message buffer are static, so every instance of this
   /// class shares one packet state.
   /// </summary>
   internal class ClientNetPacket
    {
        /* full packet size is packet header plus data plus checksum */
        public const int SIZE_NETPACKETHDR = 6;


        /* segment header */
        public const int SIZE_NETPACKETSEG = 3;

        /* used for checksum msg ID when there are no segments */
        private const int NPC_K_NOSEGMENTSSUM = 0xFFFF;

        /* maximum buffer size */
        private const int NPC_K_MAXBUFSIZE = 16378;

        /* flags for the set bufsize function */
        private const int NPC_K_DEFBUFSIZE = 64;
        /// <summary>
        /// Size used when SetOpcode finds no buffer yet; AllocBuffer rounds it to a 64-byte step.
        /// </summary>
        private int m_iDefSize = NPC_K_DEFBUFSIZE;
        private const int NPC_K_INCBUFSIZE = 64;
        private const int NPC_K_MAXSEGSIZE = 2048;
        /// <summary>
        /// Mask that clears the low six bits, rounding a size down to a multiple of 64.
        /// </summary>
        private const uint NPC_M_DEFBUFSIZE = 0xFFFFFFC0;


        /// <summary>
        /// main op codes - these are the request and response codes for 
        /// each operation
        /// </summary>
        public enum NPTypeOpCode
        {
            OC_INVALID,
            OC_REQ_RESET,
            OC_RESP_RESET,
            OC_REQ_POLL,
            OC_RESP_POLL,
            OC_READ_CANCEL,
            OC_REQ_OPEN_PORT = 9,
            OC_RESP_OPEN_PORT,
            OC_REQ_CLOSE_PORT,
            OC_RESP_CLOSE_PORT,
            OC_REQ_DATA_WRITE = 15,
            OC_RESP_DATA_WRITE,
            OC_REQ_DATA_READ,
            OC_RESP_DATA_READ,
            OC_REQ_DATA_READ_BUFFERED = 19,
            /// <summary>
            /// Two members share each of the values 18 and 19, so a raw header byte of 18 or 19 can
            /// match either name.
            /// </summary>
            OC_RESP_DATA_READ_BUFFERED = 18,
            OC_REQ_DATA_READ_BUFFERED_WRITE = 20,
            OC_REQ_PURGE_BUFFS = 31,
            OC_RESP_PURGE_BUFFS
        };

        /// <summary>
        /// segment op codes - these are the op codes that define what the 
        /// information is in the data buffer attached to each segment
        /// </summary>
        public enum NPTypeSegCode
        {
            SC_INVALID,
            SC_STATUS,
            SC_CHANNEL,
            SC_PORT_NAME,
            SC_PORT_BAUD,
            SC_TIMEOUT,
            SC_DATASIZE,
            SC_DATA_BLOCK,
            SC_LAST_OS_ERR = 100,
            SC_STS_TEXT = 200,
            SC_Other = 201
        };

        /// <summary>
        /// status values - these are returned with the response almost all 
        /// of the time - provide basic status info
        /// </summary>
        public enum NPTypeStatus
        {
            SV_SUCCESS = 1,
            SV_TIMEOUT,
            SV_INVALID_CHAN,
            SV_DEV_NOT_FOUND,
            SV_INVALID_ARG,
            SV_CLIENT_FAULT,
            SV_DEV_WRITE_ERROR,
            SV_DEV_READ_ERROR,
            SV_IO_CANCELLED
        };

        /// <summary>
        /// this is a status code result for all the API calls
        /// </summary>
        public enum NetPacketSts
        {
            NPS_K_UNKNOWN, /* always zero - to check for initial state */

            NPS_K_SUCCESS, /* return value for all client and server functions */

            NPS_K_NOTINIT,
            NPS_K_PACKETSTRUCT,
            NPS_K_PACKETSIZE,
            NPS_K_CHECKSUM,
            NPS_K_SEGMENTSIZE,
            NPS_K_SEGMENTCNT,
            NPS_K_ALLOCMEM,
            NPS_K_NOMORESEGS,
            NPS_K_READSOCK,
            NPS_K_WRITESOCK,

            NPS_K_Last, /* value marker for end of list - not actually used as a return code 
                          - not a valid value */
            NPS_K_TIMEOUT
        };

        /// <summary>
        /// international packet header structure
        /// </summary>
        internal class NetPacketHdr
        {
            /// <summary>
            /// Header fields are kept little-endian in the buffer: size at bytes 0-1, sum at 2-3,
            /// segment count at 4, opcode at 5.
            /// </summary>
            private static UInt16 m_uwPktSize;
            /// <summary>
            /// USHORT - message data size - total of all the segment sizes
            /// (includes segment header sizes)
            /// </summary>
            public static UInt16 PktSize
            {
                get { return NetPacketHdr.m_uwPktSize; }
                set { NetPacketHdr.m_uwPktSize = value; }
            }
            private static UInt16 m_uwSumMsg;

            /// <summary>
            /// USHORT - ones complement of the entire packet data
            /// (header + checksum of zero + packet data)
            /// </summary>
            public static UInt16 SumMsg
            {
                get { return NetPacketHdr.m_uwSumMsg; }
                set { NetPacketHdr.m_uwSumMsg = value; }
            }
            private static byte m_ucPktSegs;

            /// <summary>
            ///  UCHAR - number of segments in the message data
            /// </summary>

            public static byte PktSegs
            {
                get { return NetPacketHdr.m_ucPktSegs; }
                set { NetPacketHdr.m_ucPktSegs = value; }
            }
            private static NPTypeOpCode m_ucPktOpCode;
            /// <summary>
            /// UCHAR - message op code <NPTypeOpCode>
            /// </summary>
            public static NPTypeOpCode PktOpCode
            {
                get { return NetPacketHdr.m_ucPktOpCode; }
                set { NetPacketHdr.m_ucPktOpCode = value; }
            }

            public static void PopulatePktHdr(byte[] buffer)
            {

                // Low byte first; for example bytes 0x10,0x00 give a data size of 16.
                m_uwPktSize = (ushort)((buffer[1] << 8) | buffer[0]);
                m_uwSumMsg = (ushort)((buffer[3] << 8) | buffer[2]);
                m_ucPktSegs = buffer[4];
                m_ucPktOpCode = (NPTypeOpCode)buffer[5];
            }

        }

        /// <summary>
        /// international packet segment structure
        /// </summary>
        public class NetPacketSeg
        {
            private static UInt16 m_uwSegSize;

            /// <summary>
            /// USHORT - segment buffer data size
            /// </summary>
            public static UInt16 SegSize
            {
                get { return NetPacketSeg.m_uwSegSize; }
                set { NetPacketSeg.m_uwSegSize = value; }
            }
            private static NPTypeSegCode m_ucSegType;


            /// <summary>
            /// UCHAR - segment type <NPTypeSegCode>
            /// </summary>
            public static NPTypeSegCode SegType
            {
                get { return NetPacketSeg.m_ucSegType; }
                set { NetPacketSeg.m_ucSegType = value; }
            }

            public static void populateSegment(byte[] buffer, int index)
            {
                // Segment size is read little-endian from the first two bytes of the segment
                // header and the type from the third.
                m_uwSegSize = (ushort)((buffer[index + 1] << 8) | buffer[index]);
                m_ucSegType = (NPTypeSegCode)buffer[index + 2];
            }

        }

        private int m_iBufUsed;
        private int m_iSegPos;
        private int m_iSegCnt;
        private int m_iSelSeg;
        private int m_iIndex;

        private static byte[] m_buffer;
        /// <summary>
        /// message buffer ptr
        /// </summary>
        public static byte[] RawDataBuff
        {
            get { return ClientNetPacket.m_buffer; }
        }


        /// <summary>
        /// set up a clean msg buffer for sending a msg
        /// - make sure there is at least a default size buffer
        /// - zero the entire header then set the op code
        /// </summary>
        /// <param name="eOpcode">NPTypeOpCode - opcode value to set in msg header</param>
        /// <returns></returns>
        public bool SetOpcode(NPTypeOpCode eOpcode)
        {
            // An existing buffer is reused as is; only the header and counters are reset below.
            if (ClientNetPacket.m_buffer == null && !AllocBuffer(m_iDefSize, false))
                return false;

            // reset the msg
            NetPacketHdr.PktSize = 0;
            // An empty message carries 0xFFFF as its sum, the same value ParsePacket accepts for a
            // zero-size packet.
            NetPacketHdr.SumMsg = NPC_K_NOSEGMENTSSUM;
            NetPacketHdr.PktSegs = 0;
            NetPacketHdr.PktOpCode = eOpcode;

            m_iBufUsed = SIZE_NETPACKETHDR;
            m_iSegPos = 0;
            m_iSegCnt = 0;

            /* fill the buffer with header and return */
            CommsUtilities.CopyArray(BitConverter.GetBytes(NetPacketHdr.PktSize), 0, m_buffer, 0, 2);
            // BitConverter writes in machine byte order, which matches the little-endian read in
            // PopulatePktHdr only on little-endian hosts.
            CommsUtilities.CopyArray(BitConverter.GetBytes(NetPacketHdr.SumMsg), 0, m_buffer, 2, 2);
            m_buffer[4] = NetPacketHdr.PktSegs;
            m_buffer[5] = (byte)NetPacketHdr.PktOpCode;

            return true;
        }

        /// <summary>
        /// add a segment to the message buffer - grows the buffer according 
        /// to how the buffer was initialized-
        /// </summary>
        /// <param name="eSegType">NPTypeSegCode - segment type</param>
        /// <param name="data">byte* - pointer to the data</param>
        /// <param name="iDataSize">int - number of bytes of data.</param>
        /// <returns>Ok if successful</returns>
        public int AddSegment(NPTypeSegCode eSegType, byte[] data, int iDataSize)
        {
            int iBufNeeded = 0;
            int iBufSize = 0;

            /* make sure the buffer has been allocated - return if not */
            if (ClientNetPacket.m_buffer == null)
                return (int)NetPacketSts.NPS_K_NOTINIT;

            /* make sure we've set the header opcode - return if not */
            if (NetPacketHdr.PktOpCode == NPTypeOpCode.OC_INVALID)
                return (int)NetPacketSts.NPS_K_NOTINIT;

            /* check the sizes and return an error if appropriate - we don't check
             * for no data - allow for an empty segment */
            if (iDataSize < 0 || iDataSize > NPC_K_MAXSEGSIZE)
                return (int)NetPacketSts.NPS_K_SEGMENTSIZE;

            /* check the buffer size and grow the buffer if we need to */
            iBufNeeded = m_iBufUsed + iDataSize; // add space for the segment header below
            iBufNeeded += SIZE_NETPACKETSEG;

            iBufSize = ClientNetPacket.m_buffer.Length;
            // Grows in 64-byte steps; for example 70 bytes needed with a 64-byte buffer gives 128.
            for (; iBufNeeded > iBufSize; iBufSize += NPC_K_INCBUFSIZE) ;

            // bCopy is true so the header and segments already written survive the resize.
            if (iBufSize > m_buffer.Length && !AllocBuffer(iBufSize, true))
                return (int)NetPacketSts.NPS_K_ALLOCMEM;

            /* set the segment header */
            NetPacketSeg.SegSize = (UInt16)iDataSize;
            NetPacketSeg.SegType = eSegType;

            byte[] arrSegSize = BitConverter.GetBytes(NetPacketSeg.SegSize);
            CommsUtilities.CopyArray(arrSegSize, 0, m_buffer, m_iBufUsed, arrSegSize.Length);
            // The 2-byte size is followed by a 1-byte type, making up the 3-byte segment header.
            m_iBufUsed += 2;
            m_buffer[m_iBufUsed] = (byte)NetPacketSeg.SegType;
            m_iBufUsed += 1;

            if (iDataSize > 0)
            {
                /* copy the data that goes with the segment */
                CommsUtilities.CopyArray(data, 0, m_buffer, m_iBufUsed, iDataSize);
            }

            /* set updated counters */
            m_iBufUsed += iDataSize;
            m_iSegCnt++;

            /* save some state and setup the packet header */
            NetPacketHdr.PktSize = (UInt16)(m_iBufUsed - SIZE_NETPACKETHDR);
            NetPacketHdr.PktSegs = (Byte)m_iSegCnt;

            // The sum at bytes 2-3 is left stale here; FixUpPacket must be called after the last
            // segment and before sending.
            CommsUtilities.CopyArray(BitConverter.GetBytes(NetPacketHdr.PktSize), 0, m_buffer, 0, 2);
            m_buffer[4] = NetPacketHdr.PktSegs;

            return (int)NetPacketSts.NPS_K_SUCCESS;
        }



        /// <summary>
        /// return the packet opcode
        /// </summary>
        /// <returns>NPTypeOpCode if successful, else OC_INVALID</returns>
        public NPTypeOpCode GetOpcode()
        {
            /* make sure the buffer has been allocated - return if not */
            if (ClientNetPacket.m_buffer == null)
                return NPTypeOpCode.OC_INVALID;

            return NetPacketHdr.PktOpCode;

        }

        /// <summary>
        /// finish and prepare the message buffer - calculate and stuff in the
        /// check-sum - this function can be called more than once as needed
        /// </summary>
        /// <returns>Returns packet status</returns>
        public NetPacketSts FixUpPacket()
        {
            // An array length is never negative, so this check never returns early; a null buffer
            // throws instead.
            if (ClientNetPacket.m_buffer.Length < 0)
                return NetPacketSts.NPS_K_PACKETSTRUCT;

            /* calculate the sum on the pkt - stuff len could change, etc */
            NetPacketHdr.SumMsg = CalculateSum();

            CommsUtilities.CopyArray(BitConverter.GetBytes(NetPacketHdr.SumMsg), 0, ClientNetPacket.m_buffer, 2, 2);
            return NetPacketSts.NPS_K_SUCCESS;
        }


        /// <summary>
        /// allocate buffer - grow a buffer - handle invalid nBufSize - the new 
        /// size of the buffer must be a multiple of NPC_K_INCBUFSIZE and can 
        /// never be > 16384 - the number will be adjusted if needed
        /// </summary>
        /// <param name="iNewSize"></param>
        /// <param name="bCopy"></param>
        /// <returns></returns>
        private bool AllocBuffer(int iNewSize, bool bCopy)
        {
            /* check the size and divide it to something understandable */
            if (iNewSize < SIZE_NETPACKETHDR)
                iNewSize = NPC_K_DEFBUFSIZE;

            /* adjust to an even increment and check the size one last time */
            int iTemp = iNewSize & ~NPC_K_INCBUFSIZE;
            // The test masks with ~64 rather than 63, so any size other than 0 or 64 takes this
            // step. For example, 64 stays 64, while 70 becomes 134 and then 128.
            if (iTemp > 0)
            {
                iNewSize += NPC_K_INCBUFSIZE;
                iNewSize = (int)((uint)iNewSize & NPC_M_DEFBUFSIZE);
            }

            int iBufLen = m_buffer == null ? 0 : m_buffer.Length;

            if (iNewSize > iBufLen)
            {
                if (m_buffer == null)
                {
                    m_buffer = new byte[iNewSize];
                }
                else
                {
                    if (bCopy)
                    {
                        // Array.Resize keeps the existing bytes and zero-fills the added tail.
                        System.Array.Resize(ref m_buffer, iNewSize);
                    }
                    else
                    {
                        bCopy = false;
                    }
                }
                iBufLen = iNewSize;
            }

            /* initialize the buffer */
            if (!bCopy)
            {
                // Only the static header properties and counters are cleared here; the bytes
                // already in the buffer stay unchanged.
                NetPacketHdr.PktSize = 0;
                NetPacketHdr.SumMsg = NPC_K_NOSEGMENTSSUM;
                NetPacketHdr.PktSegs = 0;
                NetPacketHdr.PktOpCode = NPTypeOpCode.OC_INVALID;

                m_iBufUsed = 0;
                m_iSegPos = 0;
                m_iSegCnt = 0;
            }

            return true;
        }

        /// <summary>
        /// return ptr to first segment in buffer
        /// </summary>
        /// <returns>NetPacketSts. NPS_K_SUCCESS if success, else NPS_K_NOMORESEGS </returns>
        public NetPacketSts MoveFirstSeg()
        {
            // make sure there are some segments
            if (m_iSegCnt == 0)
            {
                m_iSegPos = 0;
                return NetPacketSts.NPS_K_NOMORESEGS;
            }

            // position to first
            m_iSegPos = SIZE_NETPACKETHDR;
            m_iSelSeg = 0;

            return NetPacketSts.NPS_K_SUCCESS;
        }

        /// <summary>
        ///  return next segment in buffer
        /// </summary>
        /// <param name="eSegType">NPTypeSegCode - Reference variable, segment type</param>
        /// <param name="iDataSize">int - reference variable -number of bytes of data.</param>
        /// <param name="data">packet data pointer to the data.</param>
        /// <returns>ENetPacketSts - status</returns>
        public NetPacketSts GetNextSegment(ref NPTypeSegCode eSegType, ref byte data, int iDataSize)
        {
            // make sure there are some segments
            if (m_iSelSeg >= m_iSegCnt)
            {
                m_iSegPos = 0;
                return NetPacketSts.NPS_K_NOMORESEGS;
            }

            // no checking needed since the semi-parsed msg is alwasy ok
            NetPacketSeg.populateSegment(m_buffer, m_iSegPos);

            eSegType = NetPacketSeg.SegType;

            iDataSize = NetPacketSeg.SegSize;

            if (iDataSize > 0)
                data = m_buffer[m_iSegPos + SIZE_NETPACKETSEG];
            else
                data = 0;

            /* point to the next one */
            m_iSelSeg++;
            if (m_iSelSeg < m_iSegCnt)
                m_iSegPos += (SIZE_NETPACKETSEG + iDataSize);
            else
            {
                m_iSegPos = 0;
            }

            return NetPacketSts.NPS_K_SUCCESS;
        }

        public NetPacketSts RawDataAppend(int iSize, byte[] data)
        {
            int iTemp = 0;

            // A zero-length read is reported as an allocation failure rather than as an incomplete
            // packet.
            if (iSize == 0)
                return NetPacketSts.NPS_K_ALLOCMEM;

            m_iIndex = 0;

            if (m_iBufUsed < SIZE_NETPACKETHDR)
            {
                int iBufLen = m_buffer == null ? 0 : m_buffer.Length;

                if (iBufLen < SIZE_NETPACKETHDR && !AllocBuffer(SIZE_NETPACKETHDR, true))
                    return NetPacketSts.NPS_K_ALLOCMEM;

                // First gathers exactly the 6 header bytes, which may arrive across several calls;
                // m_iIndex records how much of this chunk the header consumed.
                iTemp = SIZE_NETPACKETHDR - m_iBufUsed;
                if (iTemp > iSize)
                    iTemp = iSize;

                if (iTemp > 0)
                {
                    CommsUtilities.CopyArray(data, 0, m_buffer, m_iBufUsed, iTemp);
                    m_iBufUsed += iTemp;
                    iSize -= iTemp;
                    m_iIndex += iTemp;
                }

                // The header is still incomplete, so the caller must append more bytes.
                if (m_iBufUsed < SIZE_NETPACKETHDR)
                    return NetPacketSts.NPS_K_UNKNOWN;

            }

            // The header is re-read on every call once complete, and the buffer is grown to hold
            // header plus declared data.
            NetPacketHdr.PopulatePktHdr(ClientNetPacket.m_buffer);

            AllocBuffer((int)NetPacketHdr.PktSize + SIZE_NETPACKETHDR, true);

            // Bytes still owed to the declared size; any extra in this chunk beyond that is not
            // copied.
            iTemp = (int)NetPacketHdr.PktSize - (m_iBufUsed - SIZE_NETPACKETHDR);
            if (iTemp > iSize)
                iTemp = iSize;

            if (iTemp > 0)
            {
                // Reads from m_iIndex, which skips the bytes of this chunk that were used for the
                // header. ParsePacket resets it to zero.
                CommsUtilities.CopyArray(data, m_iIndex, m_buffer, m_iBufUsed, iTemp);
                m_iBufUsed += iTemp;
                iSize -= iTemp;
            }


            // Only a fully received packet is parsed; otherwise NPS_K_UNKNOWN means more data is
            // needed.
            if (NetPacketHdr.PktSize == m_iBufUsed - SIZE_NETPACKETHDR)
            {
                return ParsePacket();
            }

            return NetPacketSts.NPS_K_UNKNOWN;
        }


        /// <summary>
        /// calculate the check sum for the entire message buffer - add up the 
        /// packet header plus all the segment headers with data - but not 
        /// "SumMsg" in the packet header - since some things have changed, this 
        /// is called by fixUpPacket and is only accessable by the server
        /// </summary>
        /// <returns>UInt16 : pkt sum</returns>
        private UInt16 CalculateSum()
        {
            // Sums the data bytes after the header as an int and keeps the low 16 bits; the header
            // is not included.
            int sum = 0;
            int iSize = 0;

            /* get the size of the packet */
            NetPacketHdr.PopulatePktHdr(ClientNetPacket.m_buffer);


            int i = SIZE_NETPACKETHDR;
            iSize = (int)NetPacketHdr.PktSize;

            /* check for no segs */
            if (iSize == 0)
                sum = NPC_K_NOSEGMENTSSUM;

            /* sum the buffer data */
            for (; iSize-- > 0; sum += m_buffer[i], i++) ;

            /* trim off any excess (sometimes happens when no segments) */
            return (UInt16)(sum & NPC_K_NOSEGMENTSSUM);
        }

        /// <summary>
        /// reset a server packet to its initial state
        /// </summary>
        public void Reset()
        {
            // Also clears the shared receive buffer that ParsePacket fills from data segments.
            ClientAppNetPkt.RxBuffer.Clear();

            m_iBufUsed = m_iSegCnt = m_iSegPos = 0;
        }

        /// <summary>
        /// parse a packet for all the segments (after it has been read in)
        /// - there is a problem with this parser in that it can't distinguish
        /// between a half parsed and a full parsed packet since they are the 
        /// same
        /// </summary>
        private NetPacketSts ParsePacket()
        {
            /* init params */
            m_iIndex = 0;
            // The segment walk below counts segments into m_iSegCnt; MoveFirstSeg and
            // GetNextSegment rely on that count.
            m_iSelSeg = 0;
            m_iSegPos = 0;
            m_iSegCnt = 0;

            /* make sure the packet is at least the right size */
            if (NetPacketHdr.PktSize + SIZE_NETPACKETHDR != m_iBufUsed)
                return NetPacketSts.NPS_K_PACKETSIZE;

            /* make sure there is something in the packet before we try to 
                checksum a negative size or mistake a msg that doesnt have a 
                checksum for a msg with bad check sum */
            if (NetPacketHdr.PktSize == 0)
            {
                // An empty packet is valid only when it carries the 0xFFFF no-segment marker.
                if (NetPacketHdr.SumMsg == NPC_K_NOSEGMENTSSUM)
                    return NetPacketSts.NPS_K_SUCCESS;

                return NetPacketSts.NPS_K_CHECKSUM;
            }

            /* check for a valid packet size */
            if (NetPacketHdr.PktSize < SIZE_NETPACKETSEG)
                return NetPacketSts.NPS_K_PACKETSIZE;

            /* check the packet check sum */
            if (NetPacketHdr.SumMsg != CalculateSum())
                return NetPacketSts.NPS_K_CHECKSUM;

            // Segment walk starts right after the 6-byte header.
            int bufIndex = 6;
            /* loop though and check pkt seg data  */
            while (bufIndex < m_iBufUsed)
            {
                /* make sure the segment header lies inside the packet */
                if (bufIndex + SIZE_NETPACKETSEG > m_iBufUsed)
                    return NetPacketSts.NPS_K_PACKETSIZE;

                NetPacketSeg.populateSegment(m_buffer, bufIndex);

                /* check for a valid seg size */
                if (NetPacketSeg.SegSize > NPC_K_MAXSEGSIZE)
                    return NetPacketSts.NPS_K_SEGMENTSIZE;

                /* make sure the segment data lies inside the packet */
                if (bufIndex + SIZE_NETPACKETSEG + NetPacketSeg.SegSize > m_iBufUsed)
                    return NetPacketSts.NPS_K_SEGMENTSIZE;

                // Only channel, data size, data block and status segments are accepted; any other
                // type fails the whole packet.
                switch (NetPacketSeg.SegType)
                {
                    case NPTypeSegCode.SC_CHANNEL:
                    case NPTypeSegCode.SC_DATASIZE:
                        /* nothing to do */
                        break;

                    case NPTypeSegCode.SC_DATA_BLOCK:
                        {
                            byte[] buffer = new byte[NetPacketSeg.SegSize];
                            Array.Copy(m_buffer, bufIndex + 3, buffer, 0, NetPacketSeg.SegSize);
                            // Data blocks are appended in order to the shared receive buffer, even
                            // when a later segment rejects the packet.
                            ClientAppNetPkt.RxBuffer.AddRange(buffer);
                            break;
                        }
                    case NPTypeSegCode.SC_STATUS:

                        if (NetPacketSeg.SegSize < 1)
                            return NetPacketSts.NPS_K_SEGMENTSIZE;

                        // The status is the first data byte of the segment.
                        NPTypeStatus respSts = (NPTypeStatus)m_buffer[bufIndex + 3];

                        switch (respSts)
                        {
                            case NPTypeStatus.SV_SUCCESS:
                                /* nothing to do */
                                break;

                            case NPTypeStatus.SV_TIMEOUT:
                                return NetPacketSts.NPS_K_TIMEOUT;

                            // A missing device is reported to the caller as a timeout.
                            case NPTypeStatus.SV_DEV_NOT_FOUND:
                                return NetPacketSts.NPS_K_TIMEOUT;

                            case NPTypeStatus.SV_IO_CANCELLED:
                                /* nothing to do */
                                break;

                            // Every other status, including undefined values, is reported as a
                            // read error.
                            default:
                                return NetPacketSts.NPS_K_READSOCK;

                        }
                        break;

                    default:
                        return NetPacketSts.NPS_K_READSOCK;

                }

                // Moves past the 3-byte segment header and its data to the next segment.
                bufIndex += NetPacketSeg.SegSize + 3;
                m_iSegCnt++;
            }

            return NetPacketSts.NPS_K_SUCCESS;
        }
    }
}
