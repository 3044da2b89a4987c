/*
 * Runs one device's serial exchanges as handlers that are each called with the outcome of the last
 * send or receive, and which advance the static FenvoRo state before issuing the next request. For
 * a live test or calibration check, the unit-info reply is acked and launch parameters are sent.
 * Four-byte raw samples then arrive until the unit reports the test is done. The result packets
 * that follow, each with a sequence number, are gathered in the shared m_tmpBuf and formatted into
 * an exam or a calibration result. For an upgrade, the unit must answer unit-info with a Bootstrap
 * reply before its program is deleted. A .mot file is then parsed into a 0xFF-filled flash image,
 * which is sent chunk by chunk with a big-endian offset, one chunk per ack, before the unit is
 * reset.
 */
using System;
using System.IO;
using System.Text;

namespace Device
{
	internal class MMSpiroUSB2 : FenvoRo
	{
		// Device Capabilities in hex, care when casting.
		public override ulong GetCapabilities()
		{
			return 0x400F8;
		}

		// If there is a backup flash this is 65536 (0x10000)
		private const long FLASH_START = 0x10000;
		
		// # of bytes in main flash - For MM these values are absolute as we cant check for a real number of banks
		private const long FLASH_END = 262143; // 256K

		/// <summary>
		/// Despite its name, this holds a byte offset into _buffer for the next chunk to send. It
		/// starts at FLASH_START and moves in TXBUFLEN steps.
		/// </summary>
		private long _fileSegmentsDownloaded = 0;

		// Create an object[]
		// Object[0] = device type
		// Object[1] = device friendly name
		// Object[2] = firmware version

		public override object[] DeviceDetails(string firmwareVersion)
		{
			object[] sDetails = new object[3];
			sDetails[0] = DeviceFactory.EDeviceType.DT_SPIROUSB2;	// do this because its easier to pass to the form
			sDetails[1] = "SpiroUSB 2";							// some friendly name for the device

			// TrimEnd removes every trailing ']', so "1.02]]" becomes "1.02".
			sDetails[2] = (firmwareVersion.TrimEnd(']'));

			return sDetails;
		}

		public override void Calibration(string port, int baud, int manoeuvreType)
		{
			// This static flag is read and cleared in UploadLivePacket, where it sends the results
			// to SendCalibCheck instead of the exam store.
			FenvoRo.m_isCalibrationCheck = true;
			FenvoRo.m_manoeuvreType = manoeuvreType;
		
			// Calibration always launches a live no-FVC test. manoeuvreType is only stored for
			// SendCalibCheck later.
			m_test_request = (int)TestType.LIVE_NOFVC_TEST;
			// Opens the stored FenvoRo.m_port, not the port argument. If opening fails, nothing is
			// sent and no error is raised here.
			if(mm_comms.OpenCommsPort(FenvoRo.m_port, baud) == true)
			{
				FenvoRo.mm_state = FenvoRo_State.MM_CALIBRATION_START;
				if(mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_INFO, MMPacket.TX_TIMEOUT) == false)
				{
					SendError();
				}
			}
		}

