using System;
using System.Threading;

namespace Device
{
    /// <summary>
    /// FlowScreen driver: uploads the patients and tests stored on the device through the framed
    /// XML protocol of FsXmlPacket, FsXmlWriter and FsXmlReader. The device offers no live test,
    /// calibration, configuration, clock or today list, and is reached on serial ports only.
    /// Each job runs on its own thread as a sequence of request/answer exchanges.
    /// </summary>
    internal class FlowScreen : DeviceInterface
    {
        private const int TIMER = 5000;
        private const int FIND_TIMEOUT = 30000;
        private const string DEVICE_NAME = "FlowScreen II";

        private FsXmlPacket m_fs = new FsXmlPacket();
        private FsXmlWriter m_writer = new FsXmlWriter();
        private byte[] m_rxBuf = new byte[10240];
        private AutoResetEvent m_packetEvent = new AutoResetEvent(false);
        private Comms.CommsMessageType m_lastEvent;
        private string m_port;
        private int m_baud;
        private bool m_deviceConnected;
        private static bool m_isCancelled;

        public FlowScreen()
        {
            m_fs.OnFSPacketEvent += new FsXmlPacket.FSPacketEventHandler(PacketEventHandlers);
            m_fs.OnFSDataEvent += new FsXmlPacket.DataEventHandler(OnData);
        }

        private void PacketEventHandlers(Comms.CommsMessageType type)
        {
            m_lastEvent = type;
            m_packetEvent.Set();
        }

        private void OnData(string xml)
        {
            OnXmlDataEvent(new ExamDataEventArgs(xml));
        }

        public static object[] DeviceDetails(string firmwareVersion)
        {
            return new object[] { DeviceFactory.EDeviceType.DT_FLOWSCREEN, DEVICE_NAME, firmwareVersion };
        }

        public override UInt64 GetCapabilities()
        {
            // Upload new is served as upload all: the device keeps no "new" marker.
            return DeviceFactory.DEV_SUPPORT_UPLOADNEW | DeviceFactory.DEV_SUPPORT_UPLOADALL |
                   DeviceFactory.DEV_SUPPORT_UPLOAD_SINGLE_PATIENT;
        }

        public override bool FindDevice(string port, int baud)
        {
            // The FlowScreen is a serial device.
            if (port.Equals("USB"))
            {
                return false;
            }
            m_port = port;
            m_baud = baud;
            m_deviceConnected = false;
            AutoResetEvent done = new AutoResetEvent(false);
            Thread readerThread = new Thread(() => { IsConnected(); done.Set(); });
            readerThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            readerThread.Start();
            done.WaitOne(FIND_TIMEOUT);
            return m_deviceConnected;
        }

        private void IsConnected()
        {
            if (!m_fs.OpenCommsPort(m_port, m_baud))
            {
                return;
            }
            if (Exchange(FsXmlWriter.XMLRT_Types.XMLRT_GETSYSTEMINFO, null) == Comms.CommsMessageType.COMMS_RX_DONE &&
                !string.IsNullOrEmpty(m_fs.DeviceID()))
            {
                long serialNumber;
                if (long.TryParse(m_fs.ReaderObj.SerialNo, out serialNumber))
                {
                    GetSerialNumber = serialNumber;
                }
                OnDeviceEvent(new DeviceEventArgs(DeviceDetails(m_fs.FirmwareVersion())));
                m_deviceConnected = true;
                Exchange(FsXmlWriter.XMLRT_Types.XMLRT_ENDTRANSFER, null);
            }
            m_fs.CloseCommsPort();
        }

        public override void Upload(string port, int baud, int moduleNum)
        {
            UploadAll(port, baud, moduleNum);
        }

        public override void UploadAll(string port, int baud, int moduleNum)
        {
            StartUpload(port, baud, null);
        }

        public override void UploadSingle(string port, int baud, string id, int uploadMethod, int moduleNum)
        {
            StartUpload(port, baud, id);
        }

