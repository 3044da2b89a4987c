/*
 * Runs a serial conversation with a family of measuring devices as a state machine driven by
 * events. A public entry method opens the port, sets mm_state and sends the first packet. Each
 * completion event from MMPacket then comes back through PacketEventHandlers, which calls the
 * handler for the current state, and that handler sets the next state before starting its next
 * send or read. The handlers cover several jobs: uploading stored patients, exams and tests; live
 * and calibration sampling; reading installed modules and version history; and a firmware upgrade
 * that streams a flash writer, a kernel and module files. FindDevice runs detection on a
 * thread-pool item, stores a model-specific subclass in the static m_mmDevice, and many public
 * methods then forward to that object. The state, the packet buffer, the file queue and the
 * counters are static, so all instances share one session, and SendError, SendTimeout and
 * SendMessageAndCloseFile each return it to MM_IDLE and close the port.
 */
using System;
using System.Collections;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Globalization;
using System.Text;

namespace Device
{
    /// <summary>
    /// This class acts as a base class for all FenvoRo devices which can be communicated with via
    /// the serial port.
    /// It enables us to communicate with MicroLoop, MicroLab, SuperSpiro and the FenvoRo aware version
    /// of spirometry
    /// </summary>
    class FenvoRo : DeviceInterface
    {
        #region Members
        /// <summary>
        /// states of the communication state machine
        /// </summary>
        public enum FenvoRo_State
        {
            /// <summary>
            /// MM_IDLE has no case in PacketEventHandlers, so any completion event that arrives
            /// while idle is dropped without action. Several finishing methods set this state
            /// before their last send so that the send's own completion is ignored.
            /// </summary>
            MM_IDLE,
            MM_GET_UNIT_INFO,
            MM_OPEN_BITMAP,
            MM_UPLOAD_DATA_VERSION,
            MM_UPLOAD_START,
            MM_UPLOAD_PATIENT,
            MM_UPLOAD_EXAM,
            MM_UPLOAD_TEST,
            MM_MULTIPLE_PACKET,
            MM_ONE_PACKET,
            MM_PROCESS_CLOSE_BITMAP,
            MM_UPLOAD_SINGLE_START,
            MM_CALIBRATION_START,
            MM_LIVESTART,
            MM_LIVE_DATA_VERSION,
            MM_LOAD_APP_MODULE,
            MM_LIVE_DATA_RECEIVED,
            MM_LIVE_MULTIPLE_PACKET,
            MM_LIVE_PACKET,
            MM_GET_INFO,
            MM_PROCESS_SERIAL_NUMBER,
            MM_GET_CLOCK,
            MM_GET_INSTALLED_MODULES,
            MM_TDL_OPEN_BITMAP,
            MM_TDL_ADD_TODAYLIST_ITEM,
            MM_TDL_CREATE_PATIENT,
            MM_TDL_CLOSE_BITMAP,
            MM_HISTORY_MULTIPLE_PACKET,
            MM_GET_HISTORY,
            MM_GET_MODULES,
            MM_START_DOWNLOAD_KERNEL,
            MM_DOWNLOAD_FLASH_FILE_SIZE,
            MM_DOWNLOAD_FLASH_WRITER,
            MM_DOWNLOAD_KERNEL,
            MM_DOWNLOAD_KERNEL_FILE_SEGMENTS,
            MM_DOWNLOAD_FIRST_FILE_SEGMENT,
            MM_FINISH_DOWNLOAD_KERNEL,
            MM_START_DOWNLOAD_MODULE_FILES,
            MM_GET_SERIAL_NUMBER,
            MM_FORMAT_DEVICE,
            MM_SET_RTC,
            MM_DOWNLOAD_MODULE_FILES,
            MM_DOWNLOAD_FILE_HEADER,
            MM_DOWNLOAD_FILE_SEGMENT,
            MM_DOWNLOAD_VERSION_HISTORY,
            MM_SEND_WAIT_BITMAP,
            MM_SEND_CLOSE_BITMAP,
            MM_UPGRADE_START,
            MM_CHECK_BOOTSTRAP,
            MM_DELETE_PROGRAM,
            MM_DOWNLOAD_FILE_PORTION,
            MM_GET_TEMPERATURE,
            MM_GET_CALIBRATION,
            MM_GET_TOKENID
        };
        /// <summary>
        /// state machine
        /// </summary>
        protected static FenvoRo_State mm_state = FenvoRo_State.MM_IDLE;

        /// <summary>
        /// This is the starting size of both static buffers. DownloadKernel can enlarge mm_pkt_buf,
        /// and _previousDataBlock, when the device asks for segments bigger than this.
        /// </summary>
        private static short PKT_BUF_LEN = 520;
        //constant packet buffer for command & data
        protected static byte[] mm_pkt_buf = new byte[PKT_BUF_LEN];
        //last raw block sent during a kernel download, resent on request
        protected static byte[] _previousDataBlock = new byte[PKT_BUF_LEN];
        /// <summary>
        /// This is the kernel segment size the device requests, read from two bytes in
        /// DownloadKernel. Every later kernel segment read, checksum and held-back block uses it.
        /// </summary>
        protected static int _iBufferSize = 0;
        //module files still to be downloaded
        protected static ArrayList _listOfFiles = new ArrayList();
        /// <summary>
        /// This counts acknowledged segments of the current module file. SendFileHeader resets it
        /// to zero, and DownloadModuleFileSegment increments it on each PT_DOWNLOAD_FILE_ACK,
        /// starting with the reply to the header itself.
        /// </summary>
        protected static int _segmentsDownloaded = 0;
        /// <summary>
        /// SendFileHeader sets this from the file length in UPGRADE_PKT_SIZE units. Reaching it in
        /// _segmentsDownloaded marks the chunk being sent as the file's last.
        /// </summary>
        protected static int _numberSegmentsToSend = 0;
        //next FenvoRo module
        protected static int m_moduleNumber = -1;
        //keep track of device type
        protected static DeviceFactory.EDeviceType m_deviceType = DeviceFactory.EDeviceType.DT_NONE;
        //keep track of format of data for patient, exams and tests
        protected static FenvoRoFormatData m_formatData = new FenvoRoFormatData();
        //new protocol
        protected static ArrayList m_tmpBuf = new ArrayList();

        //protocol mnemonics for Microloop and MicroLab
        private MMPacket.PacketType m_nextPacketType;
        /// <summary>
        /// The serial-number request reuses the PT_LAUNCH_APP_MODULES packet type. GetMMUnitInfo
        /// sends it with no payload for the mk8 and MMPulseTrace2 models and lets the subclass
        /// handle the reply in MM_PROCESS_SERIAL_NUMBER.
        /// </summary>
        protected const MMPacket.PacketType PT_SERIALNO = MMPacket.PacketType.PT_LAUNCH_APP_MODULES;
        
        //keep track of length of file being sent
        protected long _iFileLength = 0;
        //determines whether we are downloading a kernel or a module file
        protected static bool _isBootstrapSet = false;		
				
        #endregion		

        #region Fields
        private bool _isDownloadKernel;
        /// <summary>
        /// This is an instance field, unlike most session state. Only FindSerialNumber increments
        /// it, and UpgradeDevice and a successful launch reply reset it.
        /// </summary>
        private int _retries;
        /// <summary>
        /// This is the model-specific object chosen by GetMMUnitInfo or SetDeviceManually. It is
        /// static, so the base instance and the subclass instance it holds see the same value.
        /// FindDevice clears it before each search, and many public methods forward to it.
        /// </summary>
        protected static FenvoRo m_mmDevice = null;
        //using new protocol - keep track of whether we are uploading dowloaded (new data) or all stuff (stored on device)
        protected bool m_bIsUploadNew = false;
	
        /// <summary>
        /// The port and baud rate are remembered so that later handlers can reopen the port between
        /// steps, for example after a bootstrap request, without the caller passing them again.
        /// </summary>
        protected static string m_port;
        protected static int m_baudrate;
        protected static short m_period;
        protected static float m_time;
        protected static float m_volume;
        protected static float m_flow;
        /// <summary>
        /// Calibration sets this, and UploadLivePacket or LiveCancel clears it. It decides whether
        /// the final live results are reported as a calibration check or stored as an exam.
        /// </summary>
        protected static bool m_isCalibrationCheck = false;
        /// <summary>
        /// This is kept only to be passed to SendCalibCheck when the calibration's result block has
        /// been received.
        /// </summary>
        protected static int m_manoeuvreType = 0;

        protected static float m_previousVol;
        //keeps track of volume, if the same then do not send
        //TEST REQUEST: 0 = Spirometry, 1 = Calibrate Flow, 2 = Calibrate Volume, 3 = ExamType.CALIB_CHECK test request
        protected static int m_test_request = 0;
        //upon receiving a message from the device, we check the next packet for a TEST/PAT LIST
        protected static int m_num_patient, m_patient_count;
        /// <summary>
        /// This is the sequence byte expected on the next PT_ONE_PACKET of a multi-packet block. It
        /// is reset to 0 at each PT_MULTIPLE_PACKET_START and compared with byte 0 of each received
        /// packet.
        /// </summary>
        protected static short m_sequence_num;
        /// <summary>
        /// UploadCancel and DownloadCancel set this. PacketEventHandlers acts on it only while in
        /// MM_UPLOAD_PATIENT, so a cancel takes effect at the next packet event in that state, not
        /// at once.
        /// </summary>
        protected static bool m_isCancelled = false;
		
        protected static string m_patientID;
        protected static bool m_singleUpload = false;
        /// <summary>
        /// This holds the AutoResetEvent passed to IsConnected, so that GetMMUnitInfo, which runs
        /// later on a completion event, can release the FindDevice call that is waiting on it.
        /// </summary>
        protected static object m_stateInfo;

        //should always have a receive completed when we get a transmit done, so call it first
        protected static bool m_bRxDone = false;
        protected static int m_previousSeqNumber = 0;
        /// <summary>
        /// This is the type of the last packet acknowledged in an upload or live sequence. Each
        /// handler treats a repeat of this type as a resend and reads again without a second ACK.
        /// Any other unexpected type ends the session through SendError.
        /// </summary>
        protected static MMPacket.PacketType m_previousPktType;
        /// <summary>
        /// These substrings are matched against the unit-info reply in GetMMUnitInfo and against
        /// the requested name in SetDeviceManually. The longer names are tested first there because
        /// some contain the shorter ones.
        /// </summary>
        private const string MICROLOOP = "MicroLoop";
        private const string MICROLAB = "MicroLab";
        private const string SUPERSPIRO = "SuperSpiro";
        private const string MICRODL = "MicroDL";
        private const string MICROGP = "MicroGP";
        private const string MICROPLUS = "Micro Plus";
        private const string SPIROUSB = "SpiroUSB";
        private const string MICROLABMK8 = "MicroLab mk8";
        private const string MICROLOOPMK8 = "MicroLoop mk8";
        private const string MICROLABMK8_PCA2 = "PCA2 mk8";
        private const string PULSE_TRACE_2 = "Pulse Trace 2";
        private const string PULSE_TRACE_1000 = "PulseTrace 1000";
        protected const string SPIROMETRY = "Spirometry";
        /// <summary>
        /// This is the timeout passed to most packet sends and reads. SEARCH_TIMER is the shorter
        /// value used while probing for a device and while waiting for the unit-info reply before
        /// an upload.
        /// </summary>
        protected const short TIMER = 6000;
        protected const short SEARCH_TIMER = 300;
        //search only
        protected AutoResetEvent autoEvent = new AutoResetEvent(false);
        /// <summary>
        /// This decodes each 4-byte raw live frame in LiveDataReceived into volume, flow, time or a
        /// command byte.
        /// </summary>
        protected MMLiveData m_liveData = new MMLiveData();
        /// <summary>
        /// This is the packet layer for the port. Each instance has its own, and the constructor
        /// wires its completion event to PacketEventHandlers, so every send or read result arrives
        /// there.
        /// </summary>
        protected MMPacket mm_comms = new MMPacket();
        //string builder used for building the packet string from the packet buffer
        protected StringBuilder sb = new StringBuilder();
        protected const int READ_MORE_DATA = 0x0;
        protected const int WRITE_MORE_DATA = 0x1;

        /// <summary>
        /// Read the same data.
        /// </summary>
        protected const int READ_SAME_DATA = 0x10;
        /// <summary>
        /// These are single-byte device replies in the upgrade. WRITE_FLASH_OK releases the
        /// held-back first kernel block and later starts the module files. WRITE_FLASH_FAILURE
        /// aborts the upgrade.
        /// </summary>
        protected const int WRITE_FLASH_OK = 0x22;
        protected const int WRITE_FLASH_FAILURE = 0x23;
        /// <summary>
        /// This is the longer timeout used for the raw-byte reads of the flash writer and kernel
        /// transfer.
        /// </summary>
        protected const int UPGRADE_TIMER = 30000;
        /// <summary>
        /// This is passed to AutoResetEvent.WaitOne, so FindDevice waits at most 60000 ms for
        /// detection to release it.
        /// </summary>
        protected const int FIND_TIMEOUT = 60000;

        //Temperature sensor
        private const int m_Temperature = 37;
        /// <summary>
        /// Module files are sent in chunks of this many bytes. SendFileHeader uses the same size to
        /// work out the segment count it announces.
        /// </summary>
        private const int UPGRADE_PKT_SIZE = 512;

        /// <summary>
        /// -1 stands for no serial number known. FindDevice resets it to -1 through GetSerialNumber
        /// before each search.
        /// </summary>
        protected static long m_serialNumber = -1;
	
        protected const double m_version = 2.33;	    //Supported version of firmware

        protected const double m_ext_res_version = 2.4;
        /// <summary>
        /// This is the list of DeviceVersionHistory entries exposed as VersionHistory.
        /// DownloadVersionHistory removes and sends one entry from the front on each device reply.
        /// </summary>
        protected static ArrayList _versionHistory = new ArrayList();
        /// <summary>
        /// This is set only on the mk8 and MMPulseTrace2 detection paths, by parsing the reply text
        /// after its first 'V'. Other models leave the previous value in place.
        /// </summary>
        private static double m_deviceVersion;
        /// <summary>
        /// Both accessors work on the shared static m_serialNumber, so setting it through any
        /// instance changes it for all.
        /// </summary>
        public override long GetSerialNumber
        {
            get { return m_serialNumber; }
            set { m_serialNumber = value; }
        }

        /// <summary>
        /// Property for getting device version.
        /// </summary>
        public static double DeviceVersion
        {
            get { return FenvoRo.m_deviceVersion; }
        }
        /// <summary>
        /// Property for getting device version.
        /// </summary>
        public static double VERSION
        {
            get { return m_version; }
        }

        /// <summary>
        /// Property for getting version of external resistance device.
        /// </summary>
        public static double EXT_RES_VERSION
        {
            get { return m_ext_res_version; }
        }

        /// <summary>
        /// This is the directory holding the upgrade files. The two kernel files are looked up in
        /// it by fixed names, and GetFilesToDownload lists module files from it.
        /// </summary>
        protected static string _pathToUpgradeFile = string.Empty;
        /// <summary>
        /// These are the options requested in UpgradeDevice. FindSerialNumber and FormatUnit read
        /// them to choose the step that follows once the application answers.
        /// </summary>
        protected static bool _isFormatUnit = false;
        protected static bool _isSetRTC = false;
        /// <summary>
        /// This is the length of the last raw block sent, checksum included. It is kept with
        /// _previousDataBlock so that a READ_SAME_DATA reply can resend exactly that many bytes.
        /// </summary>
        protected static int _previousLength = 0;
        /// <summary>
        /// This holds the kernel file's first segment. It is filled in DownloadKernel and sent last
        /// by DownloadFirstFileSegment.
        /// </summary>
        protected static byte[] _firstDataBlock;
        /// <summary>
        /// This reads whichever upgrade file is being sent. The flash writer, the kernel and each
        /// module file reuse it in turn, and SendMessageAndCloseFile closes it when an upgrade
        /// ends.
        /// </summary>
        protected static BinaryReader _file;		