		public override void CalibrationStart(Comms.CommsMessageType type)
		{
			switch(type)
			{
				case Comms.CommsMessageType.COMMS_TX_DONE:
					// The unit-info request has gone out, so wait for the unit's reply.
					mm_comms.GetPacket(mm_pkt_buf, MMPacket.RX_TIMEOUT);
					break;
				case Comms.CommsMessageType.COMMS_RX_DONE:
					mm_comms.SendAck();

#region Download Params
					// The launch payload is three zero bytes and then the test type in byte 3, so
					// the request must fit in one byte.
					mm_pkt_buf[0] = 0;
					mm_pkt_buf[1] = 0;
					mm_pkt_buf[2] = 0;
					mm_pkt_buf[3] = (byte)m_test_request;

					short iNumBytesToTransfer = 4;
			
					// If we have some temperature then send it!
					CalibrationCheck.SetTemperature(37);
					// The temperature goes big-endian into two bytes, for example 300 gives 1 and
					// 44. The payload then grows from 4 to 6 bytes.
					if(CalibrationCheck.m_Temperature != -1)
					{
						mm_pkt_buf[4] = (byte)(CalibrationCheck.m_Temperature/256);
						mm_pkt_buf[5] = (byte)(CalibrationCheck.m_Temperature%256);
						iNumBytesToTransfer = 6;
					}
#endregion


					mm_state = FenvoRo_State.MM_LOAD_APP_MODULE;
					if(mm_comms.SendPacket(mm_pkt_buf, iNumBytesToTransfer, MMPacket.PacketType.PT_LAUNCH_APP_MODULES, MMPacket.RX_TIMEOUT)==false)
					{
						SendError();
						return;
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
				// Aborts raise no event and issue no further request, so the exchange simply
				// stops.
				case Comms.CommsMessageType.COMMS_TX_ABORT:
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					break;
				default:
					SendError();
					break;
			}
		}
		
		public override void Live(string port, int baud, int testType)
		{
			// Kept for the launch payload, the volume sign below and result formatting after the
			// test.
			m_test_request = testType;
			
			if(mm_comms.OpenCommsPort(FenvoRo.m_port, baud) == true)
			{
				FenvoRo.mm_state = FenvoRo_State.MM_LIVESTART;
				if(mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_INFO, MMPacket.TX_TIMEOUT) == false)
				{
					SendError();
				}
			}
		}

