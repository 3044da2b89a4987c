/*
 * Drives a serial exchange with a SuperSpiro spirometer through event callbacks. Entry methods
 * (Upload, UploadAll, Calibration, Live, UpgradeDevice) open the port, set mm_state and send a
 * first packet. Handlers that take a Comms.CommsMessageType then ack each packet, feed it to
 * m_formatData or m_liveData, advance mm_state and request the next packet. The handlers share
 * mm_pkt_buf, m_previousPktType, m_sequence_num and m_tmpBuf. Calibration and Live store
 * m_isCalibrationCheck, m_manoeuvreType and m_test_request, and UploadLivePacket reads them at the
 * end of the transfer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Device
{
	internal class MMSuperSpiroMk2 : FenvoRo
	{
		public override UInt64 GetCapabilities()
		{
			// The terms are distinct powers of two, so their sum equals their bitwise OR: 262395.
			return 262144 + 128 + 64 + 32 + 16 + 8 + 2 + 1;
		}

		public override object[] DeviceDetails(String firmwareVersion)
		{	
			// Trims these characters from both ends. For example "v 23]" becomes "23", which
			// parses to 23 and is divided by 10 to give "v 2.3".
			char[] delta = new char[] { 'v', ' ', ']' };
			double value = 0;
			try
			{
				value = double.Parse(firmwareVersion.Trim(delta), CultureInfo.InvariantCulture);
				value = value / 10;
			}
			catch (System.FormatException)
			{
			}

			firmwareVersion = "v " + value.ToString();

			object[] deviceDetails =
			{
				DeviceFactory.EDeviceType.DT_SUPERSPIRO2,
				"SuperSpiro",
				firmwareVersion
			};
			return deviceDetails;
		}
		
		public override void Upload(String port, int baud, int moduleNum)
		{
			// UploadPatient passes this flag to PopulateMK8Patient, which is how it tells Upload's
			// transfer apart from UploadAll's.
			m_bIsUploadNew = true;
			short pktLength = 0;
			// A negative moduleNum sends an empty payload. Otherwise byte 0 is 0 and byte 1 is the
			// module number cast to byte, so 300 would become 44.
			if (moduleNum >= 0)
			{
				mm_pkt_buf[0] = 0;
				mm_pkt_buf[1] = (byte)moduleNum;
				pktLength = 2;				
			}
			
			if (mm_comms.OpenCommsPort(m_port, baud) == true)
			{
				// The stage is set before sending so it is already current when this packet's
				// result comes back.
				mm_state = FenvoRo_State.MM_UPLOAD_START;
				if (!mm_comms.SendPacket(mm_pkt_buf, pktLength, MMPacket.PacketType.PT_UPLOAD_NEW_STUFF, TIMER)) SendError();
			}
		}

		public override void UploadAll(String port, int baud, int moduleNum)
		{
			// Unlike Upload, this method also reports an error when the port fails to open.
			m_bIsUploadNew = false;
			short pktLength = 0;
			if (moduleNum >= 0) // upload specific module, add module number to packet
			{
				mm_pkt_buf[0] = 0;
				mm_pkt_buf[1] = (byte)moduleNum;
				pktLength = 2;				
			}
			
			try
			{
				if (mm_comms.OpenCommsPort(m_port, baud) == true)
				{
					mm_state = FenvoRo_State.MM_UPLOAD_START;
					if (!mm_comms.SendPacket(mm_pkt_buf, pktLength, MMPacket.PacketType.PT_UPLOAD_ALL_STUFF, TIMER)) SendError();
				}
				else SendError();
			}
			catch (System.ArgumentNullException)
			{
				SendError();
			}
			catch (System.ArgumentOutOfRangeException)
			{
				SendError();
			}
			catch (System.ArgumentException)
			{
				SendError();
			}
		}

		public override void UploadPatient(Comms.CommsMessageType type)
		{
			switch (type)
			{
				case Comms.CommsMessageType.COMMS_RX_DONE:
					// A cancelled transfer neither acks nor requests another packet, so the
					// exchange stops here.
					if (m_isCancelled) break;
					if (mm_comms.PktType == MMPacket.PacketType.PT_PAT_START)
					{
						mm_comms.SendAck();
						// The handled type is recorded so that a repeat of it is recognised by the
						// branch further down.
						m_previousPktType = mm_comms.PktType;

						m_formatData.PopulateMK8Patient(mm_pkt_buf, m_deviceType, m_bIsUploadNew);

						mm_state = FenvoRo_State.MM_UPLOAD_EXAM;			
						mm_comms.GetPacket(mm_pkt_buf, TIMER);	
					}
					// expecting to receive PKT_UPLOAD_NEW_STUFF_END
					else if (mm_comms.PktType == MMPacket.PacketType.PT_UPLOAD_NEW_STUFF_END)
					{
						mm_comms.SendAck();
						m_previousPktType = mm_comms.PktType;

						OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_UPLOADCOMPLETE));
					
						mm_state = FenvoRo_State.MM_IDLE;
						mm_comms.CloseCommsPort();
					}
					else if (mm_comms.PktType == m_previousPktType)
					{
						mm_comms.GetPacket(mm_pkt_buf, TIMER);
					}
					// we've received something we weren't expecting
					else
					{
						SendError();
					}
					break;
				case Comms.CommsMessageType.COMMS_TX_DONE:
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
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					break;
				default:
					SendError();
					break;
			}
		}

		public override void UploadTests(Comms.CommsMessageType type)
		{
			switch (type)
			{
				case Comms.CommsMessageType.COMMS_RX_DONE:
					if (!m_isCancelled)
					{
						// Receive MMPacket of start test
						if (mm_comms.PktType == MMPacket.PacketType.PT_TEST_START)
						{
							mm_comms.SendAck();
							m_previousPktType = mm_comms.PktType;
							
							// If PopulateMk8Test rejects the packet, no further packet is
							// requested and no error is raised.
							if(!(m_formatData.PopulateMk8Test(mm_pkt_buf)))
							{
								break;
							}
							
							mm_state = FenvoRo_State.MM_MULTIPLE_PACKET;
							mm_comms.GetPacket(mm_pkt_buf, TIMER);
						}
						// receive MMPacket of exam end
						else if (mm_comms.PktType == MMPacket.PacketType.PT_EXAM_END)
						{
							mm_comms.SendAck();
							m_previousPktType = mm_comms.PktType;						

							// TypeOfExam must be a number in invariant format. An exam is added
							// only when it is 0.
							if (int.Parse(m_formatData.TypeOfExam(), NumberFormatInfo.InvariantInfo) == 0)
							{
								m_formatData.AddExam();
							}

							// Returns to the stage first entered after a patient start, ready for
							// the next test or for the end of the upload.
							mm_state = FenvoRo_State.MM_UPLOAD_EXAM;			
							mm_comms.GetPacket(mm_pkt_buf, TIMER);
						}
						else if (mm_comms.PktType == m_previousPktType)
						{
							mm_comms.GetPacket(mm_pkt_buf, TIMER);
						}
						else
						{
							// An unexpected packet type ends the exchange silently. UploadPatient
							// and OnePacket report an error instead.
							break;
						}
					}
					else
					{
						SendError();
					}
					break;
				case Comms.CommsMessageType.COMMS_TX_DONE:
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
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					break;
				default:
					SendError();
					break;
			}
		}

		public override void OnePacket(Comms.CommsMessageType type)
		{
			short newPktLength = 0;
			byte[] tmp;
			switch (type)
			{
				case Comms.CommsMessageType.COMMS_RX_DONE:
					if (m_isCancelled) break;
					if (mm_comms.PktType == MMPacket.PacketType.PT_ONE_PACKET)
					{
						// Byte 0 carries the sequence number. An out-of-order packet is not acked
						// or stored, but the next packet is still requested.
						if(mm_pkt_buf[0] == m_sequence_num) // incoming packet in order
						{
							mm_comms.SendAck();
							m_previousPktType = mm_comms.PktType;							

							// Copies PacketLength - 2 bytes from index 1 onward. If PacketLength
							// were 66, that would be 64 bytes, indices 1 to 64.
							newPktLength = (short)(MMPacket.PacketLength - 2);
							m_sequence_num++;

							tmp = new byte[newPktLength];
							CommsUtilities.CopyArray(mm_pkt_buf, 1, tmp, 0, newPktLength);

							m_tmpBuf.AddRange(tmp);
						}
							
						mm_comms.GetPacket(mm_pkt_buf, TIMER);
					}
					// receive MMPacket of multiple packet end
					else if (mm_comms.PktType == MMPacket.PacketType.PT_MULTIPLE_PACKET_END)
					{
						mm_comms.SendAck();
						m_previousPktType = mm_comms.PktType;						

						// m_tmpBuf holds every in-order payload in arrival order. Clearing it and
						// trimming its capacity makes the next block start from an empty list.
						byte[] completeBuf = (byte[])m_tmpBuf.ToArray(typeof(byte));					
						m_tmpBuf.Clear();
						m_tmpBuf.TrimToSize();

						m_formatData.PopulateMK8Results(completeBuf, m_deviceType, 0.0);

						// The state stays in MM_MULTIPLE_PACKET so that a further block of results
						// can follow.
						mm_state = FenvoRo_State.MM_MULTIPLE_PACKET;			
						mm_comms.GetPacket(mm_pkt_buf, TIMER);	
					}
					else if (mm_comms.PktType == m_previousPktType)
					{
						mm_comms.GetPacket(mm_pkt_buf, TIMER);
					}
					// we've received something we weren't expecting
					else
					{
						SendError();
					}
					break;
				case Comms.CommsMessageType.COMMS_TX_DONE:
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
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					break;
				default:
					SendError();
					break;
			}
		}
		
		public override void Calibration(String port, int baud, int manoeuvreType)
		{
			m_bIsUploadNew = false;
			m_isCalibrationCheck = true;
			m_manoeuvreType = manoeuvreType;
			// m_test_request later goes to SetTestType and PopulateMk8LiveResults in
			// UploadLivePacket.
			m_test_request = 3;
			if (mm_comms.OpenCommsPort(m_port, baud) == true)
			{
				mm_state = FenvoRo_State.MM_CALIBRATION_START;	
				if (!mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_INFO, TIMER)) SendError();
			}
		}

		public override void Live(String port, int baud, int testType)
		{
			m_bIsUploadNew = false;

			m_test_request = testType;

			if (mm_comms.OpenCommsPort(m_port, baud) == true)
			{
				mm_state = FenvoRo_State.MM_LIVESTART;	
				if (!mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_INFO, TIMER)) SendError();
			}
		}

		public override void LiveDataReceived(Comms.CommsMessageType type)
		{
			switch (type)
			{
				case Comms.CommsMessageType.COMMS_RX_DONE:
					// Cleared on every received frame, so a timeout after data has arrived is
					// reported rather than retried.
					m_bRxDone = false;
					m_liveData.PopulateLive(mm_pkt_buf);
					if (m_liveData.IsValid())
					{
						// Both values are rounded to two decimals.
						float volume = (float)Math.Round(m_liveData.GetVolume(),2);
						float flow = (float)Math.Round(m_liveData.GetFlow(),2);

						m_time += m_liveData.GetTime(m_period);
						
						// A point is raised only when the rounded volume changes. For example,
						// 1.234 and 1.231 both round to 1.23, so the second reading is dropped,
						// but m_time still advances.
						if (m_previousVol != volume) OnLivePointEvent(new LiveDataEventArgs(volume, flow, (float)Math.Round(m_time,2)));
						m_previousVol = volume;
					}
					else 
					{
						switch (m_liveData.GetCommand())
						{
							case 0:
							case 1:
								break;
							case 2:
								// Command 2 sets the period that later GetTime calls use to
								// advance m_time.
								m_period = m_liveData.Flo_Low;
								break;
								// test is complete
							case 255:
								mm_state = FenvoRo_State.MM_LIVE_MULTIPLE_PACKET;
								mm_comms.GetPacket(mm_pkt_buf, TIMER);
								return;
							case 5:		// Flow stable
								OnBreathingStableEvent(new TidalStableEventArgs(m_time));
								break;
						}
					}
					// Re-arms the next 4-byte live frame for every other valid or command frame,
					// including command values that are not listed.
					mm_comms.ReceiveRaw(mm_pkt_buf, 4);
					break;
				case Comms.CommsMessageType.COMMS_TX_DONE:
					break;
				case Comms.CommsMessageType.COMMS_TX_ERROR:
				case Comms.CommsMessageType.COMMS_RX_ERROR:
					SendError();
					break;
				case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					// While m_bRxDone is set, a timeout just re-arms the raw read instead of
					// ending the session.
					if (m_bRxDone) mm_comms.ReceiveRaw(mm_pkt_buf, 4);
					else SendTimeout();
					break;
				case Comms.CommsMessageType.COMMS_TX_ABORT:
					break;
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					break;
				default:
					SendError();
					break;
			}
		}

		public override void UploadLivePacket(Comms.CommsMessageType type)
		{
			short newPktLength = 0;
			byte[] tmp;
			switch (type)
			{
				case Comms.CommsMessageType.COMMS_RX_DONE:
					// Same sequence check and payload copy as OnePacket, but without the cancel
					// check or m_previousPktType tracking.
					if (mm_comms.PktType == MMPacket.PacketType.PT_ONE_PACKET)
					{
						if(mm_pkt_buf[0] == m_sequence_num) // incoming packet in order
						{
							mm_comms.SendAck();

							newPktLength = (short)(MMPacket.PacketLength - 2);
							m_sequence_num++;

							tmp = new byte[newPktLength];
							CommsUtilities.CopyArray(mm_pkt_buf, 1, tmp, 0, newPktLength);

							m_tmpBuf.AddRange(tmp);
						}
							
						mm_comms.GetPacket(mm_pkt_buf, TIMER);
					}
					// receive MMPacket of multiple packet end indicating upload is done
					else if (mm_comms.PktType == MMPacket.PacketType.PT_MULTIPLE_PACKET_END)
					{
						mm_comms.SendAck();

						byte[] completeBuf = (byte[])m_tmpBuf.ToArray(typeof(byte));				
						m_tmpBuf.Clear();
						m_tmpBuf.TrimToSize();

						// m_test_request comes from Live or Calibration, where Calibration always
						// sets 3.
						m_formatData.SetTestType(m_test_request);

						m_formatData.PopulateMk8LiveResults(completeBuf, m_test_request, ExamType, 0.0);

						// The flag is cleared before use so a later live session starts as a
						// normal exam. Calibration results raise a calibration event, and other
						// results are stored as an exam.
						if (m_isCalibrationCheck)
						{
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
						
						// The transfer ends here in both branches, so the port is closed.
						mm_state = FenvoRo_State.MM_IDLE;
						mm_comms.CloseCommsPort();
					}
					else
					{
						// Any other packet type is ignored, and the next packet is requested
						// without an error.
						mm_comms.GetPacket(mm_pkt_buf, TIMER);
					}
					break;
				case Comms.CommsMessageType.COMMS_TX_DONE:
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
				case Comms.CommsMessageType.COMMS_RX_ABORT:
					break;
				default:
					SendError();
					break;
			}
		}

		public override void UpgradeDevice(bool isDownloadKernel, bool isFormatDevice, bool isSetRTC, string pathToUpgradeFile, String sPort, int iBaud)
		{
			// The counters and settings are reset before the path is checked. A null or missing
			// directory then returns with no message raised.
			if (_listOfFiles.Count > 0) _listOfFiles.Clear();

			m_port = sPort;
			m_baudrate = iBaud;
			_segmentsDownloaded = 0;
			_numberSegmentsToSend = 0;
			_isFormatUnit = isFormatDevice;
			_isSetRTC = isSetRTC;

			if (pathToUpgradeFile == null) return;
			if (!System.IO.Directory.Exists(pathToUpgradeFile)) return;

			_pathToUpgradeFile = pathToUpgradeFile;

			// if downloading the bootloader, start by setting the bootstrap flag
			if (isDownloadKernel)
			{
				// If SetBootstrap returns false, nothing further happens and no message is raised.
				if (SetBootstrap())
				{					
					// The 3-second pause comes before reopening the port with the caller's port
					// name.
					System.Threading.Thread.Sleep(3000);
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
			// we're not downloading the bootloader, just launch the application modules
			else
			{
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
				case Comms.CommsMessageType.COMMS_RX_DONE:
					mm_comms.SendAck();

					OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADKERNELBEGIN));
					// The flash writer file is sent first. Its length travels as two big-endian
					// bytes, so 1000 is sent as 3 and 232.
					string pathToFlashWriterFile = _pathToUpgradeFile + System.IO.Path.DirectorySeparatorChar + "wrtkrn.cde";
					if (System.IO.File.Exists(pathToFlashWriterFile))
					{
						_file = new System.IO.BinaryReader(System.IO.File.Open(pathToFlashWriterFile, System.IO.FileMode.Open));
						_iFileLength = _file.BaseStream.Length;

						// The file must be shorter than 65536 bytes, or Convert.ToByte throws an
						// OverflowException.
						mm_pkt_buf[0] = Convert.ToByte(_iFileLength / 256);
						mm_pkt_buf[1] = Convert.ToByte(_iFileLength % 256);

						// The flag is also set on the timeout and error paths below, before the
						// file and port are closed.
						_isBootstrapSet = true;
					
						System.Threading.Thread.Sleep(3000);
						// The port is reopened after another 3-second pause, and the 2-byte length
						// is sent raw. The device's 2-byte reply is handled next by
						// DownloadKernel.
						if (mm_comms.OpenCommsPort(m_port, m_baudrate))
						{						
							if (mm_comms.SendRaw(mm_pkt_buf, 2))
							{
								mm_state = FenvoRo_State.MM_DOWNLOAD_FLASH_WRITER;
								if (!mm_comms.ReceiveRaw(mm_pkt_buf, 2, UPGRADE_TIMER)) 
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
						else
						{
							SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
							return;
						}
					}
					break;
				case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					_isBootstrapSet = true;
					SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
					break;	
				case Comms.CommsMessageType.COMMS_TX_DONE:
					// Once PT_LOAD_APP_KERNEL has been sent, the device's reply packet is awaited,
					// and it arrives back here as COMMS_RX_DONE.
					mm_comms.GetPacket(mm_pkt_buf, TIMER);
					break;
				case Comms.CommsMessageType.COMMS_TX_ERROR:
				case Comms.CommsMessageType.COMMS_RX_ERROR:
					_isBootstrapSet = true;
					SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
					break;
				default:
					break;
			}
		}

		internal override void DownloadKernel(Comms.CommsMessageType type)
		{
			switch(type)
			{
				case Comms.CommsMessageType.COMMS_RX_DONE:
					OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADKERNEL));
					
					// The device's 2-byte big-endian reply gives the segment size. For example,
					// 0x02 and 0x00 give 512.
					_iBufferSize = (mm_pkt_buf[0] << 8) | mm_pkt_buf[1];
					if (mm_pkt_buf.Length < _iBufferSize + 2)
					{
						// The buffer must hold one segment plus its 2 checksum bytes. It is grown
						// with spare room when it is too small.
						Array.Resize<byte>(ref mm_pkt_buf, _iBufferSize + 10);
					}

					string pathToApplicationFile = _pathToUpgradeFile + System.IO.Path.DirectorySeparatorChar + "kern.cde";
					if (System.IO.File.Exists(pathToApplicationFile))
					{
						_file = new System.IO.BinaryReader(System.IO.File.Open(pathToApplicationFile, System.IO.FileMode.Open));

						// The first segment-sized block is read into _firstDataBlock, and it does
						// not count toward the length that is sent or the number of segments.
						_firstDataBlock = new byte[_iBufferSize];
						int iBytesRead = _file.Read(_firstDataBlock, 0, _iBufferSize);

						_iFileLength = _file.BaseStream.Length - iBytesRead;
				
						// For a 10000-byte file and 512-byte segments, 9488 bytes remain, and 9488
						// / 512 = 18.53, which rounds up to 19 segments.
						int _numFilesToSend = (int) Math.Ceiling(Convert.ToDouble((_iFileLength) / Convert.ToDouble(_iBufferSize)));
						OnNumberOfKernelSegsDownloadEvent(new NumFilesEventArgs(_numFilesToSend));

						// A zero byte is followed by the remaining length as 24 bits, big-endian.
						// For 9488 that gives 0, 0, 37, 16.
						mm_pkt_buf[0] = 0x00;
						mm_pkt_buf[1] = (byte) (_iFileLength / 65536);
						mm_pkt_buf[2] = (byte) ((_iFileLength % 65536) / 256);
						mm_pkt_buf[3] = (byte) (_iFileLength % 256);
					
						if (mm_comms.SendRaw(mm_pkt_buf, 4))
						{
							iBytesRead = _file.Read(mm_pkt_buf, 0, _iBufferSize);

							// The checksum is the plain sum of the segment's bytes, appended high
							// byte first. A sum of 1000 gives 3 and 232, and the byte cast keeps
							// only the low 8 bits of the high part.
							int checksum = 0;
							for (int j = 0; j < iBytesRead; j++)
							{
								checksum += mm_pkt_buf[j];
							}

							mm_pkt_buf[iBytesRead] = (byte) (checksum / 256);
							mm_pkt_buf[iBytesRead + 1] = (byte) (checksum % 256);

							if (mm_comms.SendRaw(mm_pkt_buf, iBytesRead + 2))
							{
								if (_previousDataBlock.Length < iBytesRead)
								{
									Array.Resize<byte>(ref _previousDataBlock, iBytesRead + 3);
								}
								// The sent segment and its checksum are kept in
								// _previousDataBlock, with their length, after the remaining count
								// is reduced.
								_previousLength = iBytesRead + 2;
								CommsUtilities.CopyArray(mm_pkt_buf, 0, _previousDataBlock, 0, iBytesRead + 2);
								_iFileLength -= iBytesRead;
							
								mm_state = FenvoRo_State.MM_DOWNLOAD_KERNEL_FILE_SEGMENTS;
								// The device answers each segment with a single byte, which is
								// read in the segment stage.
								if (!mm_comms.ReceiveRaw(mm_pkt_buf, 1, UPGRADE_TIMER)) SendError();									
							}
							else SendError();
						}
						else SendError();
					}
					break;	
				case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
				case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
					SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
					break;	
				case Comms.CommsMessageType.COMMS_TX_DONE:
					break;
				case Comms.CommsMessageType.COMMS_TX_ERROR:
				case Comms.CommsMessageType.COMMS_RX_ERROR:
					SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
					break;
				default:
					break;
			}
		}
	}
}