        /// <summary>
        /// The value set here is passed to PopulateLiveResults when a live test's result block is
        /// complete.
        /// </summary>
        public override DeviceFactory.EExamType ExamType
        {
            get { return m_examType; }

            set { m_examType = value; }
        }      
		
        #endregion	

        #region Override Methods and Properties
		
        protected static DeviceFactory.EExamType m_examType;
        internal override ArrayList VersionHistory
        {
            get { return _versionHistory; }
            set { _versionHistory = value; }
        }

        /// <summary>
        /// This is built by appending the text of each PT_ONE_PACKET in GetVersionHistory, then
        /// raised in one event at the block end.
        /// </summary>
        private string _history;

        #endregion
        #region Overridden EventHandler methods
        /// <summary>
        /// These three overrides only call the base implementation, so they raise the events
        /// exactly as the base class does.
        /// </summary>
        protected override void OnMessageEvent(EventArgs e)
        {
            base.OnMessageEvent(e);
        }
        protected override void OnIdExceededMaxLength(EventArgs e)
        {
            base.OnIdExceededMaxLength(e);
        }
        protected override void OnVersionHistoryEvent(EventArgs e)
        {
            base.OnVersionHistoryEvent(e);
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Each instance, including every model subclass created during detection, subscribes its
        /// own dispatcher to its own MMPacket instance.
        /// </summary>
        public FenvoRo()
        {
            mm_comms.MMPacketEvent += new EventHandler<CommsEventArgs>(PacketEventHandlers);
        }

        /// <summary>
        /// Interface that receives events from the MMPacket class.
        /// </summary>
        /// <param name="sender">Not used in the function.</param>
        /// <param name="commsEventArgs">MMPacket argument for each of the events.</param>
        public void PacketEventHandlers(object sender, CommsEventArgs commsEventArgs)
        {
            // The event carries only the kind of completion. Handlers read the packet type from
            // mm_comms and the data from the shared mm_pkt_buf.
            Comms.CommsMessageType messageType = commsEventArgs.CommsMsg;

            //packet comms can not be interrupted during transmission so we queue up cancel upload request - alternative is to spawn independent thread
            if (m_isCancelled && mm_state == FenvoRo.FenvoRo_State.MM_UPLOAD_PATIENT)
            {
                // The pending packet is acknowledged, and EndMl8 runs before SendUploadCancel.
                // SendUploadCancel raises E_UPLOADCANCEL and closes the port if the reader stops.
                // The switch below still runs for this event, with whatever state that left.
                mm_comms.SendAck();
                EndMl8();
                SendUploadCancel();
            }

            // The current state alone picks the handler. Every handler must set mm_state before it
            // starts the next send or receive, because the completion event for that I/O comes
            // back through this switch.
            switch (mm_state)
            {
                // An upload of stored records passes through GET_UNIT_INFO, UPLOAD_START,
                // UPLOAD_PATIENT, UPLOAD_EXAM, UPLOAD_TEST, MULTIPLE_PACKET and ONE_PACKET. The
                // last four loop until the end-of-upload packet.
                case FenvoRo_State.MM_GET_UNIT_INFO:
                    GetInfo(messageType);
                    break;
                case FenvoRo_State.MM_OPEN_BITMAP:
                    ProcessOpenBitmap(messageType);
                    break;
                case FenvoRo_State.MM_UPLOAD_DATA_VERSION:
                    ProcessDataVersion(messageType);
                    break;
                case FenvoRo_State.MM_UPLOAD_START:
                    UploadStart(messageType);
                    break;
                case FenvoRo_State.MM_UPLOAD_PATIENT:
                    UploadPatient(messageType);
                    break;
                case FenvoRo_State.MM_UPLOAD_EXAM:
                    UploadExams(messageType);
                    break;
                case FenvoRo_State.MM_UPLOAD_TEST:
                    UploadTests(messageType);
                    break;
                case FenvoRo_State.MM_MULTIPLE_PACKET:
                    MultiplePacket(messageType);
                    break;
                case FenvoRo_State.MM_ONE_PACKET:
                    OnePacket(messageType);
                    break;
                case FenvoRo_State.MM_PROCESS_CLOSE_BITMAP:
                    ProcessCloseBitmap(messageType);
                    break;
                // Calibration and live sessions each have their own start state. They then share
                // LOAD_APP_MODULE, LIVE_DATA_RECEIVED, LIVE_MULTIPLE_PACKET and LIVE_PACKET.
                case FenvoRo_State.MM_CALIBRATION_START:
                    CalibrationStart(messageType);
                    break;
                case FenvoRo_State.MM_LIVE_DATA_VERSION:
                    LiveDataVersion(messageType);
                    break;
                case FenvoRo_State.MM_LIVESTART:
                    LiveStart(messageType);
                    break;
                case FenvoRo_State.MM_LOAD_APP_MODULE:
                    LoadApplicationModule(messageType);
                    break;
                case FenvoRo_State.MM_LIVE_DATA_RECEIVED:
                    LiveDataReceived(messageType);
                    break;
                case FenvoRo_State.MM_LIVE_MULTIPLE_PACKET:
                    UploadLiveMultiplePacket(messageType);
                    break;
                case FenvoRo_State.MM_LIVE_PACKET:
                    UploadLivePacket(messageType);
                    break;
                // Device detection enters here from IsConnected. The mk8 and MMPulseTrace2 paths
                // then continue in PROCESS_SERIAL_NUMBER, which forwards to the detected object.
                case FenvoRo_State.MM_GET_INFO:
                    GetMMUnitInfo(messageType);
                    break;
                // Many states from here on call methods that are empty in this class or that
                // forward to m_mmDevice. Only a subclass gives them behaviour.
                case FenvoRo_State.MM_GET_INSTALLED_MODULES:
                    GetInstalledModules(messageType);
                    break;
                case FenvoRo_State.MM_PROCESS_SERIAL_NUMBER:
                    ProcessSerialNumber(messageType);
                    break;
                case FenvoRo_State.MM_GET_CLOCK:
                    GetClock(messageType);
                    break;
                case FenvoRo_State.MM_TDL_OPEN_BITMAP:
                    ProcessOpenTDLBitmap(messageType);
                    break;
                case FenvoRo_State.MM_TDL_ADD_TODAYLIST_ITEM:
                    ProcessAddTodayListItem(messageType);
                    break;
                case FenvoRo_State.MM_TDL_CREATE_PATIENT:
                    ProcessCreatePatient(messageType);
                    break;
                case FenvoRo_State.MM_TDL_CLOSE_BITMAP:
                    ProcessCloseTDLBitmap(messageType);
                    break;
                // The module and history readout runs GET_MODULES, then HISTORY_MULTIPLE_PACKET,
                // then GET_HISTORY.
                case FenvoRo_State.MM_HISTORY_MULTIPLE_PACKET:
                    GetHistoryMultiplePacket(messageType);
                    break;
                case FenvoRo_State.MM_GET_HISTORY:
                    GetVersionHistory(messageType);
                    break;
                case FenvoRo_State.MM_GET_MODULES:
                    GetModules(messageType);
                    break;
                // A kernel download runs FLASH_FILE_SIZE, FLASH_WRITER, KERNEL,
                // KERNEL_FILE_SEGMENTS, FIRST_FILE_SEGMENT and FINISH_DOWNLOAD_KERNEL, then passes
                // to START_DOWNLOAD_MODULE_FILES.
                case FenvoRo_State.MM_DOWNLOAD_FLASH_FILE_SIZE:
                    DownloadFlashFileSize(messageType);
                    break;
                case FenvoRo_State.MM_DOWNLOAD_FLASH_WRITER:
                    DownloadFlashWriter(messageType);
                    break;
                case FenvoRo_State.MM_DOWNLOAD_KERNEL:
                    DownloadKernel(messageType);
                    break;
                case FenvoRo_State.MM_DOWNLOAD_KERNEL_FILE_SEGMENTS:
                    DownloadKernelFileSegments(messageType);
                    break;
                case FenvoRo_State.MM_DOWNLOAD_FIRST_FILE_SEGMENT:
                    DownloadFirstFileSegment(messageType);
                    break;
                case FenvoRo_State.MM_START_DOWNLOAD_MODULE_FILES:
                    StartDownloadModuleFiles(messageType);
                    break;
                // After the application answers, the module stage runs the optional FORMAT_DEVICE
                // and SET_RTC, then one FILE_SEGMENT run per file with FILE_HEADER between files,
                // and ends in DOWNLOAD_VERSION_HISTORY.
                case FenvoRo_State.MM_GET_SERIAL_NUMBER:
                    FindSerialNumber(messageType);
                    break;
                case FenvoRo_State.MM_FORMAT_DEVICE:
                    FormatUnit(messageType);
                    break;
                case FenvoRo_State.MM_SET_RTC:
                    DownloadDateAndTime(messageType);
                    break;
                case FenvoRo_State.MM_DOWNLOAD_FILE_HEADER:
                    DownloadModuleFiles(messageType);
                    break;
                case FenvoRo_State.MM_DOWNLOAD_FILE_SEGMENT:
                    DownloadModuleFileSegment(messageType);
                    break;
                case FenvoRo_State.MM_DOWNLOAD_VERSION_HISTORY:
                    DownloadVersionHistory(messageType);
                    break;
                case FenvoRo_State.MM_SEND_WAIT_BITMAP:
                    HandleWaitBitmap(messageType);
                    break;
                case FenvoRo_State.MM_FINISH_DOWNLOAD_KERNEL:
                    FinishDownloadKernel(messageType);
                    break;
                case FenvoRo_State.MM_SEND_CLOSE_BITMAP:
                    FinishDownload(messageType);
                    break;
                case FenvoRo_State.MM_CHECK_BOOTSTRAP:
                    CheckBootstrap(messageType);
                    break;
                case FenvoRo_State.MM_DELETE_PROGRAM:
                    DeleteProgram(messageType);
                    break;
                case FenvoRo_State.MM_DOWNLOAD_FILE_PORTION:
                    ProgramLine(messageType);
                    break;
                case FenvoRo_State.MM_UPGRADE_START:
                    StartUpgrade(messageType);
                    break;
                case FenvoRo_State.MM_GET_TEMPERATURE:
                    GetTemperature(messageType);
                    break;
                case FenvoRo_State.MM_GET_CALIBRATION:
                    GetCalibration(messageType);
                    break;
            }
        }

        /// <summary>
        /// Function called to retrieve capabilities from FenvoRo device.
        /// </summary>
        /// <returns>Unsigned long containing capability bits.</returns>
        public override ulong GetCapabilities()
        {
            // This forwards to the detected device object, so it needs FindDevice or
            // SetDeviceManually to have stored one first.
            return m_mmDevice.GetCapabilities();
        }

        /// <summary>
        /// Function called for uploading data with external resistance device.
        /// </summary>
        /// <param name="port">COM port.</param>
        /// <param name="baud">Baudrate.</param>
        /// <param name="id">Patient ID for single upload.</param>
        /// <param name="uploadMethod">Tells function whether we want to upload one patient or all patients.</param>
        public override void UploadSingle(string port, int baud, string id, int uploadMethod, int moduleNum)
        {
            try
            {
                // m_bIsUploadNew is later passed to PopulatePatient for each patient.
                // Single-patient upload is carried out by the mk8 object here.
                m_bIsUploadNew = false;
                m_isCancelled = false;
                if (m_deviceType == DeviceFactory.EDeviceType.DT_MICROLOOP_MK8 || m_deviceType == DeviceFactory.EDeviceType.DT_MICROLAB_MK8)
                {
                    m_mmDevice.UploadSingle(port, baud, id, uploadMethod, moduleNum);
                    return;
                }
            }
            catch
            {
                SendError();
            }
        }

        /// <summary>
        /// Function called for uploading data - defaults to uploading only downloaded data.
        /// </summary>
        /// <param name="port">COM port.</param>
        /// <param name="baud">Baudrate.</param>
        public override void Upload(string port, int baud, int moduleNum)
        {
            // true here, against false in UploadAll, is the flag later passed to PopulatePatient.
            // It is set before the type check, so the forwarded path sees it too.
            m_bIsUploadNew = true;
            m_isCancelled = false;
            try
            {
                // The mk8 types and DT_SUPERSPIRO2 run their own upload on m_mmDevice. Older types
                // use the packet sequence of this class, starting with a unit-info request.
                if (m_deviceType == DeviceFactory.EDeviceType.DT_MICROLOOP_MK8 || m_deviceType == DeviceFactory.EDeviceType.DT_MICROLAB_MK8 || m_deviceType == DeviceFactory.EDeviceType.DT_SUPERSPIRO2)
                {
                    m_mmDevice.Upload(port, baud, moduleNum);
                }
                else
                {
                    // These are stored so that GetInfo can reopen the same port after the
                    // unit-info exchange.
                    m_port = port;
                    m_baudrate = baud;
                    try
                    {
                        if (mm_comms.OpenCommsPort(port, baud))
                        {
                            // m_nextPacketType records which upload request GetInfo sends once the
                            // unit-info reply arrives. UploadAll sets the ALL variant instead.
                            m_nextPacketType = MMPacket.PacketType.PT_UPLOAD_NEW_STUFF;
                            mm_state = FenvoRo_State.MM_GET_UNIT_INFO;
                            if (!(mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_INFO, TIMER)))
                            {
                                SendError();
                            }

                        }
                        else
                        {
                            SendError();
                        }
                    }
                    catch (ArgumentNullException)
                    {
                        SendError();
                        return;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        SendError();
                        return;
                    }
                    catch (ArgumentException)
                    {
                        SendError();
                        return;
                    }

                }
            }
            catch
            {
                SendError();
            }
        }

        /// <summary>
        /// Function called for uploading all data - this includes previous downloaded/examinations.
        /// </summary>
        /// <param name="port">COM port.</param>
        /// <param name="baud">Baudrate.</param>
        public override void UploadAll(string port, int baud, int moduleNum)
        {
            try
            {
                // false is later passed to PopulatePatient, which is what separates this path from
                // Upload. Both end on the same PT_UPLOAD_NEW_STUFF_END packet in UploadPatient.
                m_bIsUploadNew = false;
                m_isCancelled = false;
                if (m_deviceType == DeviceFactory.EDeviceType.DT_MICROLOOP_MK8 || m_deviceType == DeviceFactory.EDeviceType.DT_MICROLAB_MK8 || m_deviceType == DeviceFactory.EDeviceType.DT_SUPERSPIRO2)
                {
                    m_mmDevice.UploadAll(port, baud, moduleNum);
                    return;
                }
                else
                {
                    m_port = port;
                    m_baudrate = baud;
                    try
                    {
                        if (mm_comms.OpenCommsPort(port, baud))
                        {
                            // This differs from Upload only in this request type. GetInfo sends it
                            // after the unit-info reply.
                            m_nextPacketType = MMPacket.PacketType.PT_UPLOAD_ALL_STUFF;
                            mm_state = FenvoRo_State.MM_GET_UNIT_INFO;
                            if (!(mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_INFO, TIMER)))
                            {
                                SendError();
                            }
                        }
                        else
                        {
                            SendError();
                        }
                    }
                    catch (ArgumentNullException)
                    {
                        SendError();
                        return;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        SendError();
                        return;
                    }
                    catch (ArgumentException)
                    {
                        SendError();
                        return;
                    }
                }
            }
            catch
            {
                SendError();
            }
        }