        public override void UploadCancel()
        {
            m_isCancelled = true;
        }

        private void StartUpload(string port, int baud, string id)
        {
            m_port = port;
            m_baud = baud;
            m_isCancelled = false;
            Thread uploadThread = new Thread(() => RunUpload(id));
            uploadThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            uploadThread.Start();
        }

        /// <summary>
        /// Reads the patient list (or takes the one ID given), then the tests of each patient,
        /// raising one results XML per patient.
        /// </summary>
        private void RunUpload(string id)
        {
            if (!m_fs.OpenCommsPort(m_port, m_baud))
            {
                OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_ERROR));
                return;
            }
            m_fs.PatientListClear();
            Comms.CommsMessageType result = Comms.CommsMessageType.COMMS_RX_DONE;
            string[] ids;
            if (id != null)
            {
                ids = new string[] { id };
            }
            else
            {
                result = Exchange(FsXmlWriter.XMLRT_Types.XMLRT_GETPATIENTLIST, null);
                ids = new string[m_fs.PatientCount()];
                for (int i = 0; i < ids.Length; i++)
                {
                    ids[i] = m_fs.GetPatient(i).ID;
                }
            }
            if (result == Comms.CommsMessageType.COMMS_RX_DONE)
            {
                OnPatientEvent(new NumPatEventArgs(ids.Length));
            }
            for (int i = 0; i < ids.Length && result == Comms.CommsMessageType.COMMS_RX_DONE && !m_isCancelled; i++)
            {
                // Without this, an answer with no Patient element would carry the details of the
                // last patient of the list.
                m_fs.ClearPatients();
                result = Exchange(FsXmlWriter.XMLRT_Types.XMLRT_GETTESTS, ids[i]);
                if (result == Comms.CommsMessageType.COMMS_RX_DONE)
                {
                    m_fs.AddToDatabase(false);
                }
            }
            if (result == Comms.CommsMessageType.COMMS_RX_DONE)
            {
                Exchange(FsXmlWriter.XMLRT_Types.XMLRT_ENDTRANSFER, null);
                OnMessageEvent(new MessageEventArgs(m_isCancelled ? DeviceFactory.MessageType.E_UPLOADCANCEL : DeviceFactory.MessageType.E_UPLOADCOMPLETE));
            }
            else
            {
                OnMessageEvent(new MessageEventArgs(result == Comms.CommsMessageType.COMMS_RX_TIMEOUT || result == Comms.CommsMessageType.COMMS_TX_TIMEOUT
                    ? DeviceFactory.MessageType.E_TIMEOUT : DeviceFactory.MessageType.E_ERROR));
            }
            m_isCancelled = false;
            m_fs.PatientListClear();
            m_fs.ClearPatients();
            m_fs.CloseCommsPort();
        }

        /// <summary>
        /// Sends one request and reads until its answer has been parsed (COMMS_RX_DONE) or the
        /// exchange fails; a TX_DONE (request sent, or acknowledged by the device) means read on.
        /// </summary>
        private Comms.CommsMessageType Exchange(FsXmlWriter.XMLRT_Types request, string id)
        {
            string text = m_writer.XmlPacketText(request, id);
            m_packetEvent.Reset();
            if (!m_fs.SendXmlPacket(text, text.Length))
            {
                return Comms.CommsMessageType.COMMS_TX_ERROR;
            }
            while (true)
            {
                if (!m_packetEvent.WaitOne(TIMER * 3))
                {
                    return Comms.CommsMessageType.COMMS_RX_TIMEOUT;
                }
                if (m_lastEvent != Comms.CommsMessageType.COMMS_TX_DONE)
                {
                    return m_lastEvent;
                }
                if (!m_fs.GetXmlPacket(m_rxBuf, TIMER))
                {
                    return Comms.CommsMessageType.COMMS_RX_ERROR;
                }
            }
        }
    }
}
