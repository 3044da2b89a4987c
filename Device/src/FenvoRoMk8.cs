/*
 * Drives serial exchanges with an Mk8 device as a chain of small step handlers. A public entry
 * method opens the port, sets mm_state and sends the first packet. Each later handler gets the
 * Comms message type for the current step (TX or RX done, error, timeout or abort), sends or reads
 * the next packet and moves mm_state on. The flows are exam upload, live and calibration capture,
 * Today List patient download, module and clock queries that block a caller on an AutoResetEvent,
 * and firmware upgrade. Every step shares mm_pkt_buf, so a step must finish reading it before the
 * next send rebuilds it, and results reach the caller through the On...Event callbacks.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;


namespace Device
{
    /// <summary>
    /// Overrides the FenvoRo step handlers. Model-specific answers such as capabilities and device
    /// details are passed on to the static m_mmDeviceMk8 object that CreateDeviceObject picks.
    /// </summary>
    internal class FenvoRoMk8 : FenvoRo
    {
        #region PT_PC_PATIENT constants

        /// <summary>
        /// These aliases are constants so that ProcessCreatePatient can use them as case labels in
        /// its switch on mm_comms.PktType, where only constant expressions are allowed.
        /// </summary>
        private const MMPacket.PacketType PT_PC_PATIENT_ACK = MMPacket.PacketType.PT_ACK_PC_PATIENT_OPERATION;
        private const MMPacket.PacketType PT_FAIL           = MMPacket.PacketType.PT_EX_NACK;
        private const MMPacket.PacketType PT_PC_PATIENT     = MMPacket.PacketType.PT_PC_PATIENT_OPERATION;

        #endregion
        /// <summary>
        /// Static, so it is shared by every instance. CreateDeviceObject replaces it, and
        /// GetCapabilities and DeviceDetails dereference it, so one of the two Mk8 model objects
        /// must be created first or those calls throw NullReferenceException.
        /// </summary>
        private static FenvoRoMk8 m_mmDeviceMk8;
        /// <summary>
        /// Static list of serial numbers that ProcessSerialNumber has already seen in this process.
        /// A serial found here skips the clock check, so each device's clock is compared at most
        /// once until the process restarts.
        /// </summary>
        private static ArrayList m_ml8SerialNumbers = new ArrayList();
        /// <summary>
        /// The request packet that ProcessOpenBitmap sends once the wait-bitmap step, and on newer
        /// firmware the data-version step, has completed. Each upload entry point sets it before
        /// opening the port.
        /// </summary>
        private MMPacket.PacketType m_nextPacket;
        /// <summary>
        /// Static, so a result found by GetInstalledModules on one instance can be read through the
        /// properties from any instance.
        /// </summary>
        private static bool m_spirometryInstalled;
        private static bool m_mvvInstalled;
        /// <summary>
        /// Holds the parsed Today List from DownloadTodayList through the per-patient handlers.
        /// m_patient_count is the index of the patient currently being sent.
        /// </summary>
        private TodayListXmlReader m_xmlTDLReader = new TodayListXmlReader();
        public static bool IsSpirometryInstalled { get { return m_spirometryInstalled; } set { m_spirometryInstalled = value; } }
        public static bool IsMVVInstalled { get { return m_mvvInstalled; } set { m_mvvInstalled = value; } }

        #region PT_PC_PATIENT operation ENUMs

        /// <summary>
        /// ProcessCreatePatient casts the first byte of the acknowledgement straight to this enum.
        /// Member order therefore fixes the wire values, counting up from 0: for example, byte 5
        /// reads as TDL_PATACK_MAXPATS. Inserting or reordering members silently changes that
        /// mapping.
        /// </summary>
        public enum TDLPcPatientAckCodes
        {
            TDL_PATACK_NOERROR,		    // There were no problems processing this command.
            TDL_PATACK_PATEXISTS,		// Patient already exists (this will also be sent if ID is null).
            TDL_PATACK_FAILED,		    // Failed to created the Patient in the DB.
            TDL_PATACK_NOTINDB,		    // When updating patient, couldn't find a matching ID in the db.
            TDL_PATACK_DBERROR,		    // Some other DB error.
            TDL_PATACK_MAXPATS,		    // No more pats can be added to the list.
            TDL_PATACK_UNSAVEDDATA,		// There is unsaved data to be sent
        }

        #endregion

        /****************************************************************************************************************************************/
        /****************************************************************************************************************************************/

        public override ulong GetCapabilities()
        {
            // Runs the module query on a thread-pool thread and blocks here on autoEvent until a
            // handler sets it. InstalledModules stores the event as m_stateInfo, and the
            // completion, error and timeout branches of GetInstalledModules set it. WaitOne is
            // called without a timeout, so this call only returns once one of those branches has
            // run.
            ThreadPool.QueueUserWorkItem(InstalledModules, autoEvent);  			
            autoEvent.WaitOne();
            // By the time this call runs, the module scan has finished and the static MVV and
            // spirometry flags are current. The returned value comes from the model object chosen
            // by CreateDeviceObject.
            return m_mmDeviceMk8.GetCapabilities();
        }

        /// <summary>
        /// Worker body for GetCapabilities. It opens m_port at a fixed 115200 baud, then asks the
        /// unit for its modules. If the send cannot start, it goes idle, closes the port and
        /// releases the waiting caller at once.
        /// </summary>
        private void InstalledModules(Object stateInfo)
        {
            // Kept in a field because the reply is handled later in GetInstalledModules, which
            // needs this event to release GetCapabilities.
            m_stateInfo = stateInfo;
            // Set before the send so that the completion of PT_UNIT_MODULES is handled as a step
            // of this query.
            mm_state = FenvoRo_State.MM_GET_INSTALLED_MODULES;
            mm_comms.OpenCommsPort(m_port, 115200);
            if (!mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_MODULES, TIMER))
            {
                mm_state = FenvoRo_State.MM_IDLE;
                mm_comms.CloseCommsPort();
                ((AutoResetEvent)m_stateInfo).Set();
            }				
        }

        /// <summary>
        /// On TX_DONE it arms a read for the modules reply. On RX_DONE it acknowledges the reply,
        /// turns the buffer into text and sets the MVV and spirometry flags from it. Completion and
        /// every listed comms failure end the same way: state idle, port closed, and the
        /// GetCapabilities caller released.
        /// </summary>
        public override void GetInstalledModules(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                {   
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);    
                    break;
                } 
                case Comms.CommsMessageType.COMMS_RX_DONE:
                {
                    mm_comms.SendAck();         
                    // Converts the full buffer length rather than a received length. The checks
                    // below are plain substring matches, so a module name anywhere in the text
                    // counts.
                    string modulesText = CommsUtilities.ConvertToString(mm_pkt_buf, 0, mm_pkt_buf.Length);
                    if (modulesText.Contains("MVV"))
                    {
                        IsMVVInstalled = true;
                    }
                    if (SpirometryInstalled(modulesText))
                    {
                        IsSpirometryInstalled = true;                       
                    }
                    mm_state = FenvoRo_State.MM_IDLE;
                    mm_comms.CloseCommsPort();
                    ((AutoResetEvent)m_stateInfo).Set();
                    break;
                }
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ABORT:    
                {
                    mm_state = FenvoRo_State.MM_IDLE;
                    mm_comms.CloseCommsPort();
                    ((AutoResetEvent)m_stateInfo).Set();
                    break;
                }
                default:
                    SendError();
                    break;
            }
        }
  
        /// <summary>
        /// Follows the same sequence as Upload but marks the request as a single-patient upload.
        /// ProcessOpenBitmap reads the ID and the flag, appends the ID to the request, then clears
        /// both. uploadMethod is cast directly to a packet type and becomes the request packet.
        /// </summary>
        public override void UploadSingle(string port, int baud, string id, int uploadMethod, int moduleNum)
        {
            m_singleUpload = true;
            m_patientID = id;
            m_moduleNumber = moduleNum;
            m_isCancelled = false;

            // The buffer is cleared first so that a zero byte follows the encoded path. That is
            // why the send length is filename.Length + 1: the path travels as a zero-terminated
            // string, here 25 characters plus the terminator, 26 bytes.
            Array.Clear(mm_pkt_buf, 0, mm_pkt_buf.Length);
            string filename = "dev0:\\BASE\\IMG\\PCComs.bmp";
            ASCIIEncoding asciiEncoder = new ASCIIEncoding();
            asciiEncoder.GetBytes(filename, 0, filename.Length, mm_pkt_buf, 0);

            m_nextPacket = (MMPacket.PacketType) uploadMethod;

            if (mm_comms.OpenCommsPort(port, baud))
            {
                // Firmware at or above EXT_RES_VERSION gets an extra step. After the bitmap send,
                // ProcessDataVersion sends PT_UPLOAD_DATA_VERSION and only then moves to
                // MM_OPEN_BITMAP. Older firmware goes straight from the bitmap send to the
                // open-bitmap step.
                if (DeviceVersion >= EXT_RES_VERSION)
                {
                    mm_state = FenvoRo_State.MM_UPLOAD_DATA_VERSION;
                }
                else
                {
                    mm_state = FenvoRo_State.MM_OPEN_BITMAP;
                }

                if (!mm_comms.SendPacket(mm_pkt_buf, (short)(filename.Length + 1), MMPacket.PacketType.PT_SHOW_WAIT_BITMAP, TIMER))
                {
                    SendError();
                }
            }
            else
            {
                SendError();
            }
        }

        /// <summary>
        /// Starts an upload of new records with PT_UPLOAD_NEW_STUFF, using the same bitmap and
        /// data-version steps as UploadSingle. It does not set m_singleUpload or m_patientID;
        /// ProcessOpenBitmap clears those after a single upload reaches it.
        /// </summary>
        public override void Upload(string port, int baud, int moduleNum)
        {
            m_isCancelled = false;
            m_moduleNumber = moduleNum;

            Array.Clear(mm_pkt_buf, 0, mm_pkt_buf.Length);
            string filename = "dev0:\\BASE\\IMG\\PCComs.bmp";
            ASCIIEncoding asciiEncoder = new ASCIIEncoding();
            asciiEncoder.GetBytes(filename, 0, filename.Length, mm_pkt_buf, 0);

            m_nextPacket = MMPacket.PacketType.PT_UPLOAD_NEW_STUFF;

            if (mm_comms.OpenCommsPort(port, baud))
            {
                if (DeviceVersion >= EXT_RES_VERSION)
                {
                    mm_state = FenvoRo_State.MM_UPLOAD_DATA_VERSION;
                }
                else
                {
                    mm_state = FenvoRo_State.MM_OPEN_BITMAP;
                }

                if (!mm_comms.SendPacket(mm_pkt_buf, (short)(filename.Length + 1), MMPacket.PacketType.PT_SHOW_WAIT_BITMAP, TIMER))
                {
                    SendError();
                }
            }
            else
            {
                SendError();
            }
        }

        /// <summary>
        /// Same sequence as Upload; only the request packet differs, PT_UPLOAD_ALL_STUFF.
        /// </summary>
        public override void UploadAll(string port, int baud, int moduleNum)
        {
            m_isCancelled = false;
            m_moduleNumber = moduleNum;

            Array.Clear(mm_pkt_buf, 0, mm_pkt_buf.Length);
            string filename = "dev0:\\BASE\\IMG\\PCComs.bmp";
            ASCIIEncoding asciiEncoder = new ASCIIEncoding();
            asciiEncoder.GetBytes(filename, 0, filename.Length, mm_pkt_buf, 0);
            
            m_nextPacket = MMPacket.PacketType.PT_UPLOAD_ALL_STUFF;

            if (mm_comms.OpenCommsPort(port, baud))
            {
                if (DeviceVersion >= EXT_RES_VERSION)
                {
                    mm_state = FenvoRo_State.MM_UPLOAD_DATA_VERSION;
                }
                else
                {
                    mm_state = FenvoRo_State.MM_OPEN_BITMAP;
                }

                if (!mm_comms.SendPacket(mm_pkt_buf, (short)(filename.Length + 1), MMPacket.PacketType.PT_SHOW_WAIT_BITMAP, TIMER))
                {
                    SendError();
                }
            }
            else
            {
                SendError();
            }
        }

        /// <summary>
        /// Runs when the wait-bitmap send, or the data-version send, completes. It builds the
        /// request payload in the cleared buffer, sends m_nextPacket and moves to MM_UPLOAD_START
        /// so the device's first answer is read as upload data. A received packet or an abort is
        /// ignored in this step.
        /// </summary>
        public override void ProcessOpenBitmap(Comms.CommsMessageType type)
        {
            short    pktLength = 0;

            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                {
                    Array.Clear(mm_pkt_buf, 0, mm_pkt_buf.Length);
                    int j = 0;
                    // For live data, UploadModule = 1, FloData = 2, or SpiroData = 3
                    // For test results, these values are totally ignored
                    // For patient upload, we only need to set UploadModule for PT_PAT_END and PT_PAT_START
                    if (m_moduleNumber >= 0)
                    {
                        // A non-negative module number adds a two-byte header: a zero, then the
                        // module number. A negative module number adds no header, leaving a
                        // zero-length payload unless a single-upload ID follows.
                        mm_pkt_buf[0] = 0;
                        mm_pkt_buf[1] = (byte)m_moduleNumber;
                        pktLength = 2;
                        j = 2;
                    }
                    if (m_singleUpload)
                    {
                        foreach (char c in m_patientID)
                        {
                            // Each char is cast to a byte, which keeps only its low eight bits,
                            // and is written after any module header.
                            mm_pkt_buf[j] = (byte)c;
                            j++;
                        }
                        // Writes the terminating zero right after the ID, counted from the end of
                        // the header, then sets the length to cover a 16-byte ID field. Example:
                        // module 1 with ID ABC gives bytes 0, 1, 'A', 'B', 'C', 0 and a length of
                        // 18. Module -1 with the same ID gives 'A', 'B', 'C', 0 and a length of
                        // 16.
                        mm_pkt_buf[pktLength + m_patientID.Length] = 0; //end of a single ID, current fix
                        if (pktLength == 0)
                        {
                            pktLength = 16;
                        }
                        else
                        {
                            pktLength += 16; //fix with option module
                        }
                        // Cleared here so that a later Upload or UploadAll sends no ID.
                        m_singleUpload = false;
                        m_patientID = null;               
                    }
                    
                    // Set before sending so the device's first reply goes to the upload-start step
                    // and not back to this bitmap step.
                    mm_state = FenvoRo_State.MM_UPLOAD_START;

                    if (!mm_comms.SendPacket(mm_pkt_buf, pktLength, m_nextPacket, TIMER))
                    {
                        SendError();
                    }

                    break;
                }
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_DONE:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// Entered after an upload entry point chose MM_UPLOAD_DATA_VERSION. On TX_DONE of the
        /// bitmap packet it sends an empty PT_UPLOAD_DATA_VERSION and moves to MM_OPEN_BITMAP, so
        /// the completion of this send runs ProcessOpenBitmap and the upload request follows.
        /// </summary>
        public override void ProcessDataVersion(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                {
                    Array.Clear(mm_pkt_buf, 0, mm_pkt_buf.Length);
                    mm_state = FenvoRo_State.MM_OPEN_BITMAP;

                    if (!mm_comms.SendPacket(mm_pkt_buf, 0, MMPacket.PacketType.PT_UPLOAD_DATA_VERSION, TIMER))
                    {
                        SendError();
                    }
                    break;
                }
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_DONE:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// Reads the upload stream at patient level. PT_PAT_START is acknowledged, parsed by
        /// PopulateMK8Patient and moves to MM_UPLOAD_EXAM to read that patient's exams.
        /// PT_UPLOAD_NEW_STUFF_END is acknowledged, closes the bitmap through EndMl8 and reports
        /// E_UPLOADCOMPLETE. A packet of the same type as the one just handled is neither acked nor
        /// parsed again; the next packet is simply read. Any other type ends in SendError.
        /// </summary>
        public override void UploadPatient(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                {                                                   
                    if (mm_comms.PktType == MMPacket.PacketType.PT_PAT_START)
                    {
                        mm_comms.SendAck();
                        // Recorded so that this handler and the other upload handlers can
                        // recognise the same packet type arriving again.
                        m_previousPktType = mm_comms.PktType;                        
                        m_formatData.PopulateMK8Patient(mm_pkt_buf, m_deviceType, m_bIsUploadNew);                       
                        mm_state = FenvoRo_State.MM_UPLOAD_EXAM;
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else if (mm_comms.PktType == MMPacket.PacketType.PT_UPLOAD_NEW_STUFF_END)
                    {
                        mm_comms.SendAck();
                        m_previousPktType = mm_comms.PktType;
                        // EndMl8 runs before the completion event, so the close-bitmap send has
                        // already started when listeners hear that the upload finished.
                        EndMl8();
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_UPLOADCOMPLETE));                        
                    }
                    else if (mm_comms.PktType == m_previousPktType)
                    {
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else
                    {
                        SendError();
                    }               
                    break;
                }   
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
                case Comms.CommsMessageType.COMMS_TX_DONE:
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// Reads packets at exam level. PT_TEST_START is parsed by PopulateMk8Test and moves to
        /// MM_MULTIPLE_PACKET for the test's data chunks. PT_EXAM_END returns to MM_UPLOAD_EXAM for
        /// the next exam or the end of the stream. Packets repeating the previous type are read
        /// past, as in UploadPatient.
        /// </summary>
        public override void UploadTests(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                {
                    if (mm_comms.PktType == MMPacket.PacketType.PT_TEST_START)
                    {
                        mm_comms.SendAck();
                        m_previousPktType = mm_comms.PktType;
                        m_formatData.PopulateMk8Test(mm_pkt_buf);
                        mm_state = FenvoRo_State.MM_MULTIPLE_PACKET;
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else if (mm_comms.PktType == MMPacket.PacketType.PT_EXAM_END)
                    {
                        mm_comms.SendAck();
                        m_previousPktType = mm_comms.PktType;
                        // The exam is stored only when TypeOfExam parses as 0. int.Parse throws
                        // FormatException on non-numeric text and OverflowException beyond the int
                        // range, and neither is caught here.
                        if (int.Parse(m_formatData.TypeOfExam(), System.Globalization.NumberFormatInfo.InvariantInfo) == 0)
                        {
                            m_formatData.AddExam();
                        }
                        mm_state = FenvoRo_State.MM_UPLOAD_EXAM;
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else if (mm_comms.PktType == m_previousPktType)
                    {
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else
                    {
                        SendError();
                    }
                    break;
                }
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
                case Comms.CommsMessageType.COMMS_TX_DONE:
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// Reassembles a test's data from numbered PT_ONE_PACKET chunks. Byte 0 carries a sequence
        /// number, and only the expected number is acknowledged and appended, so a repeated or
        /// out-of-order chunk is read past without an ack. PT_MULTIPLE_PACKET_END passes the joined
        /// bytes to PopulateMK8Results and stays in MM_MULTIPLE_PACKET.
        /// </summary>
        public override void OnePacket(Comms.CommsMessageType type)
        {
            switch (type)               
            {
                case Comms.CommsMessageType.COMMS_RX_DONE: 
                {
                    if (mm_comms.PktType == MMPacket.PacketType.PT_ONE_PACKET)
                    {
                        if (mm_pkt_buf[0] == m_sequence_num)
                        {
                            mm_comms.SendAck();
                            m_previousPktType = mm_comms.PktType;
                            m_previousSeqNumber = m_sequence_num;

                            // Each accepted chunk contributes PacketLength - 2 bytes, starting
                            // right after the sequence byte. Three accepted chunks therefore add 3
                            // × (PacketLength - 2) bytes to m_tmpBuf.
                            short length = (short)(MMPacket.PacketLength - 2);
                            m_sequence_num++;
                            byte[] newArray = new byte[length];
                            CommsUtilities.CopyArray(mm_pkt_buf, 1, newArray, 0, length);
                            m_tmpBuf.AddRange(newArray);
                        }
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else if (mm_comms.PktType == MMPacket.PacketType.PT_MULTIPLE_PACKET_END)
                    {
                        mm_comms.SendAck();
                        m_previousPktType = mm_comms.PktType;
                       
                        // The list is copied out, then cleared and trimmed, so the next test
                        // starts from an empty, shrunk buffer.
                        byte[] sentBuff = (byte[])m_tmpBuf.ToArray(typeof(byte));
                        m_tmpBuf.Clear();
                        m_tmpBuf.TrimToSize();

                        m_formatData.PopulateMK8Results(sentBuff, m_deviceType, DeviceVersion);
                        mm_state = FenvoRo_State.MM_MULTIPLE_PACKET;
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else if (mm_comms.PktType == m_previousPktType)
                    {
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else
                    {
                        SendError();
                    }
                    break;
                }                   
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
                case Comms.CommsMessageType.COMMS_TX_DONE:
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// Closes the wait bitmap at the end of an upload. It sends PT_SHOW_WAIT_BITMAP with a
        /// single zero byte, the same packet type that opened the bitmap with a path.
        /// MM_PROCESS_CLOSE_BITMAP sends its completion to ProcessCloseBitmap, which closes the
        /// port.
        /// </summary>
        public override void EndMl8()
        {
            mm_state = FenvoRo_State.MM_PROCESS_CLOSE_BITMAP;
            mm_pkt_buf[0] = 0;

            if (!mm_comms.SendPacket(mm_pkt_buf, 1, MMPacket.PacketType.PT_SHOW_WAIT_BITMAP, TIMER))
            {
                SendError();
            }
        }

        /// <summary>
        /// Last step of an upload. On TX_DONE it goes idle and closes the port without reading a
        /// reply.
        /// </summary>
        public override void ProcessCloseBitmap(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                {     
                    mm_state = FenvoRo_State.MM_IDLE;
                    mm_comms.CloseCommsPort();
                    break;
                }
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_DONE:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// Starts a calibration check as a live capture with test request 3. While
        /// m_isCalibrationCheck is set, LiveDataVersion moves to MM_CALIBRATION_START instead of
        /// MM_LIVESTART, and UploadLivePacket runs SendCalibCheck instead of storing an exam.
        /// UploadLivePacket clears the flag again once the results arrive.
        /// </summary>
        public override void Calibration(string port, int baud, int manoeuvreType)
        {
            m_isCalibrationCheck = true;

            m_manoeuvreType = manoeuvreType;

            m_test_request = 3;

            if (mm_comms.OpenCommsPort(m_port, baud))
            {
                if (DeviceVersion >= EXT_RES_VERSION)
                {
                    mm_state = FenvoRo_State.MM_LIVE_DATA_VERSION;
                }
                else
                {
                    mm_state = FenvoRo_State.MM_CALIBRATION_START;
                }

                // An empty PT_UNIT_INFO opens the exchange; the state chosen above decides what
                // its TX_DONE does.
                if (!mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_INFO, TIMER))
                {
                    SendError();
                }
            }
            else
            {
                SendError();
            }
        }

        /// <summary>
        /// Launches the calibration test with a four-byte PT_LAUNCH_APP_MODULES payload and moves
        /// to MM_LOAD_APP_MODULE. On firmware at or above EXT_RES_VERSION this happens on TX_DONE
        /// of the data-version packet. On older firmware, TX_DONE of PT_UNIT_INFO first reads the
        /// reply, and RX_DONE acknowledges it and launches.
        /// </summary>
        public override void CalibrationStart(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                {                                       
                    if (DeviceVersion >= EXT_RES_VERSION)
                    {
                        // Acknowledges the unit-info reply that LiveDataVersion read but left
                        // unacked.
                        mm_comms.SendAck();
                        mm_pkt_buf[0] = 0; //unit number
                        mm_pkt_buf[1] = 0; //Hardware type
                        mm_pkt_buf[2] = 0; //Reserved
                        mm_pkt_buf[3] = (byte)m_test_request;
                        short pktLength = 4;
                        mm_state = FenvoRo_State.MM_LOAD_APP_MODULE;
                        if (!mm_comms.SendPacket(mm_pkt_buf, pktLength, MMPacket.PacketType.PT_LAUNCH_APP_MODULES, TIMER))
                        {
                            SendError();
                        }
                    }
                    else
                    {
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    break;
                }
                case Comms.CommsMessageType.COMMS_RX_DONE:
                {                    
                    mm_comms.SendAck();
                    mm_pkt_buf[0] = 0; //unit number
                    mm_pkt_buf[1] = 0; //Hardware type
                    mm_pkt_buf[2] = 0; //Reserved
                    mm_pkt_buf[3] = (byte)m_test_request;
                    short pktLength = 4;

                    mm_state = FenvoRo_State.MM_LOAD_APP_MODULE;
                    if (!mm_comms.SendPacket(mm_pkt_buf, pktLength, MMPacket.PacketType.PT_LAUNCH_APP_MODULES, TIMER))
                    {
                        SendError();
                    }
                    break;
                }
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    break;
            }
        }
        
        /// <summary>
        /// Starts live capture for testType with the same PT_UNIT_INFO opening as Calibration. It
        /// leaves m_isCalibrationCheck unchanged; only Calibration sets that flag.
        /// </summary>
        public override void Live(string port, int baud, int testType)
        {
            m_test_request = testType;

            if (mm_comms.OpenCommsPort(m_port, baud))
            {
                if (DeviceVersion >= EXT_RES_VERSION)
                {
                    mm_state = FenvoRo_State.MM_LIVE_DATA_VERSION;
                }
                else
                {
                    mm_state = FenvoRo_State.MM_LIVESTART;
                }

                if (!mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_INFO, TIMER))
                {
                    SendError();
                }
            }
            else
            {
                SendError();
            }
        }

        /// <summary>
        /// Newer-firmware step between PT_UNIT_INFO and the launch. TX_DONE reads the unit-info
        /// reply. RX_DONE sends an empty PT_UPLOAD_DATA_VERSION without acking that reply and picks
        /// the calibration or live start state from m_isCalibrationCheck. The next handler sends
        /// the ack on its TX_DONE.
        /// </summary>
        public override void LiveDataVersion(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                {            
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;
                }
                case Comms.CommsMessageType.COMMS_RX_DONE:
                {
                    Array.Clear(mm_pkt_buf, 0, mm_pkt_buf.Length);
                    if (m_isCalibrationCheck)
                    {
                        mm_state = FenvoRo_State.MM_CALIBRATION_START;
                    }
                    else
                    {
                        mm_state = FenvoRo_State.MM_LIVESTART;
                    }
                    if (!mm_comms.SendPacket(mm_pkt_buf, 0, MMPacket.PacketType.PT_UPLOAD_DATA_VERSION, TIMER))
                    {
                        SendError();
                    }
                    break;
                }
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// On newer firmware only TX_DONE is expected here (ack, then launch), and an RX_DONE is
        /// treated as an error. On older firmware, TX_DONE of PT_UNIT_INFO reads the reply, and
        /// RX_DONE acknowledges it and launches. Both launch payloads are unit 0, hardware type 0,
        /// a reserved zero and the requested test type.
        /// </summary>
        public override void LiveStart(Comms.CommsMessageType type) 
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                {
                    if (DeviceVersion >= EXT_RES_VERSION)
                    {
                        mm_comms.SendAck();
                        mm_pkt_buf[0] = 0; //unit number
                        mm_pkt_buf[1] = 0; //Hardware type
                        mm_pkt_buf[2] = 0; //Reserved
                        // m_test_request is cast to a byte, so only its low eight bits reach the
                        // device.
                        mm_pkt_buf[3] = (byte)m_test_request;
                        mm_state = FenvoRo_State.MM_LOAD_APP_MODULE;
                        if (!mm_comms.SendPacket(mm_pkt_buf, 4, MMPacket.PacketType.PT_LAUNCH_APP_MODULES, TIMER))
                        {
                            SendError();
                        }
                    }
                    else
                    {
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    break;
                }
                case Comms.CommsMessageType.COMMS_RX_DONE:
                {
                    if (DeviceVersion < EXT_RES_VERSION)
                    {
                        mm_comms.SendAck();
                        mm_pkt_buf[0] = 0; //unit number
                        mm_pkt_buf[1] = 0; //Hardware type
                        mm_pkt_buf[2] = 0; //Reserved
                        mm_pkt_buf[3] = (byte)m_test_request;
                        mm_state = FenvoRo_State.MM_LOAD_APP_MODULE;
                        if (!mm_comms.SendPacket(mm_pkt_buf, 4, MMPacket.PacketType.PT_LAUNCH_APP_MODULES, TIMER))
                        {
                            SendError();
                        }
                    }
                    else
                    {
                        SendError();
                    }
                    break;
                }
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// Consumes the live stream as four-byte raw reads. m_liveData parses each RX_DONE, and the
        /// next raw read is armed at the end. Reading goes on until a 0xFF command moves to packet
        /// mode. Valid frames become live points; any other frame carries a command byte, handled
        /// below.
        /// </summary>
        public override void LiveDataReceived(Comms.CommsMessageType type)
		{
			switch (type)
			{
                case Comms.CommsMessageType.COMMS_RX_DONE:  
                {
					    
					// Cleared on every frame. A later timeout is treated as a plain wait and
					// re-armed only if m_bRxDone has been set true again by then; otherwise it is
					// reported through SendTimeout.
					m_bRxDone = false;
					
					m_liveData.PopulateLive(mm_pkt_buf);

					if (m_liveData.IsValid())
					{
						// Volume and flow are rounded to two decimals before they are compared and
						// reported. Time accumulates with m_period even when no point is sent:
						// volumes 1.234 then 1.2349 both round to 1.23, so the second frame adds
						// time but raises no event.
						float volume = (float)Math.Round(m_liveData.GetVolume(), 2);
						float flow = (float)Math.Round(m_liveData.GetFlow(), 2);
						
						m_time += m_liveData.GetTime(m_period);
						
						if (m_previousVol != volume)
						{
  							OnLivePointEvent(new LiveDataEventArgs(volume, flow, (float)Math.Round(m_time, 2)));
						}
                        m_previousVol = volume;
					}
					else
					{
						// Commands 0 and 1 are ignored. Command 2 replaces m_period with Flo_Low,
						// so later frames use the new period. Command 5 reports the accumulated
						// time as the moment breathing became stable. Any other value except 0xFF
						// also falls through to the next raw read.
						byte flag = m_liveData.GetCommand();
						
						switch (flag) 
						{
                            case 0:
                                break;
                            case 1:
                                break;
                            case 2:
                                m_period = m_liveData.Flo_Low;
                                break;
                            case 5:						
                                OnBreathingStableEvent(new TidalStableEventArgs(m_time));
                                break;
                            case 0xFF:
                                // The return skips the raw re-arm below. From here the results
                                // arrive as normal packets read under MM_LIVE_MULTIPLE_PACKET.
                                mm_state = FenvoRo_State.MM_LIVE_MULTIPLE_PACKET;
                                mm_comms.GetPacket(mm_pkt_buf, TIMER);
                                return;
						}
					}
					mm_comms.ReceiveRaw(mm_pkt_buf, 4);
					break;
				}
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    if (m_bRxDone)
                    {
                        mm_comms.ReceiveRaw(mm_pkt_buf, 4);
                    }
                    else
                    {
                        SendTimeout();
                    }
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    break;
			}
		}

        /// <summary>
        /// Joins PT_ONE_PACKET chunks the same way as OnePacket, but any other packet type just
        /// starts another read instead of raising an error. On PT_MULTIPLE_PACKET_END the test type
        /// is set, the bytes are parsed with it, and then either a calibration result is raised or
        /// the exam is added and its database XML raised. The session ends idle with the port
        /// closed.
        /// </summary>
        public override void UploadLivePacket(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                {
                    if (mm_comms.PktType == MMPacket.PacketType.PT_ONE_PACKET)
                    {
                        if (mm_pkt_buf[0] == m_sequence_num)
                        {
                            mm_comms.SendAck();
                            short length = (short)(MMPacket.PacketLength - 2);
                            m_sequence_num++;

                            byte[] newArray = new byte[length];
                            CommsUtilities.CopyArray(mm_pkt_buf, 1, newArray, 0, length);
                            m_tmpBuf.AddRange(newArray);
                        }
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else if (mm_comms.PktType == MMPacket.PacketType.PT_MULTIPLE_PACKET_END)
                    {
                        mm_comms.SendAck();

                        byte[] sentBuff = (byte[])m_tmpBuf.ToArray(typeof(byte));                         
                        m_tmpBuf.Clear();
                        m_tmpBuf.TrimToSize();

                        m_formatData.SetTestType(m_test_request);
						m_formatData.PopulateMk8LiveResults(sentBuff, m_test_request, ExamType, DeviceVersion);
                        if (m_isCalibrationCheck)
                        {
                            // Cleared before the check, so a later Live capture is stored as an
                            // exam even when SendCalibCheck fails.
                            m_isCalibrationCheck = false;
                            if (!m_formatData.SendCalibCheck(m_manoeuvreType, m_deviceType))
                            {
                                SendError();
                            }
                            else
                            {
                                OnCalibrationEvent(new CalibrationEventArgs(m_formatData.ExpVolume, m_formatData.InspVolume, m_formatData.MMEF));
                            }
                        }
                        else
                        {
                            m_formatData.AddExam();
                            OnXmlDataEvent(new ExamDataEventArgs(m_formatData.AddToDatabase(true)));
                        }
                        mm_state = FenvoRo_State.MM_IDLE;
                        mm_comms.CloseCommsPort();
                    }
                    else 
                    {
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    break;
                }
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
                case Comms.CommsMessageType.COMMS_TX_DONE:
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /****************************************************************************************************************************************/
        /****************************************************************************************************************************************/
        #region Today List

        /// <summary>
        /// Entry point for downloading a group of patients to the Today List from a
        /// PC based list.
        /// </summary>
        /// <param name="port">Port to use.</param>
        /// <param name="baud">Baud rate to use.</param>
        /// <param name="data">Today list data.</param>

        public override void DownloadTodayList(string port, int baud, string data)
        {
            // Pretty well what will happen is that this service is called. This has a "list" of patients. We 
            //  open the comms port, then get the instrument to display a wait bitmap.
            //  Then we will call another function which, for each patient in the list will:
            //      Send the patient add packet, get an ACK, and if negative ACK, send an OnMessageEvent with some sort of error message
            //      coming from the instrument. Else send OnMessageEvent with some sort of default message.
            //      For each item, this operation is done. When we reach zero items in the list, or whenever we exit we return
            //      to an idle state, close the comms port and we're done.

            if (data != null)
            {
                // The XML is parsed and filtered before counting, so patients that SortPatients
                // rejected are already excluded from NumPatientsToDownload. When data is null
                // nothing is done and no event is raised.
                Array.Clear(mm_pkt_buf, 0, mm_pkt_buf.Length);
                m_xmlTDLReader.XmlTodayListInfo(data);
                SortPatients();
                m_num_patient = m_xmlTDLReader.NumPatientsToDownload();
                // With no patients left, the download reports completion at once, without opening
                // the port or showing the bitmap.
                if (m_num_patient > 0)
                {
                    string filename = "dev0:\\BASE\\IMG\\PCComs.bmp";
                    m_nextPacket = MMPacket.PacketType.PT_UPLOAD_ALL_STUFF;

                    // The buffer was cleared above, so the byte after the copied path is zero, and
                    // the send length of filename.Length + 1, 26 bytes, includes that terminator.
                    byte[] tmpArray = CommsUtilities.StrToByteArray(filename);
                    CommsUtilities.CopyArray(tmpArray, 0, mm_pkt_buf, 0, tmpArray.Length);

                    if (mm_comms.OpenCommsPort(port, baud))
                    {
                        mm_state = FenvoRo_State.MM_TDL_OPEN_BITMAP;

                        if (!mm_comms.SendPacket(mm_pkt_buf, (short)(filename.Length + 1), MMPacket.PacketType.PT_SHOW_WAIT_BITMAP, TIMER))
                        {
                            SendError();
                        }
                    }
                    else
                    {
                        SendError();
                    }
                }
                else
                {
                    OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADCOMPLETE));
                }
            }
        }

        /// <summary>
        /// Processes the Copen_bitmap command for the instrument.
        /// </summary>
        /// <param name="type">Type of comms message that caused the event.</param>

        public override void ProcessOpenTDLBitmap(Comms.CommsMessageType type)
        {
            // TX_DONE of the wait bitmap resets the patient index to 0 and sends the first
            // PT_TODAY_LIST, or carries out a cancel requested in the meantime. A received packet
            // is unexpected in this step and is reported as an error.
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    {
                        if (!m_isCancelled)
                        {
                            m_patient_count = 0;
                            SendToTodayList();
                        }
                        else
                        {
                            SendDownloadCancel();
                        }
                        break;
                    }
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_DONE:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// Processes the PT_TODAY_LIST packet that goes to the instrument.
        /// </summary>
        /// <param name="type">Type of comms message that caused the event.</param>

        public override void ProcessAddTodayListItem(Comms.CommsMessageType type)
        {
            // After PT_TODAY_LIST is sent, waits for PT_TODAY_LIST_ACK and branches on its first
            // byte. Values 0, 2 and 3 move to the next patient. Value 1 sends the full patient as
            // PT_PC_PATIENT and moves to MM_TDL_CREATE_PATIENT. Any other value ends the session
            // by closing the port, without closing the bitmap. Each ack raises E_PATIENTRECEIVED
            // first, and the cancel flag is checked before every further send.
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    {
                        mm_comms.GetPacket(mm_pkt_buf, TIMER); //Wait for the ACK to arrive
                        break;
                    }
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    {
                        if (MMPacket.PacketType.PT_TODAY_LIST_ACK == mm_comms.PktType)
                        {
                            mm_comms.SendAck();

                            // Notify GUI that we have a result
                            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_PATIENTRECEIVED));

                            switch (mm_pkt_buf[0])
                            {
                                case 0:
                                case 2:
                                case 3:
                                    if (!m_isCancelled)
                                    {
                                        m_patient_count++;
                                        SendToTodayList();
                                    }
                                    else
                                    {
                                        SendDownloadCancel();
                                    }
                                    break;
                                case 1:
                                    if (!m_isCancelled)
                                    {
                                        mm_state = FenvoRo_State.MM_TDL_CREATE_PATIENT;

                                        // The patient packet starts with the bytes 0 and 2,
                                        // FillBuffer fills it for the same index, and it is always
                                        // sent as 130 bytes. When FillBuffer returns false, the
                                        // patient is skipped with E_ERRORADDPATIENT and the loop
                                        // moves on.
                                        mm_pkt_buf[0] = 0;
                                        mm_pkt_buf[1] = 2;

                                        // Now add the patient data, process the result
                                        // of adding it from a callback.
                                        if (m_xmlTDLReader.FillBuffer(mm_pkt_buf, m_patient_count))
                                        {
                                            if (!mm_comms.SendPacket(mm_pkt_buf, 130, PT_PC_PATIENT, TIMER))
                                            {
                                                OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_ERROR));
                                                CloseBitmap();
                                            }
                                        }
                                        else
                                        {
                                            m_patient_count++;
                                            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_ERRORADDPATIENT));
                                            SendToTodayList();
                                        }
                                    }
                                    else
                                    {
                                        SendDownloadCancel();
                                    }
                                    break;
                                default:
                                    mm_state = FenvoRo_State.MM_IDLE;
                                    mm_comms.CloseCommsPort();
                                    break;
                            }                            
                        }
                        else
                        {
                            // A reply other than the Today List ack closes the bitmap without
                            // raising an error event.
                            CloseBitmap();
                        }

                        break;
                    }
                // In this step, comms failures are reported and then the bitmap is closed; the
                // open and close steps only report them.
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    CloseBitmap();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    CloseBitmap();
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    CloseBitmap();
                    break;
            }
        }

        /// <summary>
        /// Processes the PT_PC_PATIENT packet that goes to the instrument.
        /// </summary>
        /// <param name="type">Type of comms message that caused the event.</param>

        public override void ProcessCreatePatient(Comms.CommsMessageType type)
        {
            // Handles the device's answer to PT_PC_PATIENT. An ack's first byte is read as
            // TDLPcPatientAckCodes. Success or an existing patient moves on; a full list stops the
            // whole download with E_ERRORNOSPACE; a failed add or database error reports
            // E_ERRORADDPATIENT and moves on. PT_EX_NACK is handled like a failed add, and any
            // other packet type closes the port directly.
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    {
                        mm_comms.GetPacket(mm_pkt_buf, TIMER); //Wait for the ACK to arrive
                        break;
                    }
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    {
                        if (!m_isCancelled)
                        {
                            switch (mm_comms.PktType)
                            {
                                case PT_PC_PATIENT_ACK:
                                    mm_comms.SendAck();
                                    switch ((TDLPcPatientAckCodes)mm_pkt_buf[0])
                                    {
                                        case TDLPcPatientAckCodes.TDL_PATACK_NOERROR:
                                        case TDLPcPatientAckCodes.TDL_PATACK_PATEXISTS:
                                            // Incrementing before SendToTodayList is what advances
                                            // the loop. SendToTodayList raises E_DOWNLOADCOMPLETE
                                            // once the count reaches m_num_patient.
                                            m_patient_count++;
                                            SendToTodayList();
                                            break;
                                        case TDLPcPatientAckCodes.TDL_PATACK_MAXPATS:
                                            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_ERRORNOSPACE));
                                            CloseBitmap();
                                            break;
                                        case TDLPcPatientAckCodes.TDL_PATACK_FAILED:
                                        case TDLPcPatientAckCodes.TDL_PATACK_DBERROR:
                                            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_ERRORADDPATIENT));
                                            m_patient_count++;
                                            SendToTodayList();
                                            break;
                                        case TDLPcPatientAckCodes.TDL_PATACK_NOTINDB: //Shouldn't come up as only ADD patient exits in this TODAYLIST
                                        case TDLPcPatientAckCodes.TDL_PATACK_UNSAVEDDATA: //Shouldn't come up as it works while waiting for BitMap
                                        default:
                                            break;
                                    }

                                    break;
                                case PT_FAIL:
                                    mm_comms.SendAck();
                                    OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_ERRORADDPATIENT));
                                    m_patient_count++;
                                    SendToTodayList();
                                    break;
                                default:
                                    mm_state = FenvoRo_State.MM_IDLE;
                                    mm_comms.CloseCommsPort();
                                    break;
                            }
                        }
                        else
                        {
                            SendDownloadCancel();
                        }
                        break;
                    }
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendTimeout();
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    // An abort during patient creation still closes the bitmap.
                    CloseBitmap();
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// Processes the Cclose_bitmap command for the instrument.
        /// </summary>
        /// <param name="type">Type of comms message that caused the event.</param>

        public override void ProcessCloseTDLBitmap(Comms.CommsMessageType type)
        {
            // TX_DONE of the close-bitmap packet sent by CloseBitmap ends the Today List session;
            // nothing is read back.
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    {
                        mm_state = FenvoRo_State.MM_IDLE;
                        mm_comms.CloseCommsPort();
                        break;
                    }
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_DONE:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// Check if any patient ID is grater than 15 characters and/or is the first letter a non english character
        /// </summary>
        private void SortPatients()
        {
            // Removes patients whose ID is too long before the download starts. Under the two
            // Chinese UI cultures below, the mixed-width rule in InvalidChineseIDLength applies
            // and the event reports a limit of 5. Otherwise any ID over 15 characters is removed
            // with a limit of 15. The bound is re-read on each pass and i steps back after a
            // removal, so the patient that moves into slot i is checked too: for IDs of lengths
            // 16, 16 and 3, both long ones go and the short one stays.
            for (int i = 0; i < m_xmlTDLReader.NumPatientsToDownload(); i++)
            {
                // Matches the culture by its exact EnglishName, so only UI cultures whose
                // EnglishName is one of these two strings use the Chinese rule.
                if ((System.Threading.Thread.CurrentThread.CurrentUICulture.EnglishName == "Chinese (Simplified)") ||
                    (System.Threading.Thread.CurrentThread.CurrentUICulture.EnglishName == "Chinese (Traditional)"))
                {
                    if(InvalidChineseIDLength(m_xmlTDLReader.GetPatientID(i)))
                    {
                        OnIdExceededMaxLength(new IDEventArgs(m_xmlTDLReader.GetPatientID(i), 5));
                        m_xmlTDLReader.RemovePatientFromList(i);
                        i--;
                        // Each removed patient still raises E_PATIENTRECEIVED, the same message
                        // ProcessAddTodayListItem raises for each ack.
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_PATIENTRECEIVED));
                    }
                }
                else
                {
                    int length = m_xmlTDLReader.GetPatientID(i).Length;
                    if (length > 15)
                    {
                        OnIdExceededMaxLength(new IDEventArgs(m_xmlTDLReader.GetPatientID(i), 15));
                        m_xmlTDLReader.RemovePatientFromList(i);
                        i--;
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_PATIENTRECEIVED));
                    }
                }
            }
        }

        private bool InvalidChineseIDLength(string id)
        {
            char[] charArray = id.ToCharArray();
            int chinese = 0;
            int english = 0;
            bool invalid = false;

            // Characters in the OtherLetter category are counted separately from all other
            // characters. For an ID with at least one OtherLetter, the limit pairs tested after
            // each character work as a budget of 15, where an OtherLetter costs 3 and any other
            // character 1. Example: two OtherLetters followed by nine Latin letters reach the pair
            // 2 and 9 on the eleventh and last character, so the ID fits; one more Latin letter
            // makes it invalid.
            for (int i = 0; i < charArray.Length; i++)
            {
                System.Globalization.UnicodeCategory uc = char.GetUnicodeCategory(charArray[i]);
                if (uc == System.Globalization.UnicodeCategory.OtherLetter)
                {
                    chinese++;
                }
                else
                {
                    english++;
                }
                // Check if max allowed ID len exceeded
                // Maximum 5 Chinese + 0 English
                // Minimum 5 English + 0 Chinese
                if (((chinese >= 1) && (english >= 12))
                    || ((chinese >= 2) && (english >= 9))
                    || ((chinese >= 3) && (english >= 6))
                    || ((chinese >= 4) && (english >= 3))
                    || ((chinese >= 5) && (english >= 0))
                    || english > 15 )
                {
                    // chineseVal + englishVal < id character limit (remaining characters are not processed)
                    if ((chinese + english) >= charArray.Length)
                    {
                        // Reaching a limit exactly on the last character is allowed. Reaching it
                        // earlier means more characters follow, so the ID is marked invalid and
                        // the scan stops.
                        break;
                    }
                    else
                    {
                        invalid = true;
                        break;
                    }
                }
            }

            return invalid;
        }

        /// <summary>
        /// Sends the current patient's ID as PT_TODAY_LIST. Once m_patient_count reaches
        /// m_num_patient, it instead reports E_DOWNLOADCOMPLETE and closes the bitmap. The 17-byte
        /// payload is a zero first byte followed by the ID from offset 1 in a cleared buffer, so an
        /// ID encoded in at most 15 bytes is followed by at least one zero.
        /// </summary>
        private void SendToTodayList()
        {
            if (m_patient_count < m_num_patient)
            {
                mm_state = FenvoRo_State.MM_TDL_ADD_TODAYLIST_ITEM;

                // Clear the current buffers
                Array.Clear(mm_pkt_buf, 0, mm_pkt_buf.Length);

                byte[] tmpArray = CommsUtilities.StrToByteArray(m_xmlTDLReader.GetPatientID(m_patient_count));
                CommsUtilities.CopyArray(tmpArray, 0, mm_pkt_buf, 1, tmpArray.Length);

                if (!mm_comms.SendPacket(mm_pkt_buf, 17, MMPacket.PacketType.PT_TODAY_LIST, TIMER))
                {
                    // If the send cannot start, the user gets E_ERROR and the bitmap is still
                    // closed.
                    OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_ERROR));
                    CloseBitmap();
                }
            }
            else
            {
                OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADCOMPLETE));
                CloseBitmap();
            }
        }

        /// <summary>
        /// Today List counterpart of EndMl8. It sends the same one-zero-byte PT_SHOW_WAIT_BITMAP,
        /// but under MM_TDL_CLOSE_BITMAP, so ProcessCloseTDLBitmap ends the session.
        /// </summary>
        private void CloseBitmap()
        {
            mm_state = FenvoRo_State.MM_TDL_CLOSE_BITMAP;
            mm_pkt_buf[0] = 0;

            if (!mm_comms.SendPacket(mm_pkt_buf, 1, MMPacket.PacketType.PT_SHOW_WAIT_BITMAP, TIMER))
            {
                SendError();
            }
        }

        /// <summary>
        /// Consumes the cancel request. The flag is reset first so the next download starts
        /// uncancelled, then listeners get E_DOWNLOADCANCEL and the bitmap closes.
        /// </summary>
        private void SendDownloadCancel()
        {
            m_isCancelled = false;
            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADCANCEL));
            CloseBitmap();
        }

        #endregion

        /// <summary>
        /// Processes PT_LAUNCH_APP_MODULES response packet. Finds the serial number
        /// </summary>
        /// <param name="type">Type of comms message that caused the event.</param>
        /// 
        public override void ProcessSerialNumber(Comms.CommsMessageType type)
        {
            // Reads the PT_ACK_LAUNCH_APP_MODULES reply, allowing 3000 for it instead of TIMER,
            // and builds the serial number. A serial not seen before in this process is recorded,
            // and the clock is requested with PT_CALIB_REQ under MM_GET_CLOCK. A known serial, a
            // receive timeout or a listed comms failure ends the query: idle, port closed and
            // m_stateInfo released. The failure cases also clear m_mmDevice.
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                {
                    mm_comms.GetPacket(mm_pkt_buf, 3000); //Wait for the ACK to arrive
                    break;
                }
                case Comms.CommsMessageType.COMMS_RX_DONE:
                {                             
                    if (mm_comms.PktType == MMPacket.PacketType.PT_ACK_LAUNCH_APP_MODULES)
                    {
                        mm_comms.SendAck();
                        bool sameSerialNumber = false;
                        // Three bytes form a big-endian 24-bit number: bytes 0x01, 0x02 and 0x03
                        // give 65536 + 512 + 3 = 66051.
                        m_serialNumber = (mm_pkt_buf[0] << 16) + (mm_pkt_buf[1] << 8) + mm_pkt_buf[2];
                        int count = m_ml8SerialNumbers.Count;

                        for (int indx = 0; ((indx < count) && (sameSerialNumber == false)); indx++)
                        {
                            // Stored items are unboxed as long, so every value added to the list
                            // must be a boxed long for this cast to succeed.
                            if ((long)m_ml8SerialNumbers[indx] == m_serialNumber)
                            {
                                sameSerialNumber = true;
                            }
                        }
                        if (sameSerialNumber == true)
                        {
                            mm_state = FenvoRo_State.MM_IDLE;
                            mm_comms.CloseCommsPort();
                            ((AutoResetEvent)m_stateInfo).Set();
                            break;
                        }
                        m_ml8SerialNumbers.Add(m_serialNumber);

                        mm_state = FenvoRo_State.MM_GET_CLOCK;
                        if (!mm_comms.SendPacket(mm_pkt_buf, 0, MMPacket.PacketType.PT_CALIB_REQ, TIMER))
                        {
                            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_ERROR));
                            mm_state = FenvoRo_State.MM_IDLE;
                            mm_comms.CloseCommsPort();
                            ((AutoResetEvent)m_stateInfo).Set();
                        }
                    }
                    break;
                }
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    mm_state = FenvoRo_State.MM_IDLE;
                    mm_comms.CloseCommsPort();
                    ((AutoResetEvent)m_stateInfo).Set();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    m_mmDevice = null;
                    mm_state = FenvoRo_State.MM_IDLE;
                    mm_comms.CloseCommsPort();
                    ((AutoResetEvent)m_stateInfo).Set();
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// Compares the device clock from PT_TIME with the PC clock. It raises
        /// E_CLOCKNOTSYNCHRONISED when the year, month, day or hour differ, or when the minutes are
        /// 5 or more apart. The waiting caller is released before the warning is raised, and other
        /// reply types are ignored.
        /// </summary>
        public override void GetClock(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                {             
                    mm_comms.GetPacket(mm_pkt_buf, TIMER); //Wait for the ACK to arrive
                    break;
                }
                case Comms.CommsMessageType.COMMS_RX_DONE:
                {
                    if (mm_comms.PktType == MMPacket.PacketType.PT_TIME)
                    {
                        mm_comms.SendAck();
                        
                        char mi = (char)mm_pkt_buf[0];
                        char hh = (char)mm_pkt_buf[1];
                        char dd = (char)mm_pkt_buf[2];
                        char mm = (char)mm_pkt_buf[3];
                        // Two-digit years below 80 are read as 20xx and the rest as 19xx: 24
                        // becomes 2024 and 95 becomes 1995.
                        short yy = (short)((char)mm_pkt_buf[4] < 80 ? mm_pkt_buf[4] + 2000 : mm_pkt_buf[4] + 1900);

                        DateTime now = DateTime.Now; //Get the PC time in DateTime object
                        // Minutes are compared only within the same hour. A device at 10:02
                        // against a PC at 10:06 differs by 4 and passes; against 10:07 it differs
                        // by 5 and triggers the warning.
                        bool showWarning = !((now.Year == yy) && (now.Month == mm) && (now.Day == dd) && (now.Hour == hh) && (Math.Abs(mi - now.Minute) < 5));
                        
                        mm_state = FenvoRo_State.MM_IDLE;
                        mm_comms.CloseCommsPort();
                        ((AutoResetEvent)m_stateInfo).Set();

                        if (showWarning)
                        {
                            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_CLOCKNOTSYNCHRONISED));
                        }
                    }
                    break;
                }
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    mm_state = FenvoRo_State.MM_IDLE;
                    mm_comms.CloseCommsPort();
                    ((AutoResetEvent)m_stateInfo).Set();
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// Replaces the shared model object. DT_MICROLAB_MK8 and DT_MICROLOOP_MK8 get MicroLabMk8
        /// and MicroLoopMk8. Any other type leaves m_mmDeviceMk8 null, so later GetCapabilities or
        /// DeviceDetails calls would throw.
        /// </summary>
        public override void CreateDeviceObject(DeviceFactory.EDeviceType devType)
        {
            if (m_mmDeviceMk8 != null)
            {
                m_mmDeviceMk8 = null;
            }
            switch (devType)
            {
                case DeviceFactory.EDeviceType.DT_MICROLAB_MK8:
                    {
                        m_mmDeviceMk8 = new MicroLabMk8();
                        break;
                    }
                case DeviceFactory.EDeviceType.DT_MICROLOOP_MK8:
                    {
                        m_mmDeviceMk8 = new MicroLoopMk8();
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        public override object[] DeviceDetails(string firmwareVersion)
        {
            // Passes the call on unchanged to the object chosen by CreateDeviceObject.
            return m_mmDeviceMk8.DeviceDetails(firmwareVersion);
        }

		/// <summary>
		/// Writes the PC time in the same five-byte layout that GetClock reads: minute, hour, day,
		/// month and a two-digit year, so 2024 is sent as 24. It uses SendPacketNoReply, so no
		/// handler step follows, and the port is closed as soon as the send call returns.
		/// </summary>
		public override void SynchroniseClock(string port, int baud)
		{
			DateTime d = DateTime.Now;
			mm_pkt_buf[0] = (byte)d.Minute;
			mm_pkt_buf[1] = (byte)d.Hour;
			mm_pkt_buf[2] = (byte)d.Day;
			mm_pkt_buf[3] = (byte)d.Month;
			mm_pkt_buf[4] = (byte)((d.Year > 2000) ? (d.Year - 2000) : (d.Year - 1900));

			if (mm_comms.OpenCommsPort(port, baud))
			{
				if (!mm_comms.SendPacketNoReply(mm_pkt_buf, 5, MMPacket.PacketType.PT_TIME, TIMER))
				{
					OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_ERROR));
				}
				mm_comms.CloseCommsPort();
			}
			else
			{
                OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_ERROR));
			}
		}

        private bool SpirometryInstalled(string text)
        {
            // Returns true when the modules text contains SPIROMETRY or any of the other spellings
            // listed. string.Contains is a case-sensitive ordinal match, so only the exact
            // capitalisation written here is found.
            if (text.Contains("Spirometrie") || text.Contains(SPIROMETRY) ||
                text.Contains("Espirometría") || text.Contains("Spirométrie") ||
                text.Contains("Spirometria") || text.Contains("Spirometrie") ||
                text.Contains("Spirometria") || text.Contains("espirometria") ||
                text.Contains("Ñïèðîìåòðèÿ") || text.Contains("Spirometri") || 
                text.Contains("Spirometra"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public override void GetModulesAndHistory(string sPort, int iBaud)
        {
            try
            {
                //load these for other functions that use them
                m_port = sPort;
                // Port and baud are stored because GetModules reopens the port with them for the
                // version-history request. The query then sends PT_UNIT_MODULES under
                // MM_GET_MODULES. Any exception is rethrown as a plain Exception whose message is
                // the original's ToString text, so callers cannot catch it by the original type.
                m_baudrate = iBaud;
                if (mm_comms.OpenCommsPort(sPort, iBaud))
                {
                    mm_state = FenvoRo_State.MM_GET_MODULES;
                    if (!mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_MODULES, TIMER))
                    {
                        SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    }
                }
                else
                {
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                }
            }
            catch(Exception e)
            {
                throw new Exception(e.ToString());
            }
        }

        /// <summary>
        /// TX_DONE reads the reply. A PT_UNIT_MODULES_ACK is acknowledged, its text is raised
        /// through OnInstalledModulesEvent, and the version-history request follows on a reopened
        /// port under MM_HISTORY_MULTIPLE_PACKET. Any other reply type ends with E_ERROR; aborts
        /// and unlisted message types are ignored.
        /// </summary>
        internal override void GetModules(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    {
                        mm_comms.GetPacket(mm_pkt_buf, TIMER); //Wait for the ACK to arrive
                        break;
                    }
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    {
                        if (mm_comms.PktType == MMPacket.PacketType.PT_UNIT_MODULES_ACK)
                        {
                            mm_comms.SendAck();
                            //send event with modules
                            string modulesText = CommsUtilities.ConvertToString(mm_pkt_buf, 0, mm_pkt_buf.Length);
                            OnInstalledModulesEvent(new UnitDataEventArgs(modulesText));
                            //now do history
                            mm_state = FenvoRo_State.MM_HISTORY_MULTIPLE_PACKET;
                            if (mm_comms.OpenCommsPort(m_port, m_baudrate))
                            {
                                if (!mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_VERSION_HISTORY, TIMER))
                                {
                                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                                }
                            }
                            else
                            {
                                SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                            }
                        }
                        else
                        {
                            SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                        }
                        break;
                    }
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
            }
        }

        /// <summary>
        /// Entry point for a device upgrade. It resets the file list and segment counters and
        /// stores the port and the format and clock options. It returns silently when no upgrade
        /// folder is given or the folder does not exist. With a kernel download it puts the device
        /// in bootstrap, waits 3 seconds and sends PT_LOAD_APP_KERNEL; otherwise it waits 400 ms
        /// and asks for the serial number. These sleeps block the calling thread.
        /// </summary>
        public override void UpgradeDevice(bool isDownloadKernel, bool isFormatDevice, bool isSetRTC, string pathToUpgradeFile,
            string sPort, int iBaud)
        {
            // Clear the list if not allready done.
            if (_listOfFiles.Count > 0)
            {
                _listOfFiles.Clear();
            }

            m_port = sPort;
            m_baudrate = iBaud;
            _segmentsDownloaded = 0;
            _numberSegmentsToSend = 0;
            _isFormatUnit = isFormatDevice;
            _isSetRTC = isSetRTC;
            if (pathToUpgradeFile == null)
            {
                // Means that we are not downloading a new set of files.
                return;
            }
            if (!Directory.Exists(pathToUpgradeFile))
            {
                // The directory specified by the user does not exist.
                return;
            }
            _pathToUpgradeFile = pathToUpgradeFile;
            if (isDownloadKernel)
            {
                // If SetBootstrap returns false, nothing further is sent and no event is raised.
                if (SetBootstrap())
                {
                    // Sleep for 3 seconds.
                    Thread.Sleep(3 * 1000);
                    // Need to download the Kernel first.
                    // Send a zero length packet with the PT_LOAD_APP_KERNEL constant.
                    mm_state = FenvoRo_State.MM_DOWNLOAD_FLASH_FILE_SIZE;
                    if (mm_comms.OpenCommsPort(sPort, iBaud))
                    {
                        if (!mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_LOAD_APP_KERNEL, TIMER))
                        {
                            SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                        }
                    }
                    else
                    {
                        SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    }
                }
            }
            else
            {
                Thread.Sleep(400);
                // try to find the serial number so that we can find if a module file needs downloading.
                mm_state = FenvoRo_State.MM_GET_SERIAL_NUMBER;
                if (mm_comms.OpenCommsPort(m_port, m_baudrate))
                {
                    if (!mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_LAUNCH_APP_MODULES, TIMER))
                    {
                        SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    }
                }
                else
                {
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                }
            }
        }

        /// <summary>
        /// After the kernel request is acked, opens mlwrtkrn.cde from the upgrade folder and sends
        /// its length as two raw bytes, high byte first. It then waits up to UPGRADE_TIMER for two
        /// raw bytes under MM_DOWNLOAD_FLASH_WRITER. A missing file ends with E_ERROR.
        /// </summary>
        internal override void DownloadFlashFileSize(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    {
                        mm_comms.GetPacket(mm_pkt_buf, TIMER); //Wait for the ACK to arrive
                        break;
                    }
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    {
                        mm_comms.SendAck();
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADKERNELBEGIN));
                        string cdeFileName = _pathToUpgradeFile +
                                             Path.DirectorySeparatorChar + "mlwrtkrn.cde";
                        if (File.Exists(cdeFileName))
                        {
                            _file = new BinaryReader(File.Open(cdeFileName, FileMode.Open));
                            _iFileLength = _file.BaseStream.Length;
                            // Example: a 1000-byte file is sent as 3 and 232, since 3 × 256 + 232
                            // = 1000. Convert.ToByte throws OverflowException for values above
                            // 255, so the file must be under 65536 bytes.
                            mm_pkt_buf[0] = Convert.ToByte(_iFileLength / 256);
                            mm_pkt_buf[1] = Convert.ToByte(_iFileLength % 256);
                            if (mm_comms.OpenCommsPort(m_port, m_baudrate))
                            {
                                if (mm_comms.SendRaw(mm_pkt_buf, 2))
                                {
                                    mm_state = FenvoRo_State.MM_DOWNLOAD_FLASH_WRITER;
                                    if (!mm_comms.ReceiveRaw(mm_pkt_buf, 2, UPGRADE_TIMER))
                                    {
                                        SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                                    }
                                }
                                else
                                {
                                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                                }
                            }
                            else
                            {
                                SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                            }
                        }
                        else
                        {
                            SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                        }
                        break;
                    }
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
                    break;
            }
        }

        /// <summary>
        /// A zero first byte means the kernel write succeeded. Listeners get
        /// E_DOWNLOADKERNELCOMPLETE, a single raw 1 is sent back, and after a 10-second wait the
        /// serial-number request starts the module-file part. Any other byte ends with E_ERROR.
        /// </summary>
        internal override void FinishDownloadKernel(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    {
                        // Was the flash download successful?
                        if (mm_pkt_buf[0] == 0)
                        {
                            // Yes
                            // Update the user
                            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADKERNELCOMPLETE));
                            // Write back the successful value.
                            mm_pkt_buf[0] = 1;
                            // The success byte is written raw, outside the packet protocol, like
                            // the length in DownloadFlashFileSize.
                            mm_comms.SendRaw(mm_pkt_buf, 1);
                            // Now reboot the instrument, give it 10 seconds first.
                            Thread.Sleep(10 * 1000);
                            // try to find the serial number so that we can find if a module file needs downloading.
                            mm_state = FenvoRo_State.MM_GET_SERIAL_NUMBER;
                            if (mm_comms.OpenCommsPort(m_port, m_baudrate))
                            {
                                if (!mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_LAUNCH_APP_MODULES, TIMER))
                                {
                                    SendError();
                                }
                            }
                            else
                            {
                                SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                            }
                        }
                        else
                        {
                            SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                        }
                        break;
                    }
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
                    break;
            }
        }

        internal override void StartDownloadModuleFiles(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    {
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADMODULEFILEBEGIN));
                        // Every RX_DONE raises E_DOWNLOADMODULEFILEBEGIN, but only a first byte of
                        // 34 goes on, after the 4-second wait, to the serial-number request. For
                        // any other byte, nothing further is sent from here.
                        if (mm_pkt_buf[0] == 34)
                        {
                            // The u3Loader on Micro Loop flashes the LEDs for 3 seconds after the flash download
                            // is complete. To avoid the device entering the PACKET MODE too early
                            // the wait times were changed to 4 seconds.
                            Thread.Sleep(4000);
                            // try to find the serial number so that we can find if a module file needs downloading.
                            mm_state = FenvoRo_State.MM_GET_SERIAL_NUMBER;
                            if (mm_comms.OpenCommsPort(m_port, m_baudrate))
                            {
                                if (!mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_LAUNCH_APP_MODULES, TIMER))
                                {
                                    SendError();
                                }
                            }
                        }
                        break;
                    }
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
                    break;

            }
        }

        /// <summary>
        /// After the launch ack, picks the next upgrade step in a fixed order: format the unit,
        /// else set the clock, else start the module files through SendWaitBitmap. A send or
        /// receive timeout takes the same branches, so the upgrade continues even without an
        /// answer. A received packet of another type stops the chain at this step.
        /// </summary>
        internal override void FindSerialNumber(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    {
                        mm_comms.GetPacket(mm_pkt_buf, TIMER); //Wait for the ACK to arrive
                        break;
                    }
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    {
                        if (mm_comms.PktType == MMPacket.PacketType.PT_ACK_LAUNCH_APP_MODULES)
                        {
                            mm_comms.SendAck();
                            if (_isFormatUnit)
                            {
                                OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_FORMATBEGIN));
                                mm_state = FenvoRo_State.MM_FORMAT_DEVICE;
                                // The format request is PT_PAT_END, and FormatUnit waits for its
                                // reply.
                                if (!mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_PAT_END, TIMER))
                                {
                                    SendError();
                                }
                            }
                            else if (_isSetRTC)
                            {
                                OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_SETRTCBEGIN));
                                mm_state = FenvoRo_State.MM_SET_RTC;
                                SetRTC();
                            }
                            else
                            {
                                SendWaitBitmap();
                            }
                        }
                        break;
                    }
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                {
                    if (_isFormatUnit)
                    {
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_FORMATBEGIN));
                        mm_state = FenvoRo_State.MM_FORMAT_DEVICE;
                        if (!mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_PAT_END, TIMER))
                        {
                            SendError();
                        }
                    }
                    else if (_isSetRTC)
                    {
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_SETRTCBEGIN));
                        mm_state = FenvoRo_State.MM_SET_RTC;
                        SetRTC();
                    }
                    else
                    {
                        SendWaitBitmap();
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Treats PT_UPLOAD_NEW_STUFF_END as the reply that formatting finished. It raises
        /// E_FORMATCOMPLETE before acking, then sets the clock if that was requested, otherwise
        /// moves on to the module files. Any other reply type is left unanswered and no further
        /// read is started.
        /// </summary>
        internal override void FormatUnit(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    {
                        mm_comms.GetPacket(mm_pkt_buf, TIMER); //Wait for the ACK to arrive
                        break;
                    }
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    {
                        if (mm_comms.PktType == MMPacket.PacketType.PT_UPLOAD_NEW_STUFF_END)
                        {
                            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_FORMATCOMPLETE));
                            mm_comms.SendAck();
                            if (_isSetRTC)
                            {
                                OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_SETRTCBEGIN));
                                mm_state = FenvoRo_State.MM_SET_RTC;
                                SetRTC();
                            }
                            else
                            {
                                SendWaitBitmap();
                            }
                        }
                        break;
                    }
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
                    break;
            }
        }

        /// <summary>
        /// Reports E_SETRTCCOMPLETE for a PT_TIME reply and E_RTCNOTSET for PT_EX_NACK. Any reply,
        /// of whatever type, is acknowledged and the upgrade continues with SendWaitBitmap.
        /// </summary>
        internal override void DownloadDateAndTime(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    {
                        mm_comms.GetPacket(mm_pkt_buf, TIMER); //Wait for the ACK to arrive
                        break;
                    }
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    {
                        if (mm_comms.PktType == MMPacket.PacketType.PT_TIME)
                        {
                            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_SETRTCCOMPLETE));
                        }
                        else if (mm_comms.PktType == MMPacket.PacketType.PT_EX_NACK)
                        {
                            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_RTCNOTSET));
                        }
                        mm_comms.SendAck();
                        SendWaitBitmap();
                        break;
                    }
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
                    break;
            }
        }

        /// <summary>
        /// VersionHistory is used as a first-in, first-out queue: each ack for a finished file or a
        /// history entry removes the first entry and sends it. After a file ack with an empty queue
        /// nothing more is sent. After a history ack with an empty queue, the bitmap is closed
        /// under MM_SEND_CLOSE_BITMAP.
        /// </summary>
        internal override void DownloadVersionHistory(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    {
                        mm_comms.GetPacket(mm_pkt_buf, TIMER); //Wait for the ACK to arrive
                        break;
                    }
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    {
                        if (mm_comms.PktType == MMPacket.PacketType.PT_DOWNLOAD_FILE_ACK)
                        {
                            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADMODULEFILECOMPLETE));
                            mm_comms.SendAck();
                            if (VersionHistory.Count > 0)
                            {
                                DeviceVersionHistory h = (DeviceVersionHistory)VersionHistory[0];
                                VersionHistory.RemoveAt(0);
                                SendVersionHistory(h);
                            }
                        }
                        else if (mm_comms.PktType == MMPacket.PacketType.PT_VERSION_HISTORY_ACK)
                        {
                            mm_comms.SendAck();
                            if (VersionHistory.Count > 0)
                            {
                                DeviceVersionHistory h = (DeviceVersionHistory)VersionHistory[0];
                                VersionHistory.RemoveAt(0);
                                SendVersionHistory(h); 
                            }
                            else if(VersionHistory.Count == 0)
                            {
                                mm_state = FenvoRo_State.MM_SEND_CLOSE_BITMAP;
                                SendCloseBitmap();
                            }
                        }
                        else
                        {
                            SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                        }
                        break;
                    }
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
                    break;
            }
        }

        internal override void FinishDownload(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    {
                        // The final send needs no reply; its completion reboots the unit.
                        RebootUnit();
                        break;
                    }
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
            }
        }

        /// <summary>
        /// Shows the wait bitmap without expecting a reply, then asks m_formatData which files in
        /// the upgrade folder need sending and reports how many. If there is at least one, the
        /// first name is taken off the list, announced, and its header sent on a reopened port
        /// under MM_DOWNLOAD_FILE_SEGMENT. With an empty list, only the zero count is reported.
        /// </summary>
        private void SendWaitBitmap()
        {
            string filename = "dev0:\\BASE\\IMG\\PCComs.bmp";
            ASCIIEncoding asciiEncoder = new ASCIIEncoding();
            asciiEncoder.GetBytes(filename, 0, filename.Length, mm_pkt_buf, 0);
            if (!mm_comms.SendPacketNoReply(mm_pkt_buf, (short)(filename.Length + 1), MMPacket.PacketType.PT_SHOW_WAIT_BITMAP, TIMER))
            {
                SendError();
            }

            // Cleared once the bitmap packet has gone, because the next packet is built in the
            // same buffer.
            Array.Clear(mm_pkt_buf, 0, mm_pkt_buf.Length);
            if (m_formatData.GetFilesToDownload(ref _listOfFiles, _pathToUpgradeFile))
            {
                OnNumberOfModuleFileEvent(new NumFilesEventArgs(_listOfFiles.Count));
                try
                {
                    // Need to send the first filename...and start the process off.
                    if (_listOfFiles.Count > 0)
                    {
                        mm_state = FenvoRo_State.MM_DOWNLOAD_FILE_SEGMENT;
                        string strFileName = _listOfFiles[0].ToString();
                        _listOfFiles.RemoveAt(0);
                        OnCurrentFileName(new StringEventArgs(strFileName));
                        if (mm_comms.OpenCommsPort(m_port, m_baudrate))
                        {
                            SendFileHeader(strFileName);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            else
            {
                SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
            }
        }

        /// <summary>
        /// Closes the bitmap at the end of the version-history step with the one-zero-byte
        /// PT_SHOW_WAIT_BITMAP. Unlike SendWaitBitmap it expects a reply, and the state the caller
        /// set decides what follows.
        /// </summary>
        private void SendCloseBitmap()
        {
            mm_pkt_buf[0] = 0;
            if (!mm_comms.SendPacket(mm_pkt_buf, 1, MMPacket.PacketType.PT_SHOW_WAIT_BITMAP, TIMER))
            {
                SendError();
            }
        }
    }
}