        /// <summary>
        /// State function after GetMMUnitInfo - need to send data back to device.
        /// </summary>
        /// <param name="type"></param>
        private void GetInfo(Comms.CommsMessageType type)
        {
            // This handles the unit-info exchange that comes before an upload. A finished send
            // starts a read, and a PT_ACK_UNIT_INFO reply triggers the upload request held in
            // m_nextPacketType.
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    // The reply to the unit-info request is awaited with the short SEARCH_TIMER,
                    // as in device detection.
                    mm_comms.GetPacket(mm_pkt_buf, SEARCH_TIMER);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:
                    //we know which device we are communicating with now, so open appropriate Bitmap for use in database comparisons
                    if (mm_comms.PktType == MMPacket.PacketType.PT_ACK_UNIT_INFO)
                    {
                        mm_comms.SendAck();

                        // The upload request carries a two-byte payload of zero, high byte first.
                        mm_pkt_buf[0] = 0x00;   //MSB
                        mm_pkt_buf[1] = 0x00;   //LSB
                        short num = 2;
                        // The port is opened again with the stored settings before the upload
                        // request is sent.
                        if (mm_comms.OpenCommsPort(m_port, m_baudrate))
                        {
                            mm_state = FenvoRo.FenvoRo_State.MM_UPLOAD_START;
                            if (!(mm_comms.SendPacket(mm_pkt_buf, num, m_nextPacketType, TIMER)))
                            {
                                SendError();
                            }

                        }
                        else
                        {
                            SendError();
                        }
                    }
                    break;

                // In this state every failure, abort or unknown message ends the session through
                // SendError. Later states handle timeouts and aborts separately.
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// First state for uploading data.
        /// </summary>
        /// <param name="type"></param>
        private void UploadStart(Comms.CommsMessageType type)
        {
            // This waits for PT_UPLOAD_NEW_STUFF_START, whose first two data bytes give the number
            // of patients to follow.
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:
                    if (mm_comms.PktType == MMPacket.PacketType.PT_UPLOAD_NEW_STUFF_START)
                    {
                        mm_comms.SendAck();
                        m_previousPktType = mm_comms.PktType;
                        mm_state = FenvoRo.FenvoRo_State.MM_UPLOAD_PATIENT;
                        // The patient count is sent high byte first. For example, bytes 0x01, 0x2C
                        // give 256 * 1 + 44 = 300.
                        m_num_patient = 256 * mm_pkt_buf[0] + mm_pkt_buf[1];
                        // This counter goes up by one for each PT_PAT_END handled in UploadExams.
                        m_patient_count = 0;
                        OnPatientEvent(new NumPatEventArgs(m_num_patient));
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else
                    {
                        // A repeat of the previous packet type counts as a resend. It is not
                        // acknowledged again, only read past.
                        if (mm_comms.PktType == m_previousPktType)
                        {
                            mm_comms.GetPacket(mm_pkt_buf, TIMER);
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
                // Aborts end nothing and start no read, so the session stays in this state until
                // another call changes it.
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// State called for uploading all patients.
        /// </summary>
        /// <param name="type"></param>
        public virtual void UploadPatient(Comms.CommsMessageType type)
        {
            // PT_PAT_START opens a patient and moves to exam level. PT_UPLOAD_NEW_STUFF_END, which
            // ends uploads started by either Upload or UploadAll, reports completion and closes
            // the port.
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    if (mm_comms.PktType == MMPacket.PacketType.PT_PAT_START)
                    {
                        mm_comms.SendAck();
                        m_previousPktType = mm_comms.PktType;
                        // The patient header is parsed straight out of mm_pkt_buf. That must
                        // happen before the next GetPacket, because the read reuses the buffer.
                        m_formatData.PopulatePatient(mm_pkt_buf, m_deviceType, m_bIsUploadNew);
                        mm_state = FenvoRo.FenvoRo_State.MM_UPLOAD_EXAM;
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else if (mm_comms.PktType == MMPacket.PacketType.PT_UPLOAD_NEW_STUFF_END)
                    {
                        mm_comms.SendAck();
                        m_previousPktType = mm_comms.PktType;
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_UPLOADCOMPLETE));
                        mm_state = FenvoRo.FenvoRo_State.MM_IDLE;
                        mm_comms.CloseCommsPort();
                    }
                    else
                    {
                        if (mm_comms.PktType == m_previousPktType)
                        {
                            mm_comms.GetPacket(mm_pkt_buf, TIMER);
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
                // TX_DONE needs no action in this state, since each branch above starts its own
                // read after acknowledging.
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
        /// State for each patient.
        /// </summary>
        /// <param name="type"></param>
        private void UploadExams(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    if (mm_comms.PktType == MMPacket.PacketType.PT_EXAM_START)
                    {
                        mm_comms.SendAck();
                        m_previousPktType = mm_comms.PktType;
                        // The exam header is parsed before the next read overwrites mm_pkt_buf,
                        // and the state drops to test level.
                        m_formatData.PopulateExam(mm_pkt_buf);
                        mm_state = FenvoRo.FenvoRo_State.MM_UPLOAD_TEST;
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else if (mm_comms.PktType == MMPacket.PacketType.PT_PAT_END)
                    {
                        mm_comms.SendAck();
                        m_previousPktType = mm_comms.PktType;
                        m_patient_count++;
                        // At PT_PAT_END, AddToDatabase(false) turns the patient and all exams kept
                        // so far into output, and that output is raised as one XML data event. The
                        // next patient or the upload end is then awaited.
                        OnXmlDataEvent(new ExamDataEventArgs(m_formatData.AddToDatabase(false)));
                        mm_state = FenvoRo.FenvoRo_State.MM_UPLOAD_PATIENT;
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else
                    {
                        if (mm_comms.PktType == m_previousPktType)
                        {
                            mm_comms.GetPacket(mm_pkt_buf, TIMER);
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
        /// Call for each test.
        /// </summary>
        /// <param name="type"></param>
        public virtual void UploadTests(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    if (mm_comms.PktType == MMPacket.PacketType.PT_TEST_START)
                    {
                        mm_comms.SendAck();
                        m_previousPktType = mm_comms.PktType;
                        // PopulateTest reads the test header. The test's result bytes follow as a
                        // multi-packet block handled by MultiplePacket and OnePacket.
                        m_formatData.PopulateTest(mm_pkt_buf);
                        mm_state = FenvoRo.FenvoRo_State.MM_MULTIPLE_PACKET;
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else if (mm_comms.PktType == MMPacket.PacketType.PT_EXAM_END)
                    {
                        mm_comms.SendAck();
                        m_previousPktType = mm_comms.PktType;
                        // TEST RESULT TYPE: 0 = computed, 1 = manual
                        if (int.Parse(m_formatData.TypeOfExam(), NumberFormatInfo.InvariantInfo) == 0)
                        {
                            // store exam details in a list - wait until patient end command is received before adding to the database   
                            m_formatData.AddExam();
                        }
                        else
                        {
                            // A result type other than 0 is discarded, so only exams of type 0 are
                            // kept for the patient record that PT_PAT_END writes.
                            m_formatData.ClearExam();
                        }
                        // After an exam end, control returns to exam level, where either another
                        // exam or the patient end may follow.
                        mm_state = FenvoRo.FenvoRo_State.MM_UPLOAD_EXAM;
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else
                    {
                        if (mm_comms.PktType == m_previousPktType)
                        {
                            mm_comms.GetPacket(mm_pkt_buf, TIMER);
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
        /// Waiting for one packet.
        /// </summary>
        /// <param name="type"></param>
        private void MultiplePacket(Comms.CommsMessageType type)
        {
            // Between tests, PT_MULTIPLE_PACKET_START opens a result block, and PT_TEST_END
            // returns to test level for the next test or the exam end.
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    if (mm_comms.PktType == MMPacket.PacketType.PT_MULTIPLE_PACKET_START)
                    {
                        mm_comms.SendAck();
                        m_previousPktType = mm_comms.PktType;
                        // Sequence numbering restarts at 0 for each result block.
                        m_sequence_num = 0;
                        mm_state = FenvoRo.FenvoRo_State.MM_ONE_PACKET;
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else if (mm_comms.PktType == MMPacket.PacketType.PT_TEST_END)
                    {
                        mm_comms.SendAck();
                        m_previousPktType = mm_comms.PktType;
                        mm_state = FenvoRo.FenvoRo_State.MM_UPLOAD_TEST;
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else
                    {
                        if (mm_comms.PktType == m_previousPktType)
                        {
                            mm_comms.GetPacket(mm_pkt_buf, TIMER);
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
        /// Processing one packet at a time.
        /// </summary>
        /// <param name="type"></param>
        public virtual void OnePacket(Comms.CommsMessageType type)
        {
            short bytesPopulated = 0;
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    if (mm_comms.PktType == MMPacket.PacketType.PT_ONE_PACKET)
                    {
                        // A packet whose sequence byte does not match is neither acknowledged nor
                        // appended. It is just read again, so a repeated packet cannot add its
                        // data twice.
                        if (mm_pkt_buf[0] == m_sequence_num)
                        {
                            mm_comms.SendAck();
                            m_previousPktType = mm_comms.PktType;
                            // The sequence byte at index 0 is skipped. The number of payload bytes
                            // copied is two less than MMPacket.PacketLength.
                            bytesPopulated = (short)(MMPacket.PacketLength - 2);
                            // For example, with a PacketLength of 66, bytes 1 to 64 of the buffer
                            // are appended, and the sequence byte is dropped.
                            m_sequence_num++;
                            byte[] tmpBuf = new byte[bytesPopulated];
                            CommsUtilities.CopyArray(mm_pkt_buf, 1, tmpBuf, 0, bytesPopulated);
                            m_tmpBuf.AddRange(tmpBuf);
                        }
                        // The next read is started whether or not the sequence byte matched.
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else if (mm_comms.PktType == MMPacket.PacketType.PT_MULTIPLE_PACKET_END)
                    {
                        mm_comms.SendAck();
                        m_previousPktType = mm_comms.PktType;
                        // m_tmpBuf is static and is shared with the live upload. It must be
                        // emptied here, or the next test's results would start with this test's
                        // bytes.
                        byte[] buffer = (byte[])m_tmpBuf.ToArray(typeof(byte));
                        m_tmpBuf.Clear();
                        m_tmpBuf.TrimToSize();
                        // All bytes gathered across the block are parsed at once for the current
                        // test, with the live flag false and no device type.
                        m_formatData.PopulateResults(buffer, 0, false, DeviceFactory.EDeviceType.DT_NONE);
                        // After the block, MultiplePacket may see another block start or the test
                        // end.
                        mm_state = FenvoRo.FenvoRo_State.MM_MULTIPLE_PACKET;
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else
                    {
                        if (mm_comms.PktType == m_previousPktType)
                        {
                            mm_comms.GetPacket(mm_pkt_buf, TIMER);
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
        /// Function called to perform spirometry on a device with an external device.
        /// </summary>
        /// <param name="port">COM port.</param>
        /// <param name="baud">Baudrate.</param>
        /// <param name="manoeuvreType"></param>
        public override void Calibration(string port, int baud, int manoeuvreType)
        {
            // m_bIsUploadNew is cleared before the type check. The newer types, including both
            // SpiroUSB types, run calibration on m_mmDevice.
            try
            {
                m_bIsUploadNew = false;

                if (m_deviceType == DeviceFactory.EDeviceType.DT_MICROLOOP_MK8 || m_deviceType == DeviceFactory.EDeviceType.DT_MICROLAB_MK8 || m_deviceType == DeviceFactory.EDeviceType.DT_SUPERSPIRO2 || m_deviceType == DeviceFactory.EDeviceType.DT_SPIROUSB2 || m_deviceType == DeviceFactory.EDeviceType.DT_SPIROUSB)
                {
                    m_mmDevice.Calibration(port, baud, manoeuvreType);
                }
                else
                {
                    m_isCalibrationCheck = true;
                    m_manoeuvreType = manoeuvreType;
                    m_test_request = 3; //ExamType.CALIB_CHECK test request
                    //new protocol merged live data collection with calibration
                    if (mm_comms.OpenCommsPort(m_port, baud))
                    {
                        // The older path opens with a unit-info request. CalibrationStart answers
                        // its reply with the application launch that starts the live stream.
                        mm_state = FenvoRo_State.MM_CALIBRATION_START;
                        if (!(mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_INFO, TIMER)))
                        {
                            SendError();
                        }
                    }
                }
            }
            catch
            {
                SendError();
            }
        }

        /// <summary>
        /// First state for processing calibration.
        /// </summary>
        /// <param name="type"></param>
        public virtual void CalibrationStart(Comms.CommsMessageType type)
        {
            // Any reply is acknowledged without checking its type, and the launch request follows.
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:
                    mm_comms.SendAck();

                    // The launch payload is four bytes: three zero bytes, then the test request,
                    // which is 3 when coming from Calibration.
                    mm_pkt_buf[0] = 0x00;   //MSB
                    mm_pkt_buf[1] = 0x00;  //LSB
                    mm_pkt_buf[2] = 0x00;  //LSB
                    mm_pkt_buf[3] = (byte)m_test_request;
                    short num = 4;
                    // The state is set before the send, because both the send's completion and the
                    // device's echo are routed through LoadApplicationModule.
                    mm_state = FenvoRo_State.MM_LOAD_APP_MODULE;
                    if (!(mm_comms.SendPacket(mm_pkt_buf, num, MMPacket.PacketType.PT_LAUNCH_APP_MODULES, TIMER)))
                    {
                        SendError();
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
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// Function called to get live data from a device with an external device.
        /// </summary>
        /// <param name="port">COM port.</param>
        /// <param name="baud">Baudrate.</param>
        /// <param name="testType">Data collection using resistance - volume or flow?</param>
        public override void Live(string port, int baud, int testType)
        {
            // testType is placed in byte 3 of the launch payload. In LiveDataReceived it also
            // decides whether the volume is negated, which happens for value 1.
            try
            {
                m_bIsUploadNew = false;

                // The mk8 types, DT_SUPERSPIRO2 and DT_SPIROUSB2 run live sessions on m_mmDevice.
                // DT_SPIROUSB uses the older packet path here, unlike in Calibration.
                if (m_deviceType == DeviceFactory.EDeviceType.DT_MICROLOOP_MK8 || m_deviceType == DeviceFactory.EDeviceType.DT_MICROLAB_MK8 || m_deviceType == DeviceFactory.EDeviceType.DT_SUPERSPIRO2 || m_deviceType == DeviceFactory.EDeviceType.DT_SPIROUSB2)
                {
                    m_mmDevice.Live(port, baud,testType);
                }
                else
                {
                    m_test_request = testType;
                    if (mm_comms.OpenCommsPort(m_port, baud))
                    {
                        mm_state = FenvoRo_State.MM_LIVESTART;
                        if (!(mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_INFO, TIMER)))
                        {
                            SendError();
                        }
                    }
                }
            }
            catch
            {
                SendError();
            }
        }

        /// <summary>
        /// First state for processing live data.
        /// </summary>
        /// <param name="type"></param>
        public virtual void LiveStart(Comms.CommsMessageType type)
        {
            // This follows CalibrationStart step for step. The two differ only in where
            // m_test_request was set.
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:
                    mm_comms.SendAck();

                    mm_pkt_buf[0] = 0x00;   //MSB
                    mm_pkt_buf[1] = 0x00;  //LSB
                    mm_pkt_buf[2] = 0x00;  //LSB
                    mm_pkt_buf[3] = (byte)m_test_request;
                    mm_state = FenvoRo_State.MM_LOAD_APP_MODULE;
                    // As in CalibrationStart, the four-byte launch payload ends with the test
                    // request.
                    if (!(mm_comms.SendPacket(mm_pkt_buf, 4, MMPacket.PacketType.PT_LAUNCH_APP_MODULES, TIMER)))
                    {
                        SendError();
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
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// State for processing live data.
        /// </summary>
        /// <param name="type"></param>
        private void LoadApplicationModule(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:
                    // The device echoes PT_LAUNCH_APP_MODULES once the module has started. Only
                    // then does the session switch from packets to raw live frames.
                    if (mm_comms.PktType == MMPacket.PacketType.PT_LAUNCH_APP_MODULES)
                    {
                        mm_comms.SendAck();
                        m_previousPktType = mm_comms.PktType;
                        // The running values are reset for the new session.
                        m_volume = 0;
                        m_flow = 0;
                        m_time = 0;
                        // Starting m_previousVol at 1 guarantees that a first live sample of 0
                        // still differs from it and gets reported.
                        m_previousVol = 1;
                        m_period = 20;
                        // A first point at zero volume, flow and time is raised before any frame
                        // has arrived.
                        OnLivePointEvent(new LiveDataEventArgs(m_volume, m_flow, m_time));
                        mm_state = FenvoRo.FenvoRo_State.MM_LIVE_DATA_RECEIVED;
                        // This flag stays true until the first live sample arrives. While it is
                        // true, receive timeouts re-arm the read instead of ending the session.
                        m_bRxDone = true;
                        mm_comms.ClearBuffer();
                        // Live samples arrive as raw 4-byte frames, not as framed packets.
                        // ClearBuffer first drops any leftover bytes so the frames stay aligned.
                        mm_comms.ReceiveRaw(mm_pkt_buf, 4);
                        // E_BEGINTEST is raised after the first raw read has been started.
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_BEGINTEST));
                    }
                    else
                    {
                        if (mm_comms.PktType == m_previousPktType)
                        {
                            mm_comms.GetPacket(mm_pkt_buf, TIMER);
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
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// State for processing live data.
        /// </summary>
        /// <param name="type"></param>
        public virtual void LiveDataReceived(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    m_bRxDone = false;
                    // The frame is decoded first. IsValid separates measurement frames from
                    // command frames, which carry a command byte instead.
                    m_liveData.PopulateLive(mm_pkt_buf);
                    if (m_liveData.IsValid())
                    {
                        if (m_test_request == 1)
                        {
                            // For test request 1, the sign of the volume is inverted before it is
                            // reported.
                            m_volume = -(float)Math.Round(m_liveData.GetVolume(), 2);
                        }
                        else
                        {
                            m_volume = (float)Math.Round(m_liveData.GetVolume(), 2);
                        }
                        // Values are rounded to two decimals. The comparison below uses the
                        // rounded volume, so for example 1.234 followed by 1.231 both round to
                        // 1.23 and the second sample is not reported.
                        m_flow = (float)Math.Round(m_liveData.GetFlow(), 2);
                        // Elapsed time builds up from each sample's period. m_period starts at 20
                        // and is replaced when the device sends FLOWLOWRESPONSE.
                        m_time = m_time + m_liveData.GetTime(m_period);
                        // A sample whose rounded volume equals the previous one is not reported,
                        // so a flat signal produces no points.
                        if (m_previousVol != m_volume)
                        {
                            OnLivePointEvent(new LiveDataEventArgs(m_volume, m_flow, (float)Math.Round(m_time, 2)));
                        }
                        // m_previousVol is updated even when no point was raised.
                        m_previousVol = m_volume;
                    }
                    else
                    {
                        // Command bytes other than the three handled below are ignored, and
                        // reading continues.
                        byte command = m_liveData.GetCommand();
                        switch (command)
                        {
                            case MMLiveData.FLOWLOWRESPONSE:
                                // The new period applies only to later samples. Time already
                                // summed keeps its value.
                                m_period = m_liveData.Flo_Low;
                                break;
                            case MMLiveData.ENDOFSIGNALS:
                                // ENDOFSIGNALS reports the time reached so far but keeps the raw
                                // reads going.
                                OnBreathingStableEvent(new TidalStableEventArgs(m_time));
                                break;

                            // LIVECOMPLETE switches from raw frames back to packet mode. The early
                            // return skips the 4-byte re-read below.
                            case MMLiveData.LIVECOMPLETE:
                                {
                                    mm_state = FenvoRo_State.MM_LIVE_MULTIPLE_PACKET;
                                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                                    return;
                                }
                        }
                    }
                    // Every frame except LIVECOMPLETE, whether a sample or a command, starts the
                    // next 4-byte raw read.
                    mm_comms.ReceiveRaw(mm_pkt_buf, 4);
                    break;
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendError();
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    // A timeout before any sample has arrived is tolerated, and the read is simply
                    // restarted. Once a sample has been received, a timeout ends the session.
                    if (m_bRxDone == true)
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
        /// State for processing live data.
        /// </summary>
        /// <param name="type"></param>
        private void UploadLiveMultiplePacket(Comms.CommsMessageType type)
        {
            // After LIVECOMPLETE only a block start is accepted. Unlike MultiplePacket, there is
            // no test-end branch, because a live session yields one result block.
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    if (mm_comms.PktType == MMPacket.PacketType.PT_MULTIPLE_PACKET_START)
                    {
                        mm_comms.SendAck();
                        m_previousPktType = mm_comms.PktType;
                        m_sequence_num = 0;
                        mm_state = FenvoRo.FenvoRo_State.MM_LIVE_PACKET;
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else
                    {
                        if (mm_comms.PktType == m_previousPktType)
                        {
                            mm_comms.GetPacket(mm_pkt_buf, TIMER);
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
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// State for processing live data.
        /// </summary>
        /// <param name="type"></param>
        public virtual void UploadLivePacket(Comms.CommsMessageType type)
        {
            short bytesPopulated = 0;
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    if (mm_comms.PktType == MMPacket.PacketType.PT_ONE_PACKET)
                    {
                        // This is the same sequence rule as in OnePacket: a mismatched packet is
                        // re-read without an ACK and is not appended.
                        if (mm_pkt_buf[0] == m_sequence_num)
                        {
                            mm_comms.SendAck();
                            m_previousPktType = mm_comms.PktType;
                            bytesPopulated = (short)(MMPacket.PacketLength - 2);
                            m_sequence_num++;
                            byte[] tmpBuf = new byte[bytesPopulated];
                            CommsUtilities.CopyArray(mm_pkt_buf, 1, tmpBuf, 0, bytesPopulated);
                            m_tmpBuf.AddRange(tmpBuf);
                        }
                        mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    }
                    else if (mm_comms.PktType == MMPacket.PacketType.PT_MULTIPLE_PACKET_END)
                    {
                        mm_comms.SendAck();
                        m_previousPktType = mm_comms.PktType;
                        // The live session shares m_tmpBuf with the stored-data upload and empties
                        // it at block end in the same way.
                        byte[] buffer = (byte[])m_tmpBuf.ToArray(typeof(byte));
                        m_tmpBuf.Clear();
                        m_tmpBuf.TrimToSize();
                        // The test type is set on m_formatData before PopulateLiveResults runs
                        // with the same request value.
                        m_formatData.SetTestType(m_test_request);
                        // Unlike OnePacket's call, this one passes the live flag as true, the
                        // detected device type and the current ExamType.
                        m_formatData.PopulateLiveResults(buffer, m_test_request, true, m_deviceType, ExamType);
                        // A calibration check is reported through the calibration event and is not
                        // stored. A normal live test is added as an exam and passed on as XML
                        // data.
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
                        // Both outcomes end the session. The state returns to idle and the port is
                        // closed.
                        mm_state = FenvoRo.FenvoRo_State.MM_IDLE;
                        mm_comms.CloseCommsPort();
                    }
                    else
                    {
                        if (mm_comms.PktType == m_previousPktType)
                        {
                            mm_comms.GetPacket(mm_pkt_buf, TIMER);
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
                case Comms.CommsMessageType.COMMS_RX_ABORT:
                    break;
                default:
                    SendError();
                    break;
            }
        }

        /// <summary>
        /// Function called to cancel live mode at any point.
        /// </summary>
        public sealed override void LiveCancel()
        {
            //cancel command for spirousb2 only

            try
            {
                // The flag is cleared so that a cancelled calibration check is not reported by a
                // later live block.
                m_isCalibrationCheck = false;
                mm_state = FenvoRo.FenvoRo_State.MM_IDLE;
                MMPacket.ResetPacket();
                // ResetDevice runs only for SpiroUSB2, and only when the reader was actually
                // cancelled.
                if (mm_comms.CancelReader() && m_deviceType == DeviceFactory.EDeviceType.DT_SPIROUSB2)
                {
                    ResetDevice();
                }
                // The port is closed and E_LIVECANCEL is raised whether or not a reader was
                // running. The empty catch means this method never lets an exception escape.
                mm_comms.CloseCommsPort();
                OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_LIVECANCEL));
            }
            catch
            {
            }
        }

        //SPIROUSB2 ONLY!!!
        public void ResetDevice()
        {
            // The type check is repeated inside, so calling this for any other device type does
            // nothing.
            if (m_deviceType == DeviceFactory.EDeviceType.DT_SPIROUSB2)
            {
                // The single byte 0xFF is sent raw, outside packet framing.
                byte[] buff = { 0xFF };
                // The reset byte is always sent at 115200 baud, whatever baud rate the session
                // uses.
                if (mm_comms.OpenCommsPort(m_port, 115200))                
                {
                    //take device out of reset mode in case redirection device was pressed or it was left in this mode
                    if (!mm_comms.SendRaw(buff, 1))
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// User has cancelled upload.
        /// </summary>
        public override void UploadCancel()
        {
            // This only sets a flag. The cancel is carried out by PacketEventHandlers on the next
            // packet event in MM_UPLOAD_PATIENT.
            m_isCancelled = true;
        }

        /// <summary>
        /// User has cancelled download.
        /// </summary>
        public override void DownloadCancel()
        {
            // This sets the same flag as UploadCancel.
            m_isCancelled = true;
        }

        #endregion

        #region Private/Protected methods

        /// <summary>
        /// Cancel has been confirmed.
        /// </summary>
        public void SendUploadCancel()
        {
            // The flag is cleared first, so that the cancel branch in PacketEventHandlers runs
            // only once.
            m_isCancelled = false;
            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_UPLOADCANCEL));
            // The port is closed and the state reset only if CancelReader reports that it stopped
            // a read. Otherwise the session state is left as it was.
            if (mm_comms.CancelReader())
            {
                mm_state = FenvoRo.FenvoRo_State.MM_IDLE;
                mm_comms.CloseCommsPort();
            }
        }

        /// <summary>
        /// Called when an error needs to be displayed/logged
        /// Resets state & closes COMMS port correctly. Returns the app to the "IDLE" mode
        /// </summary>
        protected void SendError()
        {
            // The error event is raised before any state is reset, so a handler of E_ERROR still
            // sees the session's old state.
            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_ERROR));
            // The single-upload fields and the module number are cleared so that the next session
            // does not inherit them.
            m_singleUpload = false;
            m_patientID = null;
            m_moduleNumber = -1;           
            //SPIROUSB2 ONLY
            if (m_deviceType == DeviceFactory.EDeviceType.DT_SPIROUSB2)
            {
                //take device out of reset mode in case redirection device was pressed or it was left in this mode
                ResetDevice();                
            }

            // The state goes idle first, then the port is closed, then the reader is cancelled.
            mm_state = FenvoRo.FenvoRo_State.MM_IDLE;
            mm_comms.CloseCommsPort();
            mm_comms.CancelReader();
        }

        /// <summary>
        /// Called when an error needs to be displayed/logged
        /// Resets state & closes COMMS port correctly. Returns the app to the "IDLE" mode
        /// </summary>
        protected void SendTimeout()
        {
            // This does the same reset as SendError but raises E_TIMEOUT instead.
            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_TIMEOUT));
            m_singleUpload = false;
            m_patientID = null;
            m_moduleNumber = -1;
            //SPIROUSB2 ONLY
            if (m_deviceType == DeviceFactory.EDeviceType.DT_SPIROUSB2)
            {
                //take device out of reset mode in case redirection device was pressed or it was left in this mode
                ResetDevice();                
            }

            mm_state = FenvoRo.FenvoRo_State.MM_IDLE;
            mm_comms.CloseCommsPort();
            mm_comms.CancelReader();
        }


        /// <summary>
        /// This ends an upgrade session. It closes the open upgrade file and resets the same fields
        /// as SendError, but raises the given message only after the port is closed.
        /// </summary>
        protected void SendMessageAndCloseFile(DeviceFactory.MessageType messageType)
        {
            if (_file != null)
            {
                _file.Close();
            }
            m_singleUpload = false;
            m_patientID = null;
            m_moduleNumber = -1;
            //SPIROUSB2 ONLY
            if (m_deviceType == DeviceFactory.EDeviceType.DT_SPIROUSB2)
            {
                //take device out of reset mode in case redirection device was pressed or it was left in this mode
                ResetDevice();                
            }
            mm_state = FenvoRo.FenvoRo_State.MM_IDLE;
            mm_comms.CloseCommsPort();
            OnMessageEvent(new MessageEventArgs(messageType));
            mm_comms.CancelReader();
        }

        /// <summary>
        /// Function called to upgrade the modules on the device.
        /// </summary>
        /// <param name="port">COM port.</param>
        /// <param name="baud">Baudrate.</param>
        /// <param name="data">Config file string.</param>
        public override void DeviceConfig(string port, int baud, string data)
        {
            try
            {
                // Configuration is done only by a detected device object. With none stored, the
                // call does nothing.
                m_bIsUploadNew = false;
                if (m_mmDevice != null)
                {
                    m_mmDevice.DeviceConfig(port, baud, data);
                }
            }
            catch (ArgumentNullException)
            {
                SendError();
                return;
            }
            catch
            {
                SendError();
            }
        }

        /// <summary>
        /// Function to send "Today List" to the device.
        /// </summary>
        /// <param name="port">COM port.</param>
        /// <param name="baud">Baudrate.</param>
        /// <param name="data">"Today List" string.</param>
        public override void DownloadTodayList(string port, int baud, string data)
        {
            try
            { 
                // The today list is handled only by the detected device object. With none stored,
                // the call does nothing.
                if (m_mmDevice != null)
                {
                    m_mmDevice.DownloadTodayList(port, baud, data);
                }
            }
            catch
            {
                SendError();
            }
        }

        /// <summary>
        /// Function called to get the modules and version history on the device.
        /// </summary>
        /// <param name="sPort">COM port.</param>
        /// <param name="iBaud">Baudrate.</param>
        public override void GetModulesAndHistory(string sPort, int iBaud)
        {
            // These three types read modules and history themselves. Others use the GET_MODULES
            // sequence of this class.
            if (m_deviceType == DeviceFactory.EDeviceType.DT_PULSE_TRACE_2 || m_deviceType == DeviceFactory.EDeviceType.DT_MICROLAB_MK8 || m_deviceType == DeviceFactory.EDeviceType.DT_MICROLOOP_MK8)
            {
                m_mmDevice.GetModulesAndHistory(sPort, iBaud);
            }
            else
            {
                try
                {
                    m_port = sPort;
                    m_baudrate = iBaud;
                    if (mm_comms.OpenCommsPort(sPort, iBaud))
                    {
                        mm_state = FenvoRo.FenvoRo_State.MM_GET_MODULES;
                        mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_MODULES, TIMER);
                    }
                    else
                    {
                        SendError();
                    }
                }
                catch (Exception e)
                {
                    // Any exception is rethrown as a plain Exception whose message is the original
                    // exception's full text.
                    throw new Exception(e.ToString());
                }
            }
        }

        /// <summary>
        /// State machine for getting modules and version history.
        /// </summary>
        /// <param name="type"></param>
        virtual internal void GetModules(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    // Only PT_UNIT_MODULES_ACK is accepted. Any other reply ends the session.
                    if (mm_comms.PktType == MMPacket.PacketType.PT_UNIT_MODULES_ACK)
                    {
                        mm_comms.SendAck();
                        // The whole buffer is converted to text and raised as the
                        // installed-modules list.
                        string modules = CommsUtilities.ConvertToString(mm_pkt_buf, 0, mm_pkt_buf.Length);
                        OnInstalledModulesEvent(new UnitDataEventArgs(modules));
                        // Bootstrap mode is requested with no reply expected. After a 200 ms pause
                        // the port is reopened, and the version history request goes out.
                        if (mm_comms.SendPacketNoReply(null, 0, MMPacket.PacketType.PT_SET_BOOTSRTAPMODE, TIMER))
                        {
                            mm_state = FenvoRo.FenvoRo_State.MM_HISTORY_MULTIPLE_PACKET;
                            System.Threading.Thread.Sleep(200);
                            if (mm_comms.OpenCommsPort(m_port, m_baudrate))
                            {
                                if (!(mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_VERSION_HISTORY, TIMER)))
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
                            SendError();
                        }
                    }
                    else
                    {
                        SendError();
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
                default:
                    break;
            }
        }

        /// <summary>
        /// Function called if there are multiple packets of data.
        /// </summary>
        /// <param name="type"></param>
        private void GetHistoryMultiplePacket(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:
                    // _history is reset only when a new block starts, so text from an earlier
                    // readout is not carried over.
                    if (mm_comms.PktType == MMPacket.PacketType.PT_MULTIPLE_PACKET_START)
                    {
                        mm_comms.SendAck();
                        _history = null;
                        mm_state = FenvoRo.FenvoRo_State.MM_GET_HISTORY;
                        if (!(mm_comms.GetPacket(mm_pkt_buf, TIMER)))
                        {
                            SendError();
                        }
                    }
                    else
                    {
                        SendError();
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
                default:
                    break;
            }
        }

        /// <summary>
        /// Function to get version history from a device.
        /// </summary>
        /// <param name="type"></param>
        private void GetVersionHistory(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:

                    if (mm_comms.PktType == MMPacket.PacketType.PT_ONE_PACKET)
                    {
                        mm_comms.SendAck();
                        // Each packet's text is appended. Concatenating onto a null string yields
                        // the appended text, so the first packet needs no setup.
                        _history += m_formatData.ConstructHistoryString(mm_pkt_buf);
                        if (!(mm_comms.GetPacket(mm_pkt_buf, TIMER)))
                        {
                            SendError();
                        }
                    }
                    else if (mm_comms.PktType == MMPacket.PacketType.PT_MULTIPLE_PACKET_END)
                    {
                        mm_comms.SendAck();
                        OnVersionHistoryEvent(new UnitDataEventArgs(_history));
                        // QuitBootstrap sends the quit request, closes the port and raises
                        // E_UPGRADECOMPLETE. E_UPLOADCOMPLETE is raised after it.
                        QuitBootstrap();
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_UPLOADCOMPLETE));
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
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                default:
                    break;
            }
        }

        /// <summary>
        /// Function called to upgrade the device.
        /// </summary>
        /// <param name="isDownloadKernel">Is osaloader being updated?</param>
        /// <param name="isFormatDevice">Resets all data in device memory.</param>
        /// <param name="isSetRTC">Resets real time clock.</param>
        /// <param name="pathToUpgradeFile">Path to osaloader (if we are updating osaloader).</param>
        public override void UpgradeDevice(bool isDownloadKernel, bool isFormatDevice, bool isSetRTC, string pathToUpgradeFile, string sPort, int iBaud)
        {
            // The retry counter is reset at the start of each upgrade. FindSerialNumber allows up
            // to five timeouts.
            _retries = 0;
            // These types run the whole upgrade on m_mmDevice. The rest use the raw kernel and
            // packet sequence of this class.
            if (m_deviceType == DeviceFactory.EDeviceType.DT_PULSE_TRACE_2 || m_deviceType == DeviceFactory.EDeviceType.DT_MICROLAB_MK8 || m_deviceType == DeviceFactory.EDeviceType.DT_MICROLOOP_MK8 || m_deviceType == DeviceFactory.EDeviceType.DT_SUPERSPIRO2 || m_deviceType == DeviceFactory.EDeviceType.DT_SPIROUSB2 || m_deviceType == DeviceFactory.EDeviceType.DT_SPIROUSB)
            {
                m_mmDevice.UpgradeDevice(isDownloadKernel, isFormatDevice, isSetRTC, pathToUpgradeFile, sPort, iBaud);
            }
            else
            {
                // The file queue, segment counters and flags are static. They must be reset here
                // so a previous upgrade's leftovers are not sent.
                if (_listOfFiles.Count > 0)
                {
                    _listOfFiles.Clear();
                }
                _segmentsDownloaded = 0;
                _numberSegmentsToSend = 0;
                m_port = sPort;
                m_baudrate = iBaud;
                _isFormatUnit = isFormatDevice;
                _isSetRTC = isSetRTC;
                _isDownloadKernel = isDownloadKernel;
                // The upgrade path must be an existing directory. Otherwise nothing is sent and no
                // message is raised.
                if (pathToUpgradeFile != null && Directory.Exists(pathToUpgradeFile))
                {
                    _pathToUpgradeFile = pathToUpgradeFile;
                    if (isDownloadKernel)
                    {
                        // On the kernel path, bootstrap comes first, then PT_LOAD_APP_KERNEL,
                        // whose reply DownloadFlashFileSize handles.
                        MMPacket.PacketType packetType = MMPacket.PacketType.PT_LOAD_APP_KERNEL;
                        // The state is set before SetBootstrap runs, so any completion from this
                        // point on is routed to DownloadFlashFileSize.
                        mm_state = FenvoRo_State.MM_DOWNLOAD_FLASH_FILE_SIZE;
                        // VS 2.0- Set boot strap mode
                        if (SetBootstrap())
                        {

                            // The port is reopened only after a 3 s pause following the bootstrap
                            // request.
                            System.Threading.Thread.Sleep(3000);

                            if (mm_comms.OpenCommsPort(m_port, m_baudrate))
                            {
                                if (!(mm_comms.SendPacket(null, 0, packetType, TIMER)))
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
                        // The path without a kernel first asks for unit info to learn whether the
                        // device is already in bootstrap mode.
                        mm_state = FenvoRo_State.MM_CHECK_BOOTSTRAP;
                        if (mm_comms.OpenCommsPort(sPort, iBaud))
                        {
                            // check whether device is in Bootstrap mode or not
                            if (!(mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_INFO, TIMER)))
                            {
                                SendError();
                            }
                        }
                        else
                        {
                            SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This reads the unit-info reply to learn whether the device is already in bootstrap mode.
        /// It then requests bootstrap if needed and, after a pause, sends the launch request that
        /// FindSerialNumber waits for.
        /// </summary>
        virtual internal void CheckBootstrap(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    {
                        if (mm_comms.PktType == MMPacket.PacketType.PT_ACK_UNIT_INFO)
                        {
                            mm_comms.SendAck();
                            string deviceId = CommsUtilities.ConvertToString(mm_pkt_buf, 0, mm_pkt_buf.Length);
                            // Detection is case-insensitive. Any unit-info reply containing
                            // "bootstrap" marks the device as already in bootstrap mode, so
                            // SetBootstrap will not send the request again.
                            if (deviceId.ToLower().Contains("bootstrap"))
                            {
                                // Act according  to reply on whether the device is
                                //set  in boot mode or not. 
                                
                                _isBootstrapSet = true;
                            }
                            
                            // From here the upgrade waits in MM_GET_SERIAL_NUMBER, the same state
                            // StartDownloadModuleFiles leads to after a kernel download.
                            mm_state = FenvoRo_State.MM_GET_SERIAL_NUMBER;
                            MMPacket.PacketType packetType = MMPacket.PacketType.PT_LAUNCH_APP_MODULES;
                          
                            // VS 2.0- Set boot strap mode
                            if (SetBootstrap())
                            {
                                // Thread.Sleep blocks the thread that delivered this packet event
                                // for 3000 ms before the port is reopened.
                                System.Threading.Thread.Sleep(3000);
                                if (mm_comms.OpenCommsPort(m_port, m_baudrate))
                                {
                                    if (!(mm_comms.SendPacket(null, 0, packetType, TIMER)))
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
                    }
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    // device is not in bootstrap mode so send message 
                    //to user to act accordingly and exit the upgrade process
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    // The bootstrap flag is set after an error so that a later attempt does not
                    // send the bootstrap request a second time.
                    _isBootstrapSet = true;                                                                              
                    break;
                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
                    _isBootstrapSet = true;
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                default:
                    break;
            }
        }

        /// <summary>
        /// Any reply to PT_LOAD_APP_KERNEL is acknowledged without checking its type, and the flash
        /// writer transfer begins.
        /// </summary>
        virtual internal void DownloadFlashFileSize(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:
                    mm_comms.SendAck();
                    OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADKERNELBEGIN));
                    // The flash writer is looked up by a fixed file name inside the upgrade
                    // directory.
                    string filepath = _pathToUpgradeFile + Path.DirectorySeparatorChar + "mlwrtkrn.cde";
                    if (File.Exists(filepath))
                    {
                        _file = new BinaryReader(File.Open(filepath, FileMode.Open));
                        _iFileLength = _file.BaseStream.Length;
                        // The flash writer length is sent as two bytes, high byte first. For
                        // example, 1300 bytes is sent as 0x05, 0x14. A file of 65536 bytes or more
                        // makes Convert.ToByte throw.
                        mm_pkt_buf[0] = Convert.ToByte(_iFileLength / 256);
                        mm_pkt_buf[1] = Convert.ToByte(_iFileLength % 256);
                        if (mm_comms.OpenCommsPort(m_port, m_baudrate))
                        {
                            // The flash writer handshake uses raw bytes, not packets. The device
                            // must echo the same two length bytes, which the next state checks.
                            if (mm_comms.SendRaw(mm_pkt_buf, 2))
                            {
                                mm_state = FenvoRo_State.MM_DOWNLOAD_FLASH_WRITER;
                                if (!(mm_comms.ReceiveRaw(mm_pkt_buf, 2, UPGRADE_TIMER)))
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
                    break;

                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    // The bootstrap flag is set on failure here too, so that a later attempt does
                    // not send the bootstrap request again.
                    _isBootstrapSet = true;
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    _isBootstrapSet = true;
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                default:
                    break;
            }
        }

        /// <summary>
        /// This checks the device's echo of the writer length. It then sends the whole writer file
        /// raw in one block and waits for the two-byte segment size.
        /// </summary>
        private void DownloadFlashWriter(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    // TX_DONE starts the two-byte raw read again.
                    mm_comms.ReceiveRaw(mm_pkt_buf, 2, UPGRADE_TIMER);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:
                    // The echoed length must equal the file length exactly. On a mismatch, the
                    // upgrade is aborted before any writer bytes are sent.
                    if (((mm_pkt_buf[0] << 8) | mm_pkt_buf[1]) == _iFileLength)
                    {
                        if (_file != null)
                        {
                            // The file is read in one call into a buffer of its full length.
                            byte[] row1 = new byte[_iFileLength];

                            _file.Read(row1, 0, row1.Length);

                            if (mm_comms.SendRaw(row1, row1.Length))
                            {
                                // The writer file is closed before DownloadKernel opens the kernel
                                // file with the same reader field.
                                _file.Close();
                                mm_state = FenvoRo_State.MM_DOWNLOAD_KERNEL;
                                if (!(mm_comms.ReceiveRaw(mm_pkt_buf, 2, UPGRADE_TIMER)))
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
                        SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    }
                    break;

                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    _isBootstrapSet = true;
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    _isBootstrapSet = true;
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                default:
                    break;
            }
        }

        virtual internal void DownloadKernel(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADKERNEL));
                    // The device replies with the segment size it wants, high byte first. For
                    // example, 0x02, 0x00 means 512 bytes per segment.
                    _iBufferSize = ((mm_pkt_buf[0] << 8) | mm_pkt_buf[1]);
                    // mm_pkt_buf is grown so that a full segment plus the two checksum bytes fits.
                    // The buffer is static, so it stays at this size afterwards.
                    if (mm_pkt_buf.Length < _iBufferSize + 2)
                    {
                        // For example, a requested size of 1024 grows the buffer to 1034 bytes.
                        Array.Resize<byte>(ref mm_pkt_buf, _iBufferSize + 10);
                    }
                    // The kernel is looked up by its own fixed file name in the same directory.
                    string filepath = _pathToUpgradeFile + Path.DirectorySeparatorChar + "mlkern.cde";
                    if (File.Exists(filepath))
                    {
                        _file = new BinaryReader(File.Open(filepath, FileMode.Open));
                        // The first segment of the kernel file is held back here and is sent last,
                        // only after the device reports WRITE_FLASH_OK.
                        _firstDataBlock = new byte[_iBufferSize];
                        // iBytesToSend is the count actually read, which can be less than a
                        // segment for a short file.
                        int iBytesToSend = _file.Read(_firstDataBlock, 0, _iBufferSize);
                        _iFileLength = _file.BaseStream.Length - iBytesToSend;
                        // This is the number of segments left after the held-back first block. For
                        // example, 1300 remaining bytes at 512 bytes per segment gives 3.
                        int numberOfSegsToSend = (int)(Math.Ceiling(Convert.ToDouble(_iFileLength / Convert.ToDouble(_iBufferSize))));
                        // The segment count raised here excludes the held-back first block.
                        OnNumberOfKernelSegsDownloadEvent(new NumFilesEventArgs(numberOfSegsToSend));
                        mm_pkt_buf[0] = 0x00;
                        // The remaining length is sent as a zero byte followed by three bytes,
                        // high byte first. For example, 70000 becomes 0x00, 0x01, 0x11, 0x70.
                        mm_pkt_buf[1] = (byte)(_iFileLength / 0x10000);
                        mm_pkt_buf[2] = (byte)((_iFileLength % 0x10000) / 0x100);
                        mm_pkt_buf[3] = (byte)(_iFileLength % 0x100);

                        if (mm_comms.SendRaw(mm_pkt_buf, 4))
                        {
                            // The first segment sent is the file's second segment. It is read into
                            // the start of mm_pkt_buf once the four length bytes have gone.
                            iBytesToSend = _file.Read(mm_pkt_buf, 0, _iBufferSize);
                            // The checksum is the plain sum of the data bytes, sent high byte
                            // first after the data. For example, a sum of 1000 is sent as 0x03,
                            // 0xE8. Only the low byte of each half survives the byte casts.
                            int checkSum = 0;
                            for (int i = 0; i < iBytesToSend; i++)
                            {
                                checkSum += mm_pkt_buf[i];
                            }
                            mm_pkt_buf[iBytesToSend] = (byte)(checkSum / 256);
                            mm_pkt_buf[iBytesToSend + 1] = (byte)(checkSum % 256);
                            if (mm_comms.SendRaw(mm_pkt_buf, iBytesToSend + 2))
                            {
                                if (_previousDataBlock.Length < iBytesToSend)
                                {
                                    Array.Resize<byte>(ref _previousDataBlock, iBytesToSend + 3);
                                }
                                // The exact bytes sent are kept, checksum included, so a
                                // READ_SAME_DATA reply can resend them unchanged.
                                _previousLength = iBytesToSend + 2;
                                CommsUtilities.CopyArray(mm_pkt_buf, 0, _previousDataBlock, 0, iBytesToSend + 2);
                                // _iFileLength now counts the bytes not yet sent, not including
                                // the held-back first block.
                                _iFileLength = _iFileLength - iBytesToSend;
                                // From here the device drives the transfer, one reply byte at a
                                // time.
                                mm_state = FenvoRo_State.MM_DOWNLOAD_KERNEL_FILE_SEGMENTS;
                                if (!(mm_comms.ReceiveRaw(mm_pkt_buf, 1, UPGRADE_TIMER)))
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
                    break;

                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    _isBootstrapSet = true;
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    _isBootstrapSet = true;
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                default:
                    break;
            }
        }

        /// <summary>
        /// Each RX_DONE in this state carries one reply byte from the device. 0x00 and
        /// READ_SAME_DATA are served, and any other value aborts the upgrade.
        /// </summary>
        private void DownloadKernelFileSegments(Comms.CommsMessageType type)
        {
            int total = 0;
            int iCount = 0;
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    // A reply of 0x00 asks for the next segment. Each later segment starts with
                    // 0x01, followed by its data and a two-byte checksum.
                    if (mm_pkt_buf[0] == 0x00)
                    {
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADKERNELSEGMENT));
                        mm_pkt_buf[0] = 0x01; //WRITE_MORE_DATA;
                        // Data is read in behind the 0x01 marker at offset 1. On the last segment,
                        // iCount can be short.
                        iCount = _file.Read(mm_pkt_buf, 1, _iBufferSize);
                        // The checksum leaves out the marker and sums only the data bytes.
                        for (int i = 1; i < (iCount + 1); i++)
                        {
                            total = total + mm_pkt_buf[i];
                        }
                        // For example, data summing to 70000 gives 0x11 and 0x70: 70000 / 256 =
                        // 273, which the byte cast keeps as 0x11, and 70000 % 256 = 112, which is
                        // 0x70.
                        mm_pkt_buf[iCount + 1] = (byte)(total / 256);
                        mm_pkt_buf[iCount + 2] = (byte)(total % 256);
                        if (mm_comms.SendRaw(mm_pkt_buf, iCount + 3))
                        {
                            // Three extra bytes are sent: the marker and the two checksum bytes.
                            _previousLength = iCount + 3;
                            CommsUtilities.CopyArray(mm_pkt_buf, 0, _previousDataBlock, 0, iCount + 3);
                            _iFileLength = _iFileLength - iCount;
                            // When no bytes remain, the next state waits for WRITE_FLASH_OK so it
                            // can send the held-back first block.
                            if (_iFileLength <= 0)
                            {
                                mm_state = FenvoRo_State.MM_DOWNLOAD_FIRST_FILE_SEGMENT;
                            }
                            if (!(mm_comms.ReceiveRaw(mm_pkt_buf, 1, UPGRADE_TIMER)))
                            {
                                SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                            }
                        }
                        else
                        {
                            SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                        }
                    }
                    else if (mm_pkt_buf[0] == READ_SAME_DATA)
                    {
                        // The resend uses the stored copy, because mm_pkt_buf now holds the reply
                        // byte.
                        if (mm_comms.SendRaw(_previousDataBlock, _previousLength))
                        {
                            if (!(mm_comms.ReceiveRaw(mm_pkt_buf, 1, UPGRADE_TIMER)))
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

                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    _isBootstrapSet = true;
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    _isBootstrapSet = true;
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                default:
                    break;
            }
        }

        /// <summary>
        /// This is reached after the last segment has been sent. The device can still send 0x00 or
        /// ask for a resend before it reports WRITE_FLASH_OK.
        /// </summary>
        private void DownloadFirstFileSegment(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    if (mm_pkt_buf[0] == 0x00)
                    {
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADKERNELSEGMENT));
                        // For 0x00, only the marker byte is sent, with no data, because no file
                        // bytes remain.
                        mm_pkt_buf[0] = 0x01; //WRITE_MORE_DATA;
                        if (mm_comms.SendRaw(mm_pkt_buf, 1))
                        {
                            if (!(mm_comms.ReceiveRaw(mm_pkt_buf, 1, UPGRADE_TIMER)))
                            {
                                SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                            }
                        }
                        else
                        {
                            SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                        }
                    }
                    else if (mm_pkt_buf[0] == READ_SAME_DATA)
                    {
                        if (mm_comms.SendRaw(_previousDataBlock, _previousLength))
                        {
                            if (!(mm_comms.ReceiveRaw(mm_pkt_buf, 1, UPGRADE_TIMER)))
                            {
                                SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                            }
                        }
                        else
                        {
                            SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                        }
                    }
                    else if (mm_pkt_buf[0] == WRITE_FLASH_OK)
                    {
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADKERNELSEGMENT));
                        int total = 0;
                        // The checksum over the held-back first block uses the same sum as the
                        // other segments, but this block has no leading 0x01 byte.
                        CommsUtilities.CopyArray(_firstDataBlock, 0, mm_pkt_buf, 0, _iBufferSize);
                        for (int iCount = 0; iCount < _iBufferSize; iCount++)
                        {
                            total = total + mm_pkt_buf[iCount];
                        }
                        mm_pkt_buf[_iBufferSize] = (byte)(total / 256);
                        mm_pkt_buf[_iBufferSize + 1] = (byte)(total % 256);
                        mm_comms.SendRaw(mm_pkt_buf, _iBufferSize + 2);
                        // The kernel file is closed once the first block has gone out.
                        _file.Close();
                        mm_state = FenvoRo_State.MM_FINISH_DOWNLOAD_KERNEL;
                        mm_comms.ReceiveRaw(mm_pkt_buf, 1, UPGRADE_TIMER);
                    }
                    else
                    {
                        SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    }
                    break;

                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    _isBootstrapSet = true;
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    _isBootstrapSet = true;
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                default:
                    break;
            }
        }

        /// <summary>
        /// A reply of 0x00 accepts the kernel. Any other byte aborts the upgrade.
        /// </summary>
        virtual internal void FinishDownloadKernel(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    if (mm_pkt_buf[0] == 0x00)
                    {
                        // Kernel Module is successfully uploaded. Need to restart the 
                        // device untill the device enter the BootStrap Mode
                        // Changes done for VS 2.0
                        _isBootstrapSet= false;
                        mm_pkt_buf[0] = 0x01;
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADKERNELCOMPLETE));
                        // 0x01 is sent back. The device's next byte, either WRITE_FLASH_OK or
                        // WRITE_FLASH_FAILURE, is handled by StartDownloadModuleFiles.
                        mm_comms.SendRaw(mm_pkt_buf, 1);
                        mm_state = FenvoRo_State.MM_START_DOWNLOAD_MODULE_FILES;
                        mm_comms.ReceiveRaw(mm_pkt_buf, 1, UPGRADE_TIMER);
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
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                default:
                    break;
            }
        }

        /// <summary>
        /// WRITE_FLASH_OK leads on to module files after the waits and the bootstrap request.
        /// WRITE_FLASH_FAILURE aborts. Any other byte is ignored, and no further read is started.
        /// </summary>
        virtual internal void StartDownloadModuleFiles(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    if (mm_pkt_buf[0] == WRITE_FLASH_OK)
                    {
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADMODULEFILEBEGIN));
                        // Changes done for VS 2.0
                        // VS2.1 Changed timer to 3 seconds due to low power  supply being picked up from the USB cable  
                        System.Threading.Thread.Sleep(3000);
                        //  VS 2.0- Set boot strap mode
                        if (SetBootstrap())
                        {
                            //Changes done for VS 2.0
                            // VS2.1 Changed from 5sec to 8sec considering scenario duration of restart and setting of rtc in device
                            System.Threading.Thread.Sleep(8000);
                            // The launch request that follows is answered in MM_GET_SERIAL_NUMBER,
                            // the same state CheckBootstrap leads to.
                            mm_state = FenvoRo_State.MM_GET_SERIAL_NUMBER;
                            if (mm_comms.OpenCommsPort(m_port, m_baudrate))
                            {
                                if (!(mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_LAUNCH_APP_MODULES, TIMER)))
                                {
                                    SendError();
                                }
                            }
                        }
                    }
                    else if (mm_pkt_buf[0] == WRITE_FLASH_FAILURE)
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
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
                    break;
                case Comms.CommsMessageType.COMMS_TX_DONE:
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                default:
                    break;
            }
        }

        /// <summary>
        /// This waits for the application to answer the launch request. It then begins the format,
        /// clock or module-file step, and retries on timeouts by repeating the bootstrap request
        /// and the pauses.
        /// </summary>
        virtual internal void FindSerialNumber(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:
                    // Only PT_ACK_LAUNCH_APP_MODULES counts as the application answering. Any
                    // other type aborts the upgrade.
                    if (mm_comms.PktType == MMPacket.PacketType.PT_ACK_LAUNCH_APP_MODULES)
                    {
                        // A successful reply resets the retry count, so the limit applies only to
                        // consecutive timeouts.
                        _retries = 0;
                        mm_comms.SendAck();
                        // Order after entering the application: format, if asked, then set the
                        // clock, if asked, then the module files. Each later step is reached from
                        // the handler of the step before it.
                        if (_isFormatUnit)
                        {
                            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_FORMATBEGIN));
                            mm_state = FenvoRo_State.MM_FORMAT_DEVICE;
                            // The format request is sent as a PT_PAT_END packet. The device
                            // confirms it with PT_UPLOAD_NEW_STUFF_END.
                            if (!(mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_PAT_END, TIMER)))
                            {
                                SendError();
                            }
                        }
                        else if (_isSetRTC)
                        {
                            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_SETRTCBEGIN));
                            mm_state = FenvoRo_State.MM_SET_RTC;
                            // SetRTC sends the clock packet, and DownloadDateAndTime handles its
                            // reply.
                            SetRTC();
                        }
                        else
                        {
                            // Get the files to be downloaded in to the FenvoRo Device
                            if (m_formatData.GetFilesToDownload(ref _listOfFiles, _pathToUpgradeFile))
                            {
                                OnNumberOfModuleFileEvent(new NumFilesEventArgs(_listOfFiles.Count));
                                try
                                {
                                    if (_listOfFiles.Count > 0)
                                    {
                                        // The state is set to the segment state before the header
                                        // is sent. The device answers a header with
                                        // PT_DOWNLOAD_FILE_ACK, and that answer triggers the
                                        // file's first chunk.
                                        mm_state = FenvoRo_State.MM_DOWNLOAD_FILE_SEGMENT;
                                        string s = _listOfFiles[0].ToString();
                                        // Each file path is removed from the queue before its
                                        // header is sent, so the queue holds only the files not
                                        // yet started.
                                        _listOfFiles.RemoveAt(0);
                                        SendFileHeader(s);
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
                    // Up to five timeouts are retried, each with the bootstrap request and the 3 s
                    // and 8 s waits. The sixth timeout ends the upgrade.
                    if (_retries++ < 5)
                    {
                        // E_TESTINGCONNECTION is raised before each retry's pauses, so the caller
                        // sees each attempt.
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_TESTINGCONNECTION));                        
                        System.Threading.Thread.Sleep(3000);
                        //  VS 2.0- Set boot strap mode
                        if (SetBootstrap())
                        {
                            System.Threading.Thread.Sleep(8000);
                            mm_state = FenvoRo_State.MM_GET_SERIAL_NUMBER;
                            if (mm_comms.OpenCommsPort(m_port, m_baudrate))
                            {
                                if (!(mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_LAUNCH_APP_MODULES, TIMER)))
                                {
                                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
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
                        SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
                    }
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                default:
                    break;
            }
        }

        /// <summary>
        /// This waits for PT_UPLOAD_NEW_STUFF_END to confirm the format. It then goes on to the
        /// clock or the module files, as FindSerialNumber does.
        /// </summary>
        virtual internal void FormatUnit(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    if (mm_comms.PktType == MMPacket.PacketType.PT_UPLOAD_NEW_STUFF_END)
                    {
                        // Format Device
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
                            // Get the files to be downloaded in to the FenvoRo Device
                            if (m_formatData.GetFilesToDownload(ref _listOfFiles, _pathToUpgradeFile))
                            {
                                OnNumberOfModuleFileEvent(new NumFilesEventArgs(_listOfFiles.Count));
                                try
                                {
                                    if (_listOfFiles.Count > 0)
                                    {
                                        mm_state = FenvoRo_State.MM_DOWNLOAD_FILE_SEGMENT;
                                        string s = _listOfFiles[0].ToString();
                                        _listOfFiles.RemoveAt(0);
                                        SendFileHeader(s);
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
                default:
                    break;
            }
        }

        virtual internal void DownloadDateAndTime(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;
                case Comms.CommsMessageType.COMMS_RX_DONE:
                    // PT_TIME means the clock was accepted and PT_EX_NACK means it was refused.
                    // Any other type raises neither message.
                    if (mm_comms.PktType == MMPacket.PacketType.PT_TIME)
                    {
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_SETRTCCOMPLETE));
                    }
                    else if (mm_comms.PktType == MMPacket.PacketType.PT_EX_NACK)
                    {
                        OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_RTCNOTSET));

                    }

                    // The time reply is acknowledged, and module download starts whether or not
                    // the clock was set.
                    mm_comms.SendAck();
                    // move to download files
                    if (m_formatData.GetFilesToDownload(ref _listOfFiles, _pathToUpgradeFile))
                    {
                        OnNumberOfModuleFileEvent(new NumFilesEventArgs(_listOfFiles.Count));
                        try
                        {
                            if (_listOfFiles.Count > 0)
                            {
                                mm_state = FenvoRo_State.MM_DOWNLOAD_FILE_SEGMENT;
                                string s = _listOfFiles[0].ToString();
                                _listOfFiles.RemoveAt(0);
                                SendFileHeader(s);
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
                default:
                    break;
            }
        }

        /// <summary>
        /// This runs as MM_DOWNLOAD_FILE_HEADER after a file's last chunk. It acknowledges the
        /// device's reply to that chunk and sends the next queued file's header.
        /// </summary>
        private void DownloadModuleFiles(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:
                    // The reply type is not checked before the acknowledgement.
                    mm_comms.SendAck();
                    try
                    {
                        mm_state = FenvoRo_State.MM_DOWNLOAD_FILE_SEGMENT;
                        string s = _listOfFiles[0].ToString();
                        _listOfFiles.RemoveAt(0);
                        SendFileHeader(s);
                    }
                    catch (Exception)
                    {
                    }

                    break;

                case Comms.CommsMessageType.COMMS_TX_ERROR:
                case Comms.CommsMessageType.COMMS_RX_ERROR:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    break;
                case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                default:
                    break;
            }
        }

        private void DownloadModuleFileSegment(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:
                    if (mm_comms.PktType == MMPacket.PacketType.PT_DOWNLOAD_FILE_ACK)
                    {
                        mm_comms.SendAck();
                        // For example, a 1025-byte file has 3 segments. The replies to the header
                        // and to chunks 1 and 2 send 512, 512 and 1 bytes, and on the third reply
                        // the count matches, so the state moves on.
                        _segmentsDownloaded++;
                        // The next chunk of at most UPGRADE_PKT_SIZE bytes is read before the
                        // completion check. That way the last, possibly shorter, chunk is still
                        // sent with this packet.
                        int iCount = _file.Read(mm_pkt_buf, 0, UPGRADE_PKT_SIZE);

                        // The state is changed before the last segment is sent, so the device's
                        // reply to it goes to the next file's header or to the version history.
                        if (_segmentsDownloaded == _numberSegmentsToSend)
                        {
                            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADFILECOMPLETE));
                            // The file is closed once its last chunk has been read into
                            // mm_pkt_buf, before that chunk is sent.
                            _file.BaseStream.Dispose();
                            _file.Close();
                            if (_listOfFiles.Count > 0)
                            {
                                mm_state = FenvoRo_State.MM_DOWNLOAD_FILE_HEADER;
                            }
                            else if (_listOfFiles.Count == 0)
                            {
                                // With no files left, the reply to the final chunk goes to
                                // DownloadVersionHistory.
                                mm_state = FenvoRo_State.MM_DOWNLOAD_VERSION_HISTORY;
                            }
                        }
                        else
                        {
                            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADFILESEGMENT));
                        }

                        // Each chunk goes out as a PT_DL_TIME packet whose length is the byte
                        // count just read.
                        if (!(mm_comms.SendPacket(mm_pkt_buf, (short)iCount, MMPacket.PacketType.PT_DL_TIME, TIMER)))
                        {
                            SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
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
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_TIMEOUT);
                    break;
                case Comms.CommsMessageType.COMMS_TX_ABORT:
                default:
                    break;
            }
        }
        virtual internal void DownloadVersionHistory(Comms.CommsMessageType type)
        {
            switch (type)
            {
                case Comms.CommsMessageType.COMMS_TX_DONE:
                    mm_comms.GetPacket(mm_pkt_buf, TIMER);
                    break;

                case Comms.CommsMessageType.COMMS_RX_DONE:
                    // E_DOWNLOADMODULEFILECOMPLETE is raised on every reply in this state,
                    // including each version-history acknowledgement.
                    OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADMODULEFILECOMPLETE));
                    if (mm_comms.PktType == MMPacket.PacketType.PT_DOWNLOAD_FILE_ACK)
                    {
                        mm_comms.SendAck();
                        // Version history entries are sent one per reply, taken from the front of
                        // the list. When the list is empty, bootstrap mode is left and the upgrade
                        // is reported complete.
                        if (VersionHistory.Count > 0)
                        {
                            // Entries are taken from the front, so they reach the device in list
                            // order, one per reply.
                            DeviceVersionHistory versionHistory = (DeviceVersionHistory)VersionHistory[0];
                            VersionHistory.RemoveAt(0);
                            SendVersionHistory(versionHistory);
                        }
                        else
                        {
                            // VS2.0 for Version History
                            QuitBootstrap();
                        }
                    }
                    else if (mm_comms.PktType == MMPacket.PacketType.PT_VERSION_HISTORY_ACK)
                    {
                        mm_comms.SendAck();
                        if (VersionHistory.Count > 0)
                        {
                            DeviceVersionHistory versionHistory = (DeviceVersionHistory)VersionHistory[0];
                            VersionHistory.RemoveAt(0);
                            SendVersionHistory(versionHistory);
                        }
                        else if (VersionHistory.Count == 0)
                        {
                            // VS2.0 Version History
                            QuitBootstrap();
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
                default:
                    break;
            }
        }

        /// <summary>
        /// Function to set the real time clock.
        /// </summary>
        internal void SetRTC()
        {
            // The local time is sent in five bytes: minute, hour, day, month and the one-byte year
            // offset.
            DateTime dateTime = DateTime.Now;
            //send spirometry data
            mm_pkt_buf[0] = (byte)(dateTime.Minute);
            mm_pkt_buf[1] = (byte)(dateTime.Hour);
            mm_pkt_buf[2] = (byte)(dateTime.Day);
            mm_pkt_buf[3] = (byte)(dateTime.Month);
            // The year is sent as one byte relative to 2000, or to 1900 for earlier years. For
            // example, a year Y after 2000 is sent as Y - 2000.
            mm_pkt_buf[4] = (byte)((dateTime.Year > 2000) ? (dateTime.Year - 2000) : (dateTime.Year - 1900));
            // The port is reopened with the stored settings before sending.
            if (mm_comms.OpenCommsPort(m_port, m_baudrate))
            {
                if (!(mm_comms.SendPacket(mm_pkt_buf, 5, MMPacket.PacketType.PT_TIME, TIMER)))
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
        /// Function to set the device in BOOTSTRAP mode.
        /// </summary>
        protected bool SetBootstrap()
        {
            // retVal stays true when the request is skipped, so callers carry on when bootstrap
            // mode is already known.
            bool retVal = true;
            // The bootstrap request is sent only when the device is not already known to be in
            // bootstrap mode. It returns false only after it has already reported an error and
            // closed the file.
            if (!_isBootstrapSet)
            {
                if (mm_comms.OpenCommsPort(m_port, m_baudrate))
                {
                    // No reply is expected to this request. Callers pause before talking to the
                    // device again.
                    if (!(mm_comms.SendPacketNoReply(null, 0, MMPacket.PacketType.PT_SET_BOOTSRTAPMODE, TIMER)))
                    {
                        retVal = false;
                        SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                    }
                }
                else
                {
                    retVal = false;
                    SendMessageAndCloseFile(DeviceFactory.MessageType.E_ERROR);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Function to quit bootstrap mode.
        /// </summary>
        private void QuitBootstrap()
        {
            // The state goes idle before the send, so this send's completion is not handled by any
            // state.
            mm_state = FenvoRo_State.MM_IDLE;
            if (!(mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_QUIT_BOOTSTRAPMODE, TIMER)))
            {
                SendError();
            }
            mm_comms.CloseCommsPort();
            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_UPGRADECOMPLETE));
        }

        /// <summary>
        /// This does the same as QuitBootstrap but sends PT_REBOOT.
        /// </summary>
        protected void RebootUnit()
        {
            mm_state = FenvoRo_State.MM_IDLE;
            if (!(mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_REBOOT, TIMER)))
            {
                SendError();
            }
            mm_comms.CloseCommsPort();
            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_UPGRADECOMPLETE));
        }

        /// <summary>
        /// Function called to send files to the device.
        /// </summary>
        /// <param name="sfilePath">Path to file.</param>
        protected void SendFileHeader(string sfilePath)
        {
            _file = null;
            // The per-file counter is reset. DownloadModuleFileSegment compares it with the
            // segment count.
            _segmentsDownloaded = 0;
            try
            {
                _file = new BinaryReader(File.Open(sfilePath, FileMode.Open, FileAccess.Read));
            }
            catch (Exception)
            {
            }

            // This local variable hides the _iFileLength field, so the field keeps its
            // kernel-download value.
            long _iFileLength = _file.BaseStream.Length;
            // This is the number of 512-byte segments, rounded up. For example, a 1025-byte file
            // gives 3 segments.
            _numberSegmentsToSend = (int)(Math.Ceiling(Convert.ToDouble(_iFileLength / Convert.ToDouble(UPGRADE_PKT_SIZE))));
            // The segment count is raised so the caller can track progress within this file.
            OnNumberOfModuleFileSegmentsEvent(new NumFilesEventArgs(_numberSegmentsToSend));

            //4 byte file length
            byte[] numBytes = BitConverter.GetBytes(_iFileLength);
            // BitConverter gives little-endian bytes, so the low three bytes are written high byte
            // first. For example, 70000 becomes 0x01, 0x11, 0x70.
            mm_pkt_buf[0] = numBytes[2];   //MSB
            mm_pkt_buf[1] = numBytes[1];   //MIDSB
            mm_pkt_buf[2] = numBytes[0];   //LSB									

            // Netcf 2.0 uses system.convert
            numBytes = null;
            // The segment count is sent as two bytes, high byte first.
            numBytes = BitConverter.GetBytes(_numberSegmentsToSend);
            // For example, 3 segments are sent as 0x00, 0x03.
            mm_pkt_buf[3] = numBytes[1];   //MSB
            mm_pkt_buf[4] = numBytes[0];   //LSB

            //4 byte file date
            // Netcf 2.0 uses system.convert            
            DateTime creationDate = File.GetCreationTime(sfilePath);
            numBytes = null;
            numBytes = BitConverter.GetBytes(creationDate.Year);
            mm_pkt_buf[5] = numBytes[1];   //MSB
            mm_pkt_buf[6] = numBytes[0];   //LSB
            mm_pkt_buf[7] = (byte)creationDate.Month;
            mm_pkt_buf[8] = (byte)creationDate.Day;
            mm_pkt_buf[9] = (byte)creationDate.Hour;
            mm_pkt_buf[10] = (byte)creationDate.Minute;
            mm_pkt_buf[11] = (byte)creationDate.Second;
            mm_pkt_buf[12] = 0x00;
            // The module name is the path from "dev0" onwards, with "dev0" replaced by "dev0:".
            // The path must contain "dev0", or Substring throws.
            string sModuleName = sfilePath.Substring(sfilePath.IndexOf("dev0"), (sfilePath.Length - sfilePath.IndexOf("dev0")));
            // Replace changes every occurrence. For example, "dev0\mod\a.bin" becomes
            // "dev0:\mod\a.bin".
            sModuleName = sModuleName.Replace("dev0", "dev0:");
            OnCurrentFileName(new StringEventArgs(sModuleName));
            numBytes = null;
            numBytes = CommsUtilities.StrToByteArray(sModuleName);
            // The name bytes start at offset 13, after the fixed header fields.
            CommsUtilities.CopyArray(numBytes, 0, mm_pkt_buf, 13, numBytes.Length);
            // The name is zero-terminated. The header length is 13 fixed bytes, plus the name,
            // plus the terminator.
            mm_pkt_buf[13 + numBytes.Length] = 0x00;
            // For example, a 20-byte name gives a header of 13 + 20 + 1 = 34 bytes.
            short sLength = (short)(13 + numBytes.Length + 1);
           
            OnMessageEvent(new MessageEventArgs(DeviceFactory.MessageType.E_DOWNLOADMODULEFILEBEGIN));
            if (!(mm_comms.SendPacket(mm_pkt_buf, sLength, MMPacket.PacketType.PT_DOWNLOAD_FILE, TIMER)))
            {
                SendError();
            }
        }

        /// <summary>
        /// Function to send version history back to the device.
        /// </summary>
        /// <param name="versionHistory"></param>
        protected void SendVersionHistory(DeviceVersionHistory versionHistory)
        {
            // A readable summary of the entry is raised through OnCurrentFileName before the
            // packet is built.
            string packetContents = String.Format("version keyword = {0}, version number = {1}, date = {2}", versionHistory.VersionKeyword, versionHistory.VersionNumber, versionHistory.VersionDateTime.ToString());
            OnCurrentFileName(new StringEventArgs(packetContents));

            // The keyword goes at offset 0 and the version number text at offset 21. The date
            // fields fill offsets 32 to 37, with the year high byte first.
            byte[] temp = CommsUtilities.StrToByteArray(versionHistory.VersionKeyword);
            // The keyword and the number text are copied without a length check, so they must fit
            // before offsets 21 and 32 respectively.
            CommsUtilities.CopyArray(temp, 0, mm_pkt_buf, 0, temp.Length);
            temp = null;
            temp = CommsUtilities.StrToByteArray(versionHistory.VersionNumber.ToString());
            CommsUtilities.CopyArray(temp, 0, mm_pkt_buf, 21, temp.Length);
            mm_pkt_buf[32] = (byte)versionHistory.VersionDateTime.Day;
            mm_pkt_buf[33] = (byte)versionHistory.VersionDateTime.Month;
            temp = null;
            temp = BitConverter.GetBytes(versionHistory.VersionDateTime.Year);
            mm_pkt_buf[34] = temp[1];   //MSB
            mm_pkt_buf[35] = temp[0];   //LSB
            mm_pkt_buf[36] = (byte)versionHistory.VersionDateTime.Hour;
            mm_pkt_buf[37] = (byte)versionHistory.VersionDateTime.Minute;

            // The packet has a fixed length of 38 bytes.
            if (!(mm_comms.SendPacket(mm_pkt_buf, 38, MMPacket.PacketType.PT_VERSION_HISTORY, TIMER)))
            {
                SendError();
            }
        }

        /// <summary>
        /// Function to locate the device using the given port.
        /// </summary>
        /// <param name="port"></param>
        /// <param name="baud"></param>
        /// <returns></returns>
        public override bool FindDevice(string port, int baud)
        {
            try
            {
                // Any earlier device is dropped, so a search that finds nothing returns false.
                if (m_mmDevice != null)
                {
                    m_mmDevice = null;

                }

                m_port = port;
                m_baudrate = baud;
                // Setting the value through the property resets the shared serial number to -1.
                GetSerialNumber = -1;
                // FindDevice blocks until the detection work signals autoEvent. A device that
                // answers otherwise than expected leaves some paths without a Set, so the wait
                // ends after FIND_TIMEOUT with whatever was found by then.
                System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(IsConnected), autoEvent);
                // Wait for the worker item to finish
                autoEvent.WaitOne(FIND_TIMEOUT);
            }
            catch
            {
                SendError();
                
            }

            // Success is judged only by whether detection stored a device object before the wait
            // ended.
            if (m_mmDevice != null)
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Function to use as a callback for the thread pool.
        /// </summary>
        /// <param name="stateInfo"></param>
        private void IsConnected(object stateInfo)
        {
            try
            {
                // The event is stored so that GetMMUnitInfo, which runs on a later completion, can
                // release FindDevice.
                m_stateInfo = stateInfo;

                // The state is set before sending, because the completion event for the send is
                // routed by mm_state.
                mm_state = FenvoRo.FenvoRo_State.MM_GET_INFO;
                if (mm_comms.OpenCommsPort(m_port, m_baudrate))
                {
                    //clear buffer of garbage before trying to send
                    if (mm_comms.ClearBuffer())
                    {
                        // A failed send releases FindDevice straight away, with no device.
                        if (!(mm_comms.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_INFO, SEARCH_TIMER)))
                        {
                            if (m_mmDevice != null)
                            {
                                m_mmDevice = null;
                            }

                            mm_state = FenvoRo.FenvoRo_State.MM_IDLE;
                            mm_comms.CloseCommsPort();
                            ((AutoResetEvent)m_stateInfo).Set();
                        }
                    }
                }
                else
                {
                    // If the port cannot be opened, FindDevice is released at once, with no
                    // device.
                    mm_state = FenvoRo.FenvoRo_State.MM_IDLE;
                    mm_comms.CloseCommsPort();
                    ((AutoResetEvent)m_stateInfo).Set();
                }
            }
            catch 
            {
                mm_state = FenvoRo.FenvoRo_State.MM_IDLE;
                mm_comms.CloseCommsPort();
                ((AutoResetEvent)m_stateInfo).Set();
            }
        }

        /// <summary>
        /// Function to display the information being recieved from the device.
        /// </summary>
        /// <param name="type"></param>
        private void GetMMUnitInfo(Comms.CommsMessageType type)
        {
            try
            {
                switch (type)
                {
                    case Comms.CommsMessageType.COMMS_TX_DONE:
                        // During detection the reply is awaited with only SEARCH_TIMER.
                        mm_comms.GetPacket(mm_pkt_buf, SEARCH_TIMER);
                        break;

                    case Comms.CommsMessageType.COMMS_RX_DONE:
                        if (mm_comms.PktType == MMPacket.PacketType.PT_ACK_UNIT_INFO)
                        {
                            mm_comms.SendAck();
                            // The whole buffer is turned into text and matched with Contains, so a
                            // model name anywhere in it is found.
                            string deviceVersion = CommsUtilities.ConvertToString(mm_pkt_buf, 0, mm_pkt_buf.Length);

                            // The order of these checks matters. The mk8 names contain "MicroLab"
                            // or "MicroLoop", so they must be tested before the shorter names.
                            if (deviceVersion.Contains(MICROLABMK8))
                            {
                                // FenvoRoMk8 serves both mk8 types. CreateDeviceObject tells it
                                // which one it is.
                                m_mmDevice = new FenvoRoMk8();
                                m_mmDevice.CreateDeviceObject(DeviceFactory.EDeviceType.DT_MICROLAB_MK8);
                                //Get device details and send event to update controller
                                DeviceEventArgs arguments = null;
                                try
                                {

                                    // The version is parsed from the first 'V' onwards, for
                                    // example "V2.40" gives 2.4. A reply without 'V' throws
                                    // ArgumentOutOfRangeException and falls back to empty details.
                                    m_deviceVersion = Double.Parse((deviceVersion.Substring(deviceVersion.IndexOf('V'))).TrimStart('V'), NumberFormatInfo.InvariantInfo);
                                    arguments = new DeviceEventArgs(m_mmDevice.DeviceDetails(deviceVersion.Substring(deviceVersion.IndexOf('V'))));
                                }
                                catch (ArgumentOutOfRangeException)
                                {
                                    arguments = new DeviceEventArgs(m_mmDevice.DeviceDetails(string.Empty));
                                }
                                OnDeviceEvent(arguments);
                                // m_deviceType is taken from the event arguments built by
                                // DeviceDetails, not from the branch chosen.
                                m_deviceType = arguments.DeviceType;
                                // The mk8 and Pulse Trace 2 branches do not signal autoEvent here.
                                // They go on to request the serial number and leave that signal to
                                // the serial-number state.
                                mm_state = FenvoRo_State.MM_PROCESS_SERIAL_NUMBER;
                                //send dummy packet to get the serial number
                                if (!(mm_comms.SendPacket(null, 0, PT_SERIALNO, TIMER)))
                                {
                                    SendError();
                                }
                                // This break leaves the switch before the close and Set below. The
                                // port stays open for the serial-number exchange.
                                break;

                            }
                            else if (deviceVersion.Contains(MICROLOOPMK8))
                            {
                                m_mmDevice = new FenvoRoMk8();
                                m_mmDevice.CreateDeviceObject(DeviceFactory.EDeviceType.DT_MICROLOOP_MK8);
                                //Get device details and send event to update controller
                                DeviceEventArgs arguments = null;
                                try
                                {

                                    m_deviceVersion = Double.Parse((deviceVersion.Substring(deviceVersion.IndexOf('V'))).TrimStart('V'), NumberFormatInfo.InvariantInfo);
                                    arguments = new DeviceEventArgs(m_mmDevice.DeviceDetails(deviceVersion.Substring(deviceVersion.IndexOf('V'))));
                                }
                                catch (ArgumentOutOfRangeException)
                                {
                                    arguments = new DeviceEventArgs(m_mmDevice.DeviceDetails(string.Empty));
                                }
                                OnDeviceEvent(arguments);
                                m_deviceType = arguments.DeviceType;
                                mm_state = FenvoRo_State.MM_PROCESS_SERIAL_NUMBER;
                                //send dummy packet to get the serial number
                                if (!(mm_comms.SendPacket(null, 0, PT_SERIALNO, TIMER)))
                                {
                                    SendError();
                                }
                                break;

                            }
                            else if (deviceVersion.Contains(MICROLABMK8_PCA2))
                            {
                                // MICROLABMK8_PCA2 selects MMPulseTrace2 with the DT_PULSE_TRACE_2
                                // type, and detection continues through the serial-number
                                // exchange.
                                m_mmDevice = new MMPulseTrace2();
                                m_mmDevice.CreateDeviceObject(DeviceFactory.EDeviceType.DT_PULSE_TRACE_2);
                                //Get device details and send event to update controller
                                DeviceEventArgs arguments = null;
                                try
                                {

                                    m_deviceVersion = Double.Parse((deviceVersion.Substring(deviceVersion.IndexOf('V'))).TrimStart('V'), NumberFormatInfo.InvariantInfo);
                                    arguments = new DeviceEventArgs(m_mmDevice.DeviceDetails(deviceVersion.Substring(deviceVersion.IndexOf('V'))));
                                }
                                catch (ArgumentOutOfRangeException)
                                {
                                    arguments = new DeviceEventArgs(m_mmDevice.DeviceDetails(string.Empty));
                                }
                                OnDeviceEvent(arguments);
                                m_deviceType = arguments.DeviceType;
                                mm_state = FenvoRo_State.MM_PROCESS_SERIAL_NUMBER;
                                //send dummy packet to get the serial number
                                if (!(mm_comms.SendPacket(null, 0, PT_SERIALNO, TIMER)))
                                {
                                    SendError();
                                }
                                break;

                            }
                            else if (deviceVersion.Contains(PULSE_TRACE_1000))
                            {
                                // The remaining models only create their object here. The shared
                                // code after the chain builds their details and ends detection at
                                // once.
                                m_mmDevice = new MMPulseTrace1000();
                            }
                            else if (deviceVersion.Contains(MICROLOOP))
                            {
                                m_mmDevice = new MicroLoopMk6();
                            }
                            else if (deviceVersion.Contains(MICROLAB))
                            {
                                m_mmDevice = new MicroLabMk6();
                            }
                            else if (deviceVersion.Contains(MICRODL))
                            {
                                m_mmDevice = new MicroDL();
                            }
                            else if (deviceVersion.Contains(SUPERSPIRO))
                            {
                                m_mmDevice = new MMSuperSpiroMk2();
                            }
                            else if (deviceVersion.Contains(MICROGP))
                            {
                                m_mmDevice = new MicroGP();
                            }
                            else if (deviceVersion.Contains(MICROPLUS))
                            {
                                m_mmDevice = new MicroPlus();
                            }
                            else if (deviceVersion.Contains(SPIROUSB))
                            {
                                // Only a reply containing "Version 1" selects the first SpiroUSB
                                // class. Every other SpiroUSB reply is treated as the second
                                // model.
                                if (deviceVersion.Contains("Version 1"))
                                {
                                    m_mmDevice = new MMSpiroUSB();
                                }
                                else
                                {
                                    m_mmDevice = new MMSpiroUSB2();
                                }
                            }
                            if (m_mmDevice != null)
                            {
                                //Get device details and send event to update controller
                                DeviceEventArgs arguments = null;
                                try
                                {
                                    // The version is taken from the first 'V', or from the first
                                    // 'v' if there is no uppercase one.
                                    arguments = new DeviceEventArgs(m_mmDevice.DeviceDetails(deviceVersion.Substring(deviceVersion.IndexOf('V') == -1 ? deviceVersion.IndexOf('v') : deviceVersion.IndexOf('V'))));
                                }
                                catch (ArgumentOutOfRangeException)
                                {
                                    arguments = new DeviceEventArgs(m_mmDevice.DeviceDetails(string.Empty));
                                }
                                OnDeviceEvent(arguments);
                                m_deviceType = arguments.DeviceType;
                            }

                            // For these models the port is closed and FindDevice is released here,
                            // and no serial number is requested.
                            mm_state = FenvoRo_State.MM_IDLE;
                            mm_comms.CloseCommsPort();
                            ((AutoResetEvent)m_stateInfo).Set();
                            break;
                        }
                        // This is reached when the reply was not PT_ACK_UNIT_INFO. The search ends
                        // with no device stored by this path.
                        mm_state = FenvoRo_State.MM_IDLE;
                        mm_comms.CloseCommsPort();
                        ((AutoResetEvent)m_stateInfo).Set();
                        break;

                    case Comms.CommsMessageType.COMMS_TX_TIMEOUT:
                    case Comms.CommsMessageType.COMMS_TX_ERROR:
                    case Comms.CommsMessageType.COMMS_TX_ABORT:
                    case Comms.CommsMessageType.COMMS_RX_TIMEOUT:
                    case Comms.CommsMessageType.COMMS_RX_ERROR:
                    case Comms.CommsMessageType.COMMS_RX_ABORT:
                        // Failures release FindDevice without raising an error, so a search on a
                        // port with no device ends quietly after the short timeout.
                        mm_state = FenvoRo_State.MM_IDLE;
                        mm_comms.CloseCommsPort();
                        ((AutoResetEvent)m_stateInfo).Set();
                        break;
                    default:
                        SendError();
                        break;
                }
            }
            catch
            {
                // Any exception during detection clears the device, so FindDevice returns false.
                // The wait is still released.
                m_mmDevice = null;
                // The catch also releases the wait, so an exception does not hold FindDevice until
                // FIND_TIMEOUT.
                mm_state = FenvoRo_State.MM_IDLE;
                mm_comms.CloseCommsPort();
                ((AutoResetEvent)m_stateInfo).Set();
            }
        }

        /// <summary>
        /// Function to allow auto mode functionality to have no boundaries.
        /// </summary>
        /// <param name="deviceName">Device required.</param>
        /// <param name="port">COM port.</param>
        /// <param name="baud">Baudrate.</param>
        /// <returns>True if device found, otherwise false.</returns>
        internal override bool SetDeviceManually(string deviceName, string port, int baud)
        {
            // The port settings are stored so that later calls can open the port without a
            // detection pass.
            m_port = port;
            m_baudrate = baud;
            DeviceEventArgs arg = null;
            // The mk8 names and Pulse Trace 2 are matched exactly. They are tested before the
            // substring matches, which would also accept them.
            if (deviceName.ToLower().Equals(MICROLABMK8.ToLower()))
            {
                m_mmDevice = new FenvoRoMk8();
                m_mmDevice.CreateDeviceObject(DeviceFactory.EDeviceType.DT_MICROLAB_MK8);
            }
            else if (deviceName.ToLower().Equals(MICROLOOPMK8.ToLower()))
            {
                m_mmDevice = new FenvoRoMk8();
                m_mmDevice.CreateDeviceObject(DeviceFactory.EDeviceType.DT_MICROLOOP_MK8);
            }
            else if (deviceName.ToLower().Equals(PULSE_TRACE_2.ToLower()))
            {
                m_mmDevice = new MMPulseTrace2();
                m_mmDevice.CreateDeviceObject(DeviceFactory.EDeviceType.DT_PULSE_TRACE_2);
            }
            else if (deviceName.ToLower().Contains(MICROLOOP.ToLower()))
            {
                // The substring matches ignore case and are tried in this order. The first hit
                // wins.
                m_mmDevice = new MicroLoopMk6();
            }
            else if (deviceName.ToLower().Contains(MICROLAB.ToLower()))
            {
                m_mmDevice = new MicroLabMk6();
            }
            else if (deviceName.ToLower().Contains(SUPERSPIRO.ToLower()))
            {
                m_mmDevice = new MMSuperSpiroMk2();
            }
            else if (deviceName.ToLower().Contains(SPIROUSB.ToLower()))
            {
                // Any SPIROUSB name selects MMSpiroUSB2 here. MMSpiroUSB is created only by
                // detection.
                m_mmDevice = new MMSpiroUSB2();
            }
            else if (deviceName.ToLower().Contains(PULSE_TRACE_1000.ToLower()))
            {
                m_mmDevice = new MMPulseTrace1000();
            }

            if (m_mmDevice != null)
            {
                try
                {
                    // Without a version reply from the device, the details are built from the
                    // string "0".
                    arg = new DeviceEventArgs(m_mmDevice.DeviceDetails("0"));
                }
                catch (ArgumentOutOfRangeException)
                {
                    arg = new DeviceEventArgs(m_mmDevice.DeviceDetails(string.Empty));
                }
                OnDeviceEvent(arg);
                m_deviceType = arg.DeviceType;
                // true means a device object exists and its details have been raised.
                return true;
            }
            return false;
        }
		
        /// <summary>
        /// The base class returns null. Subclasses supply the details array that DeviceEventArgs is
        /// built from.
        /// </summary>
        public virtual object[] DeviceDetails(string firmwareVersion)
        {
            object[] dets = null;
            return dets;
        }

        /// <summary>
        /// This is empty here. FenvoRoMk8 and MMPulseTrace2 are told their type through it right
        /// after creation.
        /// </summary>
        public virtual void CreateDeviceObject(DeviceFactory.EDeviceType deviceType)
        {
        }

        /// <summary>
        /// This is empty in this class. Subclasses override it for their own packet sequence.
        /// </summary>
        public virtual void ProcessOpenBitmap(Comms.CommsMessageType type)
        {
        }

        /// <summary>
        /// This forwards to the detected device object when one exists, and otherwise does nothing.
        /// ProcessSerialNumber and GetClock below follow the same pattern.
        /// </summary>
        public virtual void ProcessCloseBitmap(Comms.CommsMessageType type)
        {
            if (m_mmDevice != null)
            {
                m_mmDevice.ProcessCloseBitmap(type);
            }
        }

        public virtual void ProcessSerialNumber(Comms.CommsMessageType type)
        {
            if (m_mmDevice != null)
            {
                m_mmDevice.ProcessSerialNumber(type);
            }
        }

        public virtual void GetClock(Comms.CommsMessageType type)
        {
            if (m_mmDevice != null)
            {
                m_mmDevice.GetClock(type);
            }
        }

        /// <summary>
        /// These handlers are empty in this class. States that route to them do nothing unless a
        /// subclass overrides the method.
        /// </summary>
        public virtual void GetInstalledModules(Comms.CommsMessageType type)
        {
        }

        public virtual void ProcessOpenTDLBitmap(Comms.CommsMessageType type)
        {
        }

        public virtual void ProcessDataVersion(Comms.CommsMessageType type)
        {

        }

        public virtual void ProcessAddTodayListItem(Comms.CommsMessageType type)
        {

        }

        public virtual void ProcessCreatePatient(Comms.CommsMessageType type)
        {

        }

        public virtual void ProcessCloseTDLBitmap(Comms.CommsMessageType type)
        {

        }

        virtual public void LiveDataVersion(Comms.CommsMessageType type)
        {
        }

        /// <summary>
        /// The cancel path in PacketEventHandlers calls this before SendUploadCancel. It is empty
        /// here.
        /// </summary>
        virtual public void EndMl8()
        {
        }

        /// <summary>
        /// Function to use when we require syncing with the clock.
        /// </summary>
        /// <param name="port">COM port.</param>
        /// <param name="baud">Baudrate.</param>
        public override void SynchroniseClock(string port, int baud)
        {
            // Clock synchronisation is done only by the detected device object. With none stored,
            // the call does nothing.
            if (m_mmDevice != null)
            {
                m_mmDevice.SynchroniseClock(port, baud);
            }
        }

        /// <summary>
        /// These upgrade-stage handlers are empty in this class. Their states are used only by
        /// subclasses that override them.
        /// </summary>
        virtual internal void HandleWaitBitmap(Comms.CommsMessageType type)
        {
        }

        virtual internal void FinishDownload(Comms.CommsMessageType type)
        {
        }

        virtual internal void DeleteProgram(Comms.CommsMessageType type)
        {
        }

        virtual internal void ProgramLine(Comms.CommsMessageType type)
        {
        }

        virtual internal void StartUpgrade(Comms.CommsMessageType type)
        {
        }

        virtual internal void GetTemperature(Comms.CommsMessageType type)
        {
        }

        virtual internal void GetCalibration(Comms.CommsMessageType type)
        {
        }
        #endregion
    }
}