		/// <summary>
		/// Handles each 4-byte raw read during a live test. A valid sample updates the static
		/// volume, flow and time, and anything else is read as a command code. Every path except
		/// CMD_TEST_DONE, errors and aborts re-arms another 4-byte read.
		/// </summary>
		public override void LiveDataReceived(Comms.CommsMessageType type)
		{
			switch(type)
			{
				case Comms.CommsMessageType.COMMS_RX_DONE:
					// Cleared on every sample. The timeout branch below only re-arms the read
					// while this flag is true.
					m_bRxDone = false;
					m_liveData.PopulateLive(mm_pkt_buf);
					if(m_liveData.IsValid() == true)
					{
						// only invert volume for vc manoeuvres
						if (m_test_request == (int)TestType.VC_TEST)
							FenvoRo.m_volume = -(float)Math.Round(m_liveData.GetVolume(),2);
						else
							FenvoRo.m_volume = (float)Math.Round(m_liveData.GetVolume(),2);
						// Rounding volume to two places also means the change test below compares
						// rounded values.
						FenvoRo.m_flow = (float)Math.Round(m_liveData.GetFlow(),2);
						// Time adds a per-sample step taken from the current period, which
						// CMD_FLO_LO can change in the middle of a test.
						FenvoRo.m_time +=  m_liveData.GetTime(FenvoRo.m_period); // round
						// ensure a new point
						if (m_previousVol != FenvoRo.m_volume)
						{
							// A point is raised only when the rounded volume changes. Volumes of
							// 1.23 then 1.23 give one event, and a change in flow alone gives
							// none.
							OnLivePointEvent(new LiveDataEventArgs(FenvoRo.m_volume, FenvoRo.m_flow, (float)Math.Round(m_time,2)));
						}

						m_previousVol = FenvoRo.m_volume;
					}
					else
					{//Process Command
						byte cmd = m_liveData.GetCommand();
						switch(cmd)
						{
							case MMLiveData.CMD_INIT_OK:
							case MMLiveData.CMD_FLO_HI:
								break;
							case MMLiveData.CMD_FLO_LO: //set flo period to 20ms:latest firmware changes period to 10ms triggering this
								FenvoRo.m_period = m_liveData.Flo_Low;
								break;
							case MMLiveData.CMD_TIDAL_ACQUIRED:
								// Carries the accumulated time at which tidal breathing became
								// stable.
								OnBreathingStableEvent( new TidalStableEventArgs(FenvoRo.m_time));
								break;
							case MMLiveData.CMD_TEST_DONE:
								// Results now arrive as sequenced packets, read with the longer
								// TEST_RX_TIMEOUT. The return skips the raw re-read below.
								FenvoRo.mm_state = FenvoRo_State.MM_LIVE_MULTIPLE_PACKET;
								mm_comms.GetPacket(mm_pkt_buf, MMPacket.TEST_RX_TIMEOUT);
								return;
						}
					}
					// If we fall through then we're still expecting data
					mm_comms.ReceiveRaw(mm_pkt_buf, 4);
					break;
				case Comms.CommsMessageType.COMMS_TX_ERROR:
				case Comms.CommsMessageType.COMMS_RX_ERROR:
					SendError();
					break;
				case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					// While m_bRxDone is true, a timeout only means no sample yet, so the read is
					// re-armed instead of failing.
					if(true==m_bRxDone)
					{
						mm_comms.ReceiveRaw(mm_pkt_buf, 4);
						break;
					}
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
		/// Collects the result packets after CMD_TEST_DONE until PT_MULTIPLE_PACKET_END arrives.
		/// That end packet formats the gathered bytes, raises a calibration or exam event, and
		/// closes the port.
		/// </summary>
		public override void UploadLivePacket(Comms.CommsMessageType type)
		{
			short length = 0;
			
			switch(type)
			{
				case Comms.CommsMessageType.COMMS_RX_DONE:
					if(mm_comms.PktType == MMPacket.PacketType.PT_ONE_PACKET)
					{						
						// then compare the sequence #s
						if(mm_pkt_buf[0] == FenvoRo.m_sequence_num)
						{						
							// Only an in-sequence packet is acked and stored. If 5 is expected and
							// 4 arrives, nothing is appended or acked, but the next read is still
							// armed.
							mm_comms.SendAck();
							// Byte 0 is the sequence number, so a PacketLength of 34 copies 32
							// payload bytes starting at index 1.
							length = (short)(MMPacket.PacketLength-2);// discount the size of sequence number and checksum.		
							FenvoRo.m_sequence_num++;

							byte[] thisPacket = new byte[length];
							CommsUtilities.CopyArray(mm_pkt_buf, 1, thisPacket, 0, length);
							FenvoRo.m_tmpBuf.AddRange(thisPacket);
						}
						mm_comms.GetPacket(mm_pkt_buf, MMPacket.RX_TIMEOUT);
					}
					else if(mm_comms.PktType == MMPacket.PacketType.PT_MULTIPLE_PACKET_END)
					{
						mm_comms.SendAck();
						// Copies the gathered bytes out, then empties the shared buffer so the
						// next test starts from nothing.
						byte [] data = (byte[]) FenvoRo.m_tmpBuf.ToArray(typeof(byte));
						FenvoRo.m_tmpBuf.Clear();
						FenvoRo.m_tmpBuf.TrimToSize();

						FenvoRo.m_formatData.SetTestType(m_test_request);
						FenvoRo.m_formatData.PopulateMk8LiveResults(data, m_test_request, ExamType, 0);
						if(FenvoRo.m_isCalibrationCheck == true)
						{
							// Cleared before the check is sent, so the next test takes the exam
							// path whatever SendCalibCheck returns.
							FenvoRo.m_isCalibrationCheck = false;
							if(FenvoRo.m_formatData.SendCalibCheck(FenvoRo.m_manoeuvreType, FenvoRo.m_deviceType) == false)
							{
								SendError();
							}
							else
							{
								OnCalibrationEvent(new CalibrationEventArgs(FenvoRo.m_formatData.ExpVolume, FenvoRo.m_formatData.InspVolume, FenvoRo.m_formatData.MMEF));
							}
						}
						else
						{
							FenvoRo.m_formatData.AddExam();
							OnXmlDataEvent(new ExamDataEventArgs(FenvoRo.m_formatData.AddToDatabase(true)));
						}

						// The port closes here, and only Live, Calibration or UpgradeDevice reopen
						// it.
						FenvoRo.mm_state = FenvoRo_State.MM_IDLE;

						// Close the port
						mm_comms.CloseCommsPort();
					}
					else
					{
						// discard this packet
						mm_comms.GetPacket(mm_pkt_buf, MMPacket.RX_TIMEOUT);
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
				// TX_DONE needs no action, because each RX_DONE path above has already armed the
				// next read or closed the port.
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
		/// Sums the data bytes of every parsed S-record line. DeleteProgram later divides the sum
		/// into a segment count.
		/// </summary>
		private int _iNumSegementsToSend=0;
		/// <summary>
		/// The flash image, sized FLASH_END+1, that DeleteProgram fills and the chunk senders read.
		/// </summary>
		private byte[] _buffer = null;
		public override void UpgradeDevice(bool isDownloadKernel, bool isFormatDevice, bool isSetRTC, string pathToUpgradeFile, string sPort, int iBaud)
		{
			// Stored statically so other stages can reopen the same port at the same rate.
			FenvoRo.m_port = sPort;
			FenvoRo.m_baudrate = iBaud;

			// Reset our counter variables for the Upgrade Process
			_iNumSegementsToSend = 0;
			// Starting at FLASH_START means every byte of the image below it is never sent.
			_fileSegmentsDownloaded = FLASH_START;

			// If we dont have a path, or the path doesn exist, just return
			if(pathToUpgradeFile == null)
				return;
			// The path must be an existing folder, because DeleteProgram searches it for a .mot
			// file. A null or missing path returns with no event.
			if(Directory.Exists(pathToUpgradeFile) == false)
				return;

			FenvoRo._pathToUpgradeFile = pathToUpgradeFile;

			// The port is closed and reopened only when SetBootstrap reports true. The two-second
			// sleep blocks the calling thread.
			if(SetBootstrap() == true)
			{
				mm_comms.CloseCommsPort();
				System.Threading.Thread.Sleep(2000);

				mm_state = FenvoRo_State.MM_CHECK_BOOTSTRAP;
				if(mm_comms.OpenCommsPort(sPort, iBaud) == true)
				{
					if(mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_INFO, MMPacket.TX_TIMEOUT) == false)
					{
						SendError();
						return;
					}
				}
				else
				{
					// error opening port
					SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
				}
			}
		}

		/// <summary>
		/// Reads the unit-info reply as text and continues only if it contains "Bootstrap". A reply
		/// of any other packet type gets no ack and no further request.
		/// </summary>
		internal override void CheckBootstrap(Comms.CommsMessageType type)
		{
			switch(type)
			{
				case Comms.CommsMessageType.COMMS_TX_DONE:
					mm_comms.GetPacket(mm_pkt_buf, MMPacket.RX_TIMEOUT);
					break;
				case Comms.CommsMessageType.COMMS_RX_DONE:
					if(mm_comms.PktType == MMPacket.PacketType.PT_ACK_UNIT_INFO)
					{
						mm_comms.SendAck();
						OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADKERNELBEGIN));
						// convert mm_buf to string
						string buf = CommsUtilities.ConvertToString(mm_pkt_buf, 0, mm_pkt_buf.Length);
						// check string contains bootstrap
						if(buf.Contains("Bootstrap")== true)
						{
							mm_state = FenvoRo_State.MM_DELETE_PROGRAM;
							if(mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_DELETE_PROGRAM, MMPacket.RX_TIMEOUT) == false)
							{
								SendError();
								return;
							}
						}
						else
						{
							// send error, cant upgrade as not in bootstrap mode!
							SendError();
							return;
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
				default:
					break;
			}
		}

		internal override void DeleteProgram(Comms.CommsMessageType type)
		{
			switch(type)
			{
				case Comms.CommsMessageType.COMMS_TX_DONE:
					mm_comms.GetPacket(mm_pkt_buf, MMPacket.RX_TIMEOUT);
					break;
				case Comms.CommsMessageType.COMMS_RX_DONE:
					if(mm_comms.PktType == MMPacket.PacketType.PT_ACK)
					{
						mm_comms.SendAck();
						
						// The file list is taken only after the delete has been acked, so a
						// missing .mot is reported after the program is already erased.
						string[] files = Directory.GetFiles(FenvoRo._pathToUpgradeFile);
						if(files == null)
						{
							SendError();
							return;
						}
						// find the file that ends with .mot
						string upgradeFile = string.Empty;
						// Picks the first file whose extension is exactly ".mot". The match is
						// case-sensitive, so ".MOT" is skipped.
						foreach(string file in files)
						{
							if(Path.GetExtension(file).Equals(".mot") == true)
							{
								upgradeFile = file;
								break;
							}
							else
								upgradeFile = string.Empty;
						}

						if(string.IsNullOrEmpty(upgradeFile) == true)
						{
							SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
							return;
						}

						if(_buffer != null)
						{
							Array.Clear(_buffer, 0, _buffer.Length);
							_buffer = null;
						}
						// The image covers offsets 0 to FLASH_END, which is 262144 bytes. Every
						// byte starts as 0xFF so that IsData can tell bytes the file never wrote.
						_buffer = new byte[FLASH_END+1];
						for(int i=0; i < _buffer.Length; i++)
							_buffer[i] = Convert.ToByte("ff", 16);

						
						try
						{
							using(FenvoRo._file = new BinaryReader(File.Open(upgradeFile, FileMode.Open)))
							{
								StringBuilder sb = new StringBuilder();
								// read line up to \r\n
								bool needMoreBytes = true;
								// track how many bytes we've read for when we may have\r\n in the file.
								int iCount = 0;
								// Reads one line at a time up to and including CRLF and hands each
								// line to ParseString. iCount adds the characters consumed, which
								// matches the byte position while the file is single-byte text.
								while(iCount < FenvoRo._file.BaseStream.Length)
								{
									if(needMoreBytes == true)
									{
										while(sb.ToString().EndsWith("\r\n") != true)
										{
											sb.Append(FenvoRo._file.ReadChar());
											if(sb.ToString().EndsWith("\r\n") == true)
											{
												sb.ToString().Trim(new char[] {'\r', '\n'});
												needMoreBytes = false;
											}
										}
									}
									// now parse this string
									ParseString(sb.ToString(), _buffer);
									// clear the sb to get another line
									iCount += sb.Length; // our position within the file..
									sb.Remove(0, sb.Length);
									needMoreBytes = true;
								}
							}
						}
						catch(Exception ex)
						{
							throw ex;
						}

						// determine how many segments to actually send
						_iNumSegementsToSend/=MMPacket.TXBUFLEN;
						OnNumberOfKernelSegsDownloadEvent(new NumFilesEventArgs(_iNumSegementsToSend));

						// find out how much flash is programmed...
						while(IsData(_buffer, _fileSegmentsDownloaded, MMPacket.TXBUFLEN) == false && _fileSegmentsDownloaded < FLASH_END)
						{
							// Skips all-0xFF chunks in whole TXBUFLEN steps. With a TXBUFLEN of
							// 128, a blank chunk at 0x10000 moves the offset to 0x10080.
							_fileSegmentsDownloaded += MMPacket.TXBUFLEN;
						}

						// if we've got some legit data send it
						if(IsData(_buffer, _fileSegmentsDownloaded, MMPacket.TXBUFLEN) == true && _fileSegmentsDownloaded < FLASH_END)
						{
							// The first four packet bytes carry the chunk's offset, most
							// significant first, so 0x10000 becomes 00 01 00 00. The data follows
							// at EndianLength.
							Invert(_fileSegmentsDownloaded, ref mm_pkt_buf);

							CommsUtilities.CopyArray(_buffer, _fileSegmentsDownloaded, mm_pkt_buf, MMPacket.EndianLength, MMPacket.TXBUFLEN);
							
							// set our state and send this packet of data....
							mm_state = FenvoRo_State.MM_DOWNLOAD_FILE_PORTION;
							if(mm_comms.SendPacket(mm_pkt_buf, MMPacket.EndianLength+MMPacket.TXBUFLEN, MMPacket.PacketType.PT_PROGRAM_LINE, MMPacket.RX_TIMEOUT) == false)
							{
								SendError();
								return;
							}
						}// otherwise we must be finished...
						else
						{
							// No data at or above FLASH_START, so the unit is reset without
							// sending any program line. E_DOWNLOADKERNELCOMPLETE is not raised on
							// this path.
							Array.Clear(_buffer, 0, _buffer.Length);
							// if we get here then reset 
							ResetUnit();
						}
					}
					else
						SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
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
				default:
					break;
			}
		}

		/// <summary>
		/// Called for the reply to each PT_PROGRAM_LINE. An ack raises one segment event and moves
		/// past the chunk just sent and any blank ones, then sends the next. When no data remains,
		/// it reports completion and resets the unit.
		/// </summary>
		internal override void ProgramLine(Comms.CommsMessageType type)
		{
			switch(type)
			{
				case Comms.CommsMessageType.COMMS_TX_DONE:
					mm_comms.GetPacket(mm_pkt_buf, MMPacket.RX_TIMEOUT);
					break;
				case Comms.CommsMessageType.COMMS_RX_DONE:
					if(mm_comms.PktType == MMPacket.PacketType.PT_ACK)
					{
						mm_comms.SendAck();
						
						OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADKERNELSEGMENT));
						

						// find out how much flash is programmed...
						_fileSegmentsDownloaded+=MMPacket.TXBUFLEN;
						while(IsData(_buffer, _fileSegmentsDownloaded, MMPacket.TXBUFLEN) == false && _fileSegmentsDownloaded < FLASH_END)
						{
							_fileSegmentsDownloaded += MMPacket.TXBUFLEN;
						}

						// if we've got some legit data send it
						if(IsData(_buffer, _fileSegmentsDownloaded, MMPacket.TXBUFLEN) == true && _fileSegmentsDownloaded < FLASH_END)
						{
							Invert(_fileSegmentsDownloaded, ref mm_pkt_buf);
							
							CommsUtilities.CopyArray(_buffer, _fileSegmentsDownloaded, mm_pkt_buf, MMPacket.EndianLength, MMPacket.TXBUFLEN);

							if(mm_comms.SendPacket(mm_pkt_buf, MMPacket.EndianLength+MMPacket.TXBUFLEN, MMPacket.PacketType.PT_PROGRAM_LINE, MMPacket.RX_TIMEOUT) == false)
							{
								// Send failures here go through SendMessageAndCloseFile, not
								// SendError as in DeleteProgram's first send.
								SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
								return;
							}
						}// otherwise we must be finished...
						else
						{
							OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADKERNELCOMPLETE));
							Array.Clear(_buffer, 0, _buffer.Length);
							// if we get here then reset 
							ResetUnit();
						}
					}
					else
						SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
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
				default:
					break;
			}
		}

		/// <summary>
		/// Copies the low four bytes of value into buffer[0..3] in reverse order. On a
		/// little-endian machine 0x00012345 becomes 00 01 23 45, and any higher bytes are dropped.
		/// </summary>
		private void Invert(long value, ref byte[] buffer)
		{
			byte[] tmpBytes = BitConverter.GetBytes(value);
			if(tmpBytes.Length >= 4)
			{
				buffer[0] = tmpBytes[3];
				buffer[1] = tmpBytes[2];
				buffer[2] = tmpBytes[1];
				buffer[3] = tmpBytes[0];
			}
		}

		/// <summary>
		/// Sends PT_TIME with no payload, then closes the port and waits two seconds.
		/// E_UPGRADECOMPLETE is raised whether or not that send was accepted.
		/// </summary>
		private void ResetUnit()
		{
			FenvoRo.mm_state = FenvoRo_State.MM_IDLE;

			if(mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_TIME, MMPacket.TX_TIMEOUT) == false)
			{
				SendError();
			}
			mm_comms.CloseCommsPort();
			System.Threading.Thread.Sleep(2000);
			OnMessageEvent(	new MessageEventArgs(DeviceFactory.MessageType.E_UPGRADECOMPLETE));
		}


		/// <summary>
		/// Only S1 records (16-bit address) and S2 records (24-bit address) are written into the
		/// image. Lines under 9 characters and every other record type are ignored.
		/// </summary>
		private void ParseString(string str, byte[] buffer)
		{
			// check we've actually got an S record
			if(str.StartsWith("S") == false || str.Length < 9)
				return;

			switch(str[1])
			{
				case '1':
					ShortAddress(str.Substring(2, str.Length-2), buffer);
					break;
				case '2':
					LongAddress(str.Substring(2, str.Length-2), buffer);
					break;
			}
		}

		/// <summary>
		/// Parses an S1 body: a byte-count pair, four hex address digits, then data byte pairs
		/// written at address+i.
		/// </summary>
		private void ShortAddress(string str, byte[] buffer)
		{
			int iNumBytesOnLine = 0;
			StringBuilder _sbParseString = new StringBuilder(str);

			// Get the number of bytes in this line
			iNumBytesOnLine = Convert.ToInt32(string.Format("{0:2,X}", _sbParseString.ToString().Substring(0,2)), 16);
			// The count covers 2 address bytes and 1 checksum byte, so 0x13 (19) leaves 16 data
			// bytes.
			iNumBytesOnLine-=3; // remove Count, Checksum
			_iNumSegementsToSend+=iNumBytesOnLine;

			// Remove the length from our string
			_sbParseString.Remove(0, 2);

			// Extract address
			int iAddress = Convert.ToInt32(string.Format("{0:4,X}", _sbParseString.ToString().Substring(0,4)), 16);

			// remove address from our string_builder
			_sbParseString.Remove(0, 4);

			// Addresses are absolute, so any data at offset 262144 or above makes SetValue throw.
			for(int i = 0; i < iNumBytesOnLine;i++)
			{
				buffer.SetValue(Convert.ToByte(_sbParseString.ToString().Substring(0,2), 16), iAddress+i);
				_sbParseString.Remove(0, 2);
			}
		}

		/// <summary>
		/// Same layout as ShortAddress, but with six address digits.
		/// </summary>
		private void LongAddress(string str, byte[] buffer)
		{
			int iNumBytesOnLine = 0;
			StringBuilder _sbParseString = new StringBuilder(str);

			// Get the number of bytes in this line
			iNumBytesOnLine = Convert.ToInt32(string.Format("{0:2,X}", _sbParseString.ToString().Substring(0,2)), 16);
			// The count covers 3 address bytes and 1 checksum byte, so 0x14 (20) leaves 16 data
			// bytes.
			iNumBytesOnLine-=4; // remove Count, Checksum
			_iNumSegementsToSend+=iNumBytesOnLine;

			// remove the length from our string
			_sbParseString.Remove(0,2);
			
			// extract address
			int iAddress = Convert.ToInt32(string.Format("{0:6,X}", _sbParseString.ToString().Substring(0,6)), 16);

			// remove address from our string_builder
			_sbParseString.Remove(0,6);

			for(int i=0; i<iNumBytesOnLine; i++)
			{
				buffer.SetValue(Convert.ToByte(_sbParseString.ToString().Substring(0,2),16), iAddress+i);
				_sbParseString.Remove(0,2);
			}
		}

		/// <summary>
		/// Returns true when any byte in [arrayIndex, arrayIndex+length) is not 0xFF. It returns
		/// false when that range runs past the end of buffer, or when every byte is 0xFF.
		/// </summary>
		private bool IsData(byte[] buffer, long arrayIndex, int length)
		{
			if(buffer.Length < (arrayIndex+length))
				return false;

			try
			{
				// The scan runs backward from the end of the chunk; the direction does not change
				// the result.
				for(int i= length-1; i >= 0; i--)
				{
					// if there is some data, then return true
					if(Convert.ToInt32(buffer[arrayIndex+i]) != 0xff)
						return true;
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
			// if we get here, must all be FF
			return false;
		}
	}
}
