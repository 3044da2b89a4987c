using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Device
{
	/// <summary>
	/// Drives the SpiroUSB model as a chain of state handlers. Each handler receives the comms
	/// event for the packet just sent or received and either sends the next packet or reports an
	/// error or timeout.
	/// </summary>
	internal class MMSpiroUSB : FenvoRo
	{
		#region Private Constants...

		// Defines the beginning of the actual program space...
		const long FLASH_START = 0x10000;

		// Defines the limit of the actual program space...
		const long FLASH_END = 0x3FFFF;

		#endregion

		#region Private Variables...

		/// <summary>
		/// Address of the next 128-byte block to send. It starts at FLASH_START, always moves
		/// forward in steps of 128, and stops at FLASH_END.
		/// </summary>
		long _fileSegmentsDownloaded;
	    /// <summary>
	    /// Sums the data bytes of S2 records while parsing. After parsing it is divided by 128 to
	    /// give the block count that is reported to the listener.
	    /// </summary>
	    int _iNumSegementsToSend;
        /// <summary>
        /// Flat image of device memory, indexed directly by record address. Bytes that no record
        /// writes stay 0xFF and are skipped, so they are never sent.
        /// </summary>
        byte[] _buffer;

		#endregion
		
		#region Public Methods...
        public override ulong GetCapabilities()
        {
			// Return...
			return 0x400E8;
		}

        public override Object[] DeviceDetails(string firmwareVersion)
        {
			// Create our deviceDetails array...
			Object[] deviceDetails;

			// Create the return value with the correct values...
			deviceDetails = new Object[] { DeviceFactory.EDeviceType.DT_SPIROUSB, "SpiroUSB", 
									firmwareVersion.TrimEnd(']') };

			// Return...
			return deviceDetails;
		}
        /// <summary>
        /// Starts the calibration.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="baud">The baud.</param>
        /// <param name="manoeuvreType">Type of the manoeuvre.</param>
		public override void Calibration(string port, int baud, int manoeuvreType)
		{
			// Set the calibration check flag to true...
			m_isCalibrationCheck = true;
			// The manoeuvre type is only stored here. The test request value 3 is placed in byte 3
			// of the launch packet in CalibrationStart.
			m_manoeuvreType = manoeuvreType;
			m_test_request = 3;

			// Open the serial port...
			if (mm_comms.OpenCommsPort(port, baud))
			{
				// Set the state...
				mm_state = FenvoRo_State.MM_CALIBRATION_START;

				// Send a unit info packet to check the unit type...
				if (!mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_INFO, TIMER))
					SendError();
			}
		}

        public override void CalibrationStart(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    // Get the packet...
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    // Send the ACK response...
                    mm_comms.SendAck();
                    // Set the parameters...
                    mm_pkt_buf[0] = (byte)((0 / 256) % 256);
                    mm_pkt_buf[1] = (byte)(0 % 256);
                    mm_pkt_buf[2] = 0;
                    mm_pkt_buf[3] = (byte)m_test_request;
                    short length = 4;
                    // Get the current temperature from the probe and if it is valid
                    // send it to the unit...
                    CalibrationCheck.SetTemperature(37);
                    // The value -1 means no valid temperature. In that case only the 4-byte header
                    // is sent and the packet stays short.
                    if (CalibrationCheck.m_Temperature != -1)
                    {
                        // The temperature is sent big-endian as two bytes. For example, 37 gives
                        // 0x00 then 0x25.
                        mm_pkt_buf[4] = (byte)((CalibrationCheck.m_Temperature / 256));
                        mm_pkt_buf[5] = (byte)(CalibrationCheck.m_Temperature % 256);
                        length = 6;
                    }
                    // Set the state...
                    mm_state = FenvoRo_State.MM_LOAD_APP_MODULE;
                    // Send the packet...
                    if (!mm_comms.SendPacket(mm_pkt_buf, length, MMPacket.PacketType.PT_LAUNCH_APP_MODULES, TIMER))
                        SendError();
                    break;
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
        /// Starts a firmware update. It checks the upgrade folder, switches the unit to its
        /// bootstrap, reopens the port and asks for unit info. The states that follow are check
        /// bootstrap, then delete program, then program line.
        /// </summary>
        public override void UpgradeDevice(bool isDownloadKernel, bool isFormatDevice, bool isSetRTC, string pathToUpgradeFile, string sPort, int iBaud)
        {
            m_port = sPort;
            m_baudrate = iBaud;
	        _iNumSegementsToSend = 0;

            // Defines the beginning of the actual program space...
            _fileSegmentsDownloaded = FLASH_START;
			// Check the file path is valid...
			if (pathToUpgradeFile == null)
				return;
		
			// The upgrade path is a folder, not a file. The .mot file inside it is looked up
			// later, in DeleteProgram.
			if (!Directory.Exists(pathToUpgradeFile))
				return;

            _pathToUpgradeFile = pathToUpgradeFile;
		    // If the unit cannot enter bootstrap, the method returns without sending anything or
		    // reporting anything.
		    if (!SetBootstrap()) return;

            // Close the port...
            mm_comms.CloseCommsPort();
            // Wait for the port to close...
            Thread.Sleep(2000);
            // Set the state to check for the MIcro...
            mm_state = FenvoRo_State.MM_CHECK_BOOTSTRAP;
            // Open the serial port...
            if (mm_comms.OpenCommsPort(sPort,
                                       iBaud))
            {
                // Send the initial packet...
                if (!mm_comms.SendPacket(
                    null,
                    0,
                    MMPacket.PacketType.PT_UNIT_INFO,
                    TIMER))
                    SendError();
                    // Return...
                return;
            }
		    // Reached only when the port fails to open.
		    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
		}

		#endregion

		#region Internal Device States...
        internal override void CheckBootstrap(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    // Get the packet...
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:
                    if (mm_comms.PktType == MMPacket.PacketType.PT_ACK_UNIT_INFO)
                    {
                        // Send the ACK response...
                        mm_comms.SendAck();

                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADKERNELBEGIN));

                        // The unit-info reply is read as text. Only a unit that names itself
                        // "Bootstrap" may have its program erased and rewritten.
                        string str = CommsUtilities.ConvertToString(mm_pkt_buf, 0, mm_pkt_buf.Length);

                        if (str.Contains("Bootstrap"))
                        {
                            // Set the state...
                            mm_state = FenvoRo_State.MM_DELETE_PROGRAM;

                            // Send a deletion request to get the end marker in situ...
                            if (!mm_comms.SendPacket(
                                null,
                                0,
                                MMPacket.PacketType.PT_DELETE_PROGRAM,
                                TIMER))
                                SendError();
                        }
                        else
                        {
                            SendError();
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
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                    break;
            }
        }

        internal override void DeleteProgram(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    // Get the packet...
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:
                    if (mm_comms.PktType == MMPacket.PacketType.PT_ACK)
                    {
                        // Send the ACK response...
                        mm_comms.SendAck();

                        // Check the file exists once again...
                        string[] files = Directory.GetFiles(_pathToUpgradeFile);

                        if (files == null)
                        {
                            SendError();
                            return;
                        }

                        var file = string.Empty;
                        // ReSharper disable LoopCanBeConvertedToQuery
                        foreach (string f in files)
                        {
                            // The match is exact and case-sensitive, so a file ending in ".MOT" is
                            // not found. The first .mot file in the folder is the one used.
                            if (Path.GetExtension(f).Equals(".mot"))
                            {
                                file = f;
                                break;
                            }
                            file = string.Empty;
                        }
                        // ReSharper restore LoopCanBeConvertedToQuery
                        if (string.IsNullOrEmpty(file))
                        {
                            // Send a message back to the listening UI
                            SendError();
                            return;
                        }

                        // Clear...
                        if (_buffer != null)
                        {
                            Array.Clear(_buffer, 0, _buffer.Length);
                            _buffer = null;
                        }

                        // Set the size as 256KB...
                        _buffer = new byte[0x40000];

                        // Clear the array...
                        for (int i = 0; i < _buffer.Length; i++)
                            _buffer[i] = Convert.ToByte("ff", 16);

                        try
                        {
                            using (_file = new BinaryReader(File.Open(file, FileMode.Open)))
                            {
                                // Create a string builder...
                                StringBuilder sb = new StringBuilder();
                                // Create a loop variable...
                                bool doRead = true;

                                // Lets keep track of our file position...
                                int iCharactersRead = 0;

                                // Loop for the length of the file...
                                while (iCharactersRead < _file.BaseStream.Length)
                                {
                                    // Loop for a new string...
                                    while (doRead && _file.BaseStream.Position < _file.BaseStream.Length)
                                    {
                                        // Get the next character...
                                        sb.Append(_file.ReadChar());

                                        // Check the string...
                                        if (sb.ToString().EndsWith("\r\n"))
                                        {
                                            // The trimmed result is discarded. ParseString still
                                            // gets the line with its CR LF, and that is harmless
                                            // because it reads fixed-width fields.
                                            sb.ToString().Trim(new[] { '\r', '\n' });

                                            doRead = false;
                                        }
                                    }

                                    // Parse the string to gather the portions of the file that contain code...
                                    ParseString(sb.ToString(), _buffer);

                                    // Each character read adds one to the count. This works only
                                    // while the file is single-byte text, so that characters and
                                    // stream bytes stay equal.
                                    iCharactersRead += sb.Length;

                                    sb.Remove(0, sb.Length);

                                    doRead = true;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            throw e;
                        }
                        // Integer division, so a partial final block is not counted. For example,
                        // 1000 data bytes give 7.
                        _iNumSegementsToSend = _iNumSegementsToSend / 128;
                        OnNumberOfKernelSegsDownloadEvent(new NumFilesEventArgs(_iNumSegementsToSend));

                        // We have a buffer of our firmware - we now need to download it -
                        // first find any line that isn't 0xFF for 128 bytes - i.e. the smallest split
                        while (!(IsData(_buffer, _fileSegmentsDownloaded, 128)) && (_fileSegmentsDownloaded < FLASH_END))
                            _fileSegmentsDownloaded += 128;

                        // Sends a block only if it is inside the program space. When no data block
                        // is left, the update ends at once with a reset.
                        if (IsData(_buffer, _fileSegmentsDownloaded, 128) &&
                            (_fileSegmentsDownloaded < FLASH_END))
                        {
                            // Invert the bytes to set the endian bytes correctly...
                            Invert(_fileSegmentsDownloaded, ref mm_pkt_buf);

                            // Copy array and send the data to the micro...
                            CommsUtilities.CopyArray(_buffer, _fileSegmentsDownloaded, mm_pkt_buf, 4, 128);

                            // Set the state...
                            mm_state = FenvoRo_State.MM_DOWNLOAD_FILE_PORTION;

                            // Send the packet...
                            if (!mm_comms.SendPacket(
                                mm_pkt_buf,
                                (128 + 4),
                                MMPacket.PacketType.PT_PROGRAM_LINE,
                                TIMER))
                            {
                                SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                            }
                        }
                        else
                        {
                            Array.Clear(_buffer,
                                        0,
                                        _buffer.Length);

                            // Once we have completed the download then we can do a soft reset - don't format...
                            ResetUnit();
                        }
                    }
                    else
                    {
                        SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    }
                    break;

                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    break;

                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
					break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                    break;
            }
        }

        internal override void ProgramLine(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    // Get the packet...
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:

                    if (mm_comms.PktType == MMPacket.PacketType.PT_ACK)
                    {
                        // Send the ACK response...
                        mm_comms.SendAck();

                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADKERNELSEGMENT));

                        // Next line...
                        _fileSegmentsDownloaded += 128;

                        // We have a buffer of our firmware - we now need to download it -
                        // first find any line that isn't 0xFF for 128 bytes - i.e. the smallest split
                        while (!(IsData(_buffer, _fileSegmentsDownloaded, 128)) && (_fileSegmentsDownloaded < FLASH_END))
                            _fileSegmentsDownloaded += 128;

                        if (IsData(_buffer, _fileSegmentsDownloaded, 128) &&
                            (_fileSegmentsDownloaded < FLASH_END))
                        {
                            // Invert the bytes to set the endian bytes correctly...
                            Invert(_fileSegmentsDownloaded, ref mm_pkt_buf);

                            // Copy array and send the data to the micro...
                            CommsUtilities.CopyArray(_buffer, _fileSegmentsDownloaded, mm_pkt_buf, 4, 128);

                            // Send the packet...
                            if (!mm_comms.SendPacket(
                                mm_pkt_buf,
                                (128 + 4),
                                MMPacket.PacketType.PT_PROGRAM_LINE,
                                TIMER))
                            {
                                SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                            }
                        }
                        else
                        {
                            OnMessageEvent(
                                new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADKERNELCOMPLETE));

                            Array.Clear(_buffer,
                                        0,
                                        _buffer.Length);

                            // Once we have completed the download then we can do a soft reset - don't format...
                            ResetUnit();
                        }
                    }
                    break;

                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    break;

                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendTimeout();
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                    break;
            }
        }
        #endregion

		#region Private Methods...

		/// <summary>
		/// Writes the low 32 bits of the value into buffer[0..3] in big-endian order. This assumes
		/// BitConverter is little-endian. Any bits above 32 are dropped.
		/// </summary>
		private void Invert(long value, ref byte[] buffer)
		{
			byte[] bytes = BitConverter.GetBytes(value);

			if (bytes.Length >= 4)
			{
				buffer[0] = bytes[3];
				buffer[1] = bytes[2];
				buffer[2] = bytes[1];
				buffer[3] = bytes[0];
			}
		}

		/// <summary>
		/// Sends a time packet to end the session, then closes the port and reports the upgrade as
		/// complete. This report is sent even if the time packet fails.
		/// </summary>
		private void ResetUnit()
		{
			// Set the state back to idle...
			mm_state = FenvoRo_State.MM_IDLE;

			// Time...
			if (!mm_comms.SendPacket(
				null,
				0,
				MMPacket.PacketType.PT_TIME,
				TIMER))
				SendError();

			// Clsoe the COMMS port...
			mm_comms.CloseCommsPort();

			// Wait for the port to close...
			Thread.Sleep(2000);

			// Report back to the listener...
			OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_UPGRADECOMPLETE));
		}

		private void ParseString(string str, byte[] buffer)
		{
			// Lines shorter than 9 characters, lines not starting with "S", and record types other
			// than S1 and S2 are ignored.
			if (!str.StartsWith("S") ||
				(str.Length < 9))
				return;

			switch (str[1])
			{
				case '1':
					ShortAddress(str.Substring(2, (str.Length - 2)), buffer);
					break;

				case '2':
					LongAddress(str.Substring(2, (str.Length - 2)), buffer);
					break;
			}
		}
		/// <summary>
		/// Handles an S1 record: a 2-hex-digit count, a 4-hex-digit address, then data and
		/// checksum. The count includes 2 address bytes and 1 checksum byte, so data = count - 3.
		/// For example, count 0x13 gives 16 data bytes.
		/// </summary>
		private void ShortAddress(string str, byte[] buffer)
		{
			int bytesCount = 0;
			StringBuilder sb = new StringBuilder(str);

			// Get the number of bytes...
			bytesCount = Convert.ToInt32(string.Format("{0:2,X}", sb.ToString().Substring(0, 2)), 16);

			// Remove checksum & start address...
			bytesCount -= (4 - 1);

			sb.Remove(0, 2);

			// Get the start address...
			Int32 offSet = Convert.ToInt32(string.Format("{0:4,X}", sb.ToString().Substring(0, 4)), 16);

			sb.Remove(0, 4);

			for (int i = 0; i < bytesCount; i++)
			{
				// Assign the available data in our buffer...
				buffer.SetValue(Convert.ToByte(sb.ToString().Substring(0, 2), 16), offSet + i);

				sb.Remove(0, 2);
			}
		}

		/// <summary>
		/// Handles an S2 record with a 6-hex-digit address, so data = count - 4. For example, count
		/// 0x14 gives 16 data bytes. Only S2 data is added to the block count.
		/// </summary>
		private void LongAddress(string str, byte[] buffer)
		{
			int bytesCount = 0;
			StringBuilder sb = new StringBuilder(str);

			// Get the number of bytes...
			bytesCount = Convert.ToInt32(string.Format("{0:2,X}", sb.ToString().Substring(0, 2)), 16);

			// Remove checksum & start address...
			bytesCount -= (5 - 1);
			_iNumSegementsToSend += bytesCount;

			sb.Remove(0, 2);

			// Get the start address...
			Int32 offSet = Convert.ToInt32(string.Format("{0:6,X}", sb.ToString().Substring(0, 6)), 16);

			sb.Remove(0, 6);

			for (int i = 0; i < bytesCount; i++)
			{
				// Assign the available data in our buffer...
				buffer.SetValue(Convert.ToByte(sb.ToString().Substring(0, 2), 16), offSet + i);

				sb.Remove(0, 2);
			}
		}

		/// <summary>
		/// Returns true if any of the length bytes starting at arrayIndex is not 0xFF. It returns
		/// false if the range runs past the end of the buffer, so the last partial block is treated
		/// as blank.
		/// </summary>
		private bool IsData(byte[] buffer, long arrayIndex, int length)
		{
			// Check the length of our bufer...
			if (buffer.Length < (arrayIndex + length))
				return false;

			try
			{
				// Count backwards...
				for (var i = length - 1; i >= 0; i--)
								// ReSharper disable RedundantCheckBeforeAssignment
					if (Convert.ToInt32(buffer[arrayIndex + i]) != 0xFF)
				    // ReSharper restore RedundantCheckBeforeAssignment
								return true;
			}
			catch (Exception ex)
			{
				throw ex;
			}

			// Buffer is blank...
			return false;
		}

		#endregion
	}
}
