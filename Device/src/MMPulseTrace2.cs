/*
 * Drives a Pulse Trace 2 unit over a serial link through a chain of steps, in which each handler
 * reacts to a send or receive outcome, sets mm_state and starts the next packet. Reading the
 * serial number and fetching the installed modules and version history each start from a public
 * call. An upgrade either downloads a kernel file and relaunches the application, or goes straight
 * to relaunching it. It then optionally formats the unit and sets its clock, shows a wait bitmap,
 * sends module files and version history entries, clears the bitmap and reboots. All steps share
 * mm_pkt_buf, mm_comms and the port and baud rate stored at the start.
 */
using System;
using System.Text;

namespace Device
{
    /// <summary>
    /// Pulse Trace 2 variant of FenvoRo. Each internal handler is one step of the serial state
    /// machine: it is called with the outcome of the last send or receive, and it usually moves the
    /// state on by setting mm_state before it starts the next packet.
    /// </summary>
    internal class MMPulseTrace2 : FenvoRo
    {
        #region abstract class FenvoRo implementation
        /// <summary>
        /// Reports one capability flag as a bit mask: non-shared information is protected.
        /// </summary>
        public override ulong GetCapabilities()
        {
            return (ulong)DeviceFactory.DeviceCapability.DC_PROTECT_NON_SHARED_INFORMATION;
        }
        /// <summary>
        /// Returns the device type, its display name and the firmware version with every trailing
        /// ']' removed, so "1.2]]" becomes "1.2". A null firmwareVersion throws when TrimEnd is
        /// called on it.
        /// </summary>
        public override object[] DeviceDetails(string firmwareVersion)
        {
            return new object[]{ (DeviceFactory.EDeviceType.DT_PULSE_TRACE_2), "Pulse Trace 2", firmwareVersion.TrimEnd(new Char[] { ']' }) };
        }
        public override void ProcessSerialNumber(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    // The launch request has been sent, so this waits up to 3000 ms for the unit's
                    // reply in the shared buffer.
                    mm_comms.GetPacket(mm_pkt_buf, 3000);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:
                    if (mm_comms.PktType == MMPacket.PacketType.PT_ACK_LAUNCH_APP_MODULES)
                    {
                        mm_comms.SendAck();
                        // The serial number is the first three reply bytes read big-endian, so
                        // bytes 0x01, 0x02, 0x03 give 65536 + 512 + 3 = 66051.
                        m_serialNumber = ((Int64)mm_pkt_buf[0] << 16) + ((Int64)mm_pkt_buf[1] << 8) + mm_pkt_buf[2];
                        // Once the number is stored, the port is closed and the AutoResetEvent
                        // held in m_stateInfo is signalled, so the caller blocked on it can read
                        // m_serialNumber. A reply of any other packet type signals nothing.
                        mm_state = FenvoRo_State.MM_IDLE;
                        mm_comms.CloseCommsPort();
                        ((System.Threading.AutoResetEvent)m_stateInfo).Set();
                    }
                    break;

                // On any send or receive failure the event is still signalled, so the waiting
                // caller is released. m_serialNumber keeps whatever value it held before.
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    mm_state = FenvoRo_State.MM_IDLE;
                    mm_comms.CloseCommsPort();
                    ((System.Threading.AutoResetEvent)m_stateInfo).Set();
                    break;

                default:
                   SendError();
                    break;
            }
        }
        public override void GetModulesAndHistory(string sPort, int iBaud)
        {
            try
            {
                // The port and baud rate are kept because later steps reopen the port with them.
                m_port = sPort;
                m_baudrate = iBaud;
                if (mm_comms.OpenCommsPort(sPort, iBaud))
                {
                    // The state is set before sending, so the reply outcome is handled as the
                    // modules step.
                    mm_state = FenvoRo_State.MM_GET_MODULES;
                    mm_comms.SendPacket(null, (short)0, MMPacket.PacketType.PT_UNIT_MODULES, TIMER);
                }
                else
                {
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                }
            }
            catch (Exception exDevice)
            {
                // Any exception is rethrown as a plain Exception whose message is the full text of
                // the original.
                throw new Exception(exDevice.ToString());
            }
        }
        internal override void GetModules(Comms.CommsMessageType type)
        {
            String sModules;

            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    // The modules request was sent, so this now waits for the unit's reply.
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    if (mm_comms.PktType == MMPacket.PacketType.PT_UNIT_MODULES_ACK)
                    {
                        mm_comms.SendAck();
                        // The whole buffer is converted, not just the received bytes, so the
                        // string also holds whatever the rest of mm_pkt_buf contains.
                        sModules = CommsUtilities.ConvertToString(mm_pkt_buf, 0, mm_pkt_buf.Length);
                        OnInstalledModulesEvent(new UnitDataEventArgs(sModules));
                        // The version history request follows at once on a reopened port. If the
                        // port does not open, no request is sent and no error is raised.
                        mm_state = FenvoRo_State.MM_HISTORY_MULTIPLE_PACKET;
                        if (mm_comms.OpenCommsPort(m_port, m_baudrate) && !mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_VERSION_HISTORY, TIMER))
                        {
                            SendError();
                        }
                    }
                    else
                    {
                        SendError();
                    }
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                default:
                    break;
            }
        }
        public override void UpgradeDevice(Boolean isDownloadKernel, Boolean isFormatDevice, Boolean isSetRTC, String pathToUpgradeFile, String sPort, int iBaud)
        {
            // The file list from any earlier upgrade is emptied, so only files found for this run
            // are sent.
            if (_listOfFiles.Count > 0)
            {
                _listOfFiles.Clear();
            }
            m_port = sPort;
            m_baudrate = iBaud;

            // The segment counters and the format and clock flags are reset or set here, because
            // later handlers read them as the upgrade moves along.
            _segmentsDownloaded = 0;
            _numberSegmentsToSend = 0;
            _isFormatUnit = isFormatDevice;
            _isSetRTC = isSetRTC;

            // A null path or one that is not an existing directory ends the upgrade silently, with
            // no message event.
            if (pathToUpgradeFile == null)
            {
                return;
            }
            if (!System.IO.Directory.Exists(pathToUpgradeFile))
            {
                return;
            }

            _pathToUpgradeFile = pathToUpgradeFile;

            if (isDownloadKernel)
            {
                // If SetBootstrap returns false, nothing more is sent and no message is raised.
                // After it succeeds, a 3 s pause comes before the port is opened.
                if (SetBootstrap())
                {
                    System.Threading.Thread.Sleep(3000);
                    // The kernel path sends the load-kernel request. Its outcome is handled in the
                    // flash file size step.
                    mm_state = FenvoRo_State.MM_DOWNLOAD_FLASH_FILE_SIZE;
                    if (mm_comms.OpenCommsPort(sPort, iBaud))
                    {
                        if (!mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_LOAD_APP_KERNEL, TIMER))
                        {
                            SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                            return;
                        }
                    }
                    else
                    {
                        SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                        return;
                    }
                }
            }
            else
            {
                // Without a kernel download, the unit is asked to launch its application after a
                // 400 ms pause. The reply then feeds FindSerialNumber's branch into format, clock
                // or bitmap.
                System.Threading.Thread.Sleep(400);
                mm_state = FenvoRo_State.MM_GET_SERIAL_NUMBER;
                if (mm_comms.OpenCommsPort(m_port, m_baudrate))
                {
                    if (!mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_LAUNCH_APP_MODULES, TIMER))
                    {
                        SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                        return;
                    }
                }
                else
                {
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                }
            }
        }
        internal override void DownloadFlashFileSize(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    // The load-kernel request was sent, so this waits for the unit's answer.
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    mm_comms.SendAck();
                    OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADKERNELBEGIN));
                    // The kernel file is looked for in the upgrade directory. If it is missing,
                    // nothing further is sent and the state does not move on.
                    String sFile = _pathToUpgradeFile + System.IO.Path.DirectorySeparatorChar + "mlwrtkrn.cde";
                    if (System.IO.File.Exists(sFile))
                    {
                        _file = new System.IO.BinaryReader(System.IO.File.Open(sFile, System.IO.FileMode.Open));
                        _iFileLength = _file.BaseStream.Length;
                        // The file length goes out as two raw bytes, high byte first. For example,
                        // 1000 bytes gives 3 and 232. A length of 65536 or more makes
                        // Convert.ToByte throw an OverflowException.
                        mm_pkt_buf[0] = System.Convert.ToByte(_iFileLength / 256);
                        mm_pkt_buf[1] = System.Convert.ToByte(_iFileLength % 256);
                        if (!mm_comms.OpenCommsPort(m_port, m_baudrate) || !mm_comms.SendRaw(mm_pkt_buf, 2))
                        {
                            SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                        }
                        else
                        {
                            // After the length, the unit is expected to return two raw bytes
                            // within UPGRADE_TIMER. The state is set before the receive starts.
                            mm_state = FenvoRo_State.MM_DOWNLOAD_FLASH_WRITER;
                            if (!mm_comms.ReceiveRaw(mm_pkt_buf, 2, UPGRADE_TIMER))
                            {
                                SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                            }
                        }
                    }
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
                    break;
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    break;
                default:
                    break;
            }
        }
        internal override void FinishDownloadKernel(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    // A first byte of 0 is taken as success and is answered with a raw byte of 1.
                    // Any other value ends the upgrade with an error and closes the file.
                    if (mm_pkt_buf[0] == 0)
                    {
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADKERNELCOMPLETE));
                        mm_pkt_buf[0] = 1;
                        mm_comms.SendRaw(mm_pkt_buf, 1);
                        // The 10 s pause comes before relaunching the application, which then goes
                        // through the same serial number step as an upgrade without a kernel.
                        System.Threading.Thread.Sleep(10000);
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
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
                    break;
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    break;
                default:
                    break;
            }
        }
        internal override void StartDownloadModuleFiles(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    // The begin event is raised on every receive, before the first byte is
                    // checked.
                    OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADMODULEFILEBEGIN));
                    // A first byte of 34 leads to a 3 s pause and a relaunch of the application. A
                    // value of 35 ends the run with an error. Any other value changes nothing and
                    // sends nothing.
                    if (mm_pkt_buf[0] == 34)
                    {
                        System.Threading.Thread.Sleep(3000);
                        mm_state = FenvoRo_State.MM_GET_SERIAL_NUMBER;
                        if (mm_comms.OpenCommsPort(m_port, m_baudrate) && !mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_LAUNCH_APP_MODULES, TIMER))
                        {
                            SendError();
                        }
                    }
                    else if (mm_pkt_buf[0] == 35)
                    {
                        SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    }
                    break;
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                    SendTimeout();
                    break;
                default:
                    break;
            }
        }
        internal override void FindSerialNumber(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    // The launch request was sent, so this waits for the unit's acknowledgement.
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    if (mm_comms.PktType == MMPacket.PacketType.PT_ACK_LAUNCH_APP_MODULES)
                    {
                        mm_comms.SendAck();
                        // After the acknowledgement, the format comes first when asked for, then
                        // setting the clock, then the wait bitmap. Each later step is reached from
                        // the one before it.
                        if (_isFormatUnit)
                        {
                            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_FORMATBEGIN));
                            mm_state = FenvoRo_State.MM_FORMAT_DEVICE;
                            // The format is started by sending PT_PAT_END on the port that is
                            // already open.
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
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
                default:
                    break;
            }
        }
        internal override void FormatUnit(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    // Only PT_UPLOAD_NEW_STUFF_END counts as a finished format. Any other packet
                    // type ends the run with an error.
                    if (mm_comms.PktType == MMPacket.PacketType.PT_UPLOAD_NEW_STUFF_END)
                    {
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_FORMATCOMPLETE));
                        mm_comms.SendAck();
                        // The format step goes on exactly as FindSerialNumber does when no format
                        // is asked for: it sets the clock if requested, otherwise it shows the
                        // wait bitmap.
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
                    else
                    {
                        SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    }
                    break;
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
                default:
                    break;
            }
        }
        internal override void DownloadDateAndTime(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    // Any received packet counts as a set clock, because the packet type is not
                    // checked.
                    OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_SETRTCCOMPLETE));
                    mm_comms.SendAck();
                    SendWaitBitmap();
                    break;
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
                default:
                    break;
            }
        }
        internal override void HandleWaitBitmap(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    // This step runs once the wait bitmap packet has been sent, without waiting
                    // for a reply. The shared buffer is cleared before the next packet is built in
                    // it.
                    Array.Clear(mm_pkt_buf, 0, mm_pkt_buf.Length);
                    // If no files can be listed, the run ends with an error. If the list is empty,
                    // the count event reports 0, the state is left unchanged and no file is sent.
                    if (m_formatData.GetFilesToDownload(ref _listOfFiles, _pathToUpgradeFile))
                    {
                        OnNumberOfModuleFileEvent(new NumFilesEventArgs(_listOfFiles.Count));
                        try
                        {
                            if (_listOfFiles.Count > 0)
                            {
                                mm_state = FenvoRo_State.MM_DOWNLOAD_FILE_SEGMENT;
                                // Files are taken from the front of the list one at a time. The
                                // name is removed before its header is sent, so the remaining list
                                // holds only files still to send.
                                String fileName = _listOfFiles[0].ToString();
                                _listOfFiles.RemoveAt(0);
                                OnCurrentFileName(new StringEventArgs(fileName));
                                SendFileHeader(fileName);
                            }
                        }
                        catch (Exception exDevice)
                        {
                            throw exDevice;
                        }
                    }
                    else
                    {
                        SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    }
                    break;
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    break;
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                    SendTimeout();
                    break;
                // Unlike the other handlers, an outcome that has no case of its own is treated as
                // an error here.
                default:
                    SendError();
                    break;
            }
        }
        internal override void DownloadVersionHistory(Comms.CommsMessageType type)
        {
            DeviceVersionHistory version;
            DeviceVersionHistory Vhistory;

            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    // A file download acknowledgement starts the history upload. Each version
                    // history acknowledgement sends the next entry from the front of
                    // VersionHistory. For example, with two entries, the file acknowledgement
                    // sends entry one, its acknowledgement sends entry two, and the next
                    // acknowledgement finds the list empty and clears the bitmap.
                    if (mm_comms.PktType == MMPacket.PacketType.PT_DOWNLOAD_FILE_ACK)
                    {
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADMODULEFILECOMPLETE));
                        mm_comms.SendAck();
                        // If VersionHistory is already empty when the file acknowledgement
                        // arrives, nothing is sent and the state stays as it is.
                        if (VersionHistory.Count > 0)
                        {
                            version = (DeviceVersionHistory)VersionHistory[0];
                            VersionHistory.RemoveAt(0);
                            SendVersionHistory(version);
                        }
                    }
                    else if (mm_comms.PktType == MMPacket.PacketType.PT_VERSION_HISTORY_ACK)
                    {
                        mm_comms.SendAck();
                        if (VersionHistory.Count > 0)
                        {
                            Vhistory = (DeviceVersionHistory)VersionHistory[0];
                            VersionHistory.RemoveAt(0);
                            SendVersionHistory(Vhistory);
                        }
                        else if (VersionHistory.Count == 0)
                        {
                            // The state is set before the close packet goes out, so the next
                            // outcome is handled as the final step.
                            mm_state = FenvoRo_State.MM_SEND_CLOSE_BITMAP;
                            SendCloseBitmap();
                        }
                    }
                    break;
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
                default:
                    break;
            }
        }
        internal override void FinishDownload(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    // The reboot is started once the bitmap close packet has been sent, without
                    // waiting for a reply.
                    RebootUnit();
                    break;
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
                default:
                    break;
            }
        }
        #endregion

        private void SendWaitBitmap()
        {
            // The device-side image path is written into the shared buffer as ASCII bytes.
            String sFile = "dev0:\\BASE\\IMG\\PCComs.bmp";
            ASCIIEncoding ascii = new ASCIIEncoding();
            ascii.GetBytes(sFile, 0, sFile.Length, mm_pkt_buf, 0);
            mm_state = FenvoRo_State.MM_SEND_WAIT_BITMAP;
            // The payload length counts one byte past the string, so the byte that mm_pkt_buf
            // already holds at that index is also sent.
            if (!mm_comms.SendPacket(mm_pkt_buf, (short)(sFile.Length + 1), MMPacket.PacketType.PT_SHOW_WAIT_BITMAP, TIMER))
            {
                SendError();
            }
        }
        /// <summary>
        /// This uses the same packet type as the wait bitmap but with a one-byte payload of 0. The
        /// caller sets mm_state before calling.
        /// </summary>
        private void SendCloseBitmap()
        {
            mm_pkt_buf[0] = 0;
            if (!mm_comms.SendPacket(mm_pkt_buf, (short)1, MMPacket.PacketType.PT_SHOW_WAIT_BITMAP, TIMER))
            {
                SendError();
            }
        }
    }
}
