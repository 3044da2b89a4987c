/*
 * Parses XML packets sent by a device into patient, exam and spirometry trial objects, and also
 * reads packet header values and acknowledgement text. XmlPacketInfo scans a packet with its own
 * local reader for the TPC, PC and FID attributes and the acknowledgement. XmlPacketReader creates
 * the shared reader and hands each answer element to a parser for system info, the patient list or
 * the tests answer. Those parsers, and the ones they call, all advance that same forward-only
 * reader, so each one relies on where the previous one stopped. Data is gathered in reusable
 * working objects and stored as clones: trials go into the working exam, kept exams go into the
 * working patient, and list entries go into patientData. State carries over between packets until
 * it is overwritten or reset with ClearAllPatients.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Globalization;

namespace Device
{
    /// <summary>
    /// This class reads the device XML definition.
    /// </summary>
    class FsXmlReader
    {
        #region Device XML Constants

        #region Packet
        /// <summary>
        /// The constants in this block are compared with reader.Name or reader.LocalName using
        /// ordinal, case-sensitive string comparison. If the device changes the spelling or letter
        /// case of a name, the matching case simply stops running, and no error is raised.
        /// </summary>
        private const string PACKET = "Packet";
        private const string TRANS = "Trans";
        private const string SESSION = "Session";
        private const string PACKET_ACK = "PacketAck";
        #endregion

        #region Answers
        /// <summary>
        /// These are the answer element names that XmlPacketReader dispatches on. The system info,
        /// patient list and tests answers each start their own parser, and EndTransferAnswer is
        /// checked only for its Result attribute.
        /// </summary>
        private const string GET_SYSTEM_INFO_ANS = "GetSystemInfoAnswer";
        private const string GET_PATIENT_LIST_ANS = "GetPatientListAnswer";
        private const string GET_TESTS_ANS = "GetTestsAnswer";
        private const string END_TRANSFER_ANS = "EndTransferAnswer";
        #endregion
     
        #region Packet Attributes
        /// <summary>
        /// These are attribute names on the Packet and PacketAck elements. XmlPacketInfo compares
        /// them with LocalName, while ParsePacket compares them with Name, which includes any
        /// namespace prefix.
        /// </summary>
        private const string PACKET_TPC = "TPC";
        private const string PACKET_PC = "PC";
        private const string PACKET_FID = "FID";
        private const string SUM_TYPE = "SumType";
        private const string SUM_VALUE = "SumValue";
        #endregion

        #region SystemInfo
        /// <summary>
        /// SystemInfo is an element inside the system info answer. The other three names are its
        /// attributes, which are copied into DeviceID, SerialNo and SoftwareRelease.
        /// </summary>
        private const string SYSTEM_INFO = "SystemInfo";
        private const string DEVICE_ID = "DeviceIdentification";
        private const string SERIAL_NUMBER = "SerialNumber";
        private const string SOFTWARE_RELEASE = "SoftwareRelease";
        #endregion

        #region PatientList
        /// <summary>
        /// Entry is the element that stands for one patient in the patient list answer.
        /// </summary>
        private const string ENTRY = "Entry";

        /// <summary>
        /// These attributes are read by ParsePatient, which handles both Entry elements and the
        /// Patient element inside the tests answer, so the same names apply in both places.
        /// </summary>
        private const string PATIENT_ID = "PatientID";
        private const string LAST_NAME = "Lastname";
        private const string FIRST_NAME = "Firstname";
        private const string GENDER = "Gender";
        private const string HEIGHT = "Height";
        private const string WEIGHT = "Weight";
        private const string ETHNIC = "Ethnic";
        private const string DATE_OF_BIRTH = "DateOfBirth";
        private const string PACEMAKER = "Pacemaker";
        #endregion

        #region Tests
        /// <summary>
        /// Patient, Test and SpiroTest are the elements that ParseTestsAnswer reacts to. The names
        /// below them are attributes of Test or SpiroTest, read by ParseTestAttributes.
        /// </summary>
        private const string PATIENT = "Patient";
        private const string TEST = "Test";
        private const string SPIRO_TEST = "SpiroTest";

        private const string MEASUREMENT_TYPE = "MeasurementType";
        private const string SPIRO_TEST_TYPE = "SpiroTestType";
        private const string TEST_TYPE = "TestType";
        private const string TEST_ID = "TestID";
        private const string PRE_TEST_ID = "PreTestID";
        private const string BTPS_CORR_IN = "BTPS_Corr_IN";
        private const string BTPS_CORR_EX = "BTPS_Corr_EX";
        private const string CORR_IN = "Corr_IN";
        private const string CORR_EX = "Corr_EX";
        private const string CALIB_DATE_TIME = "CalibrationDateTime";
        private const string AMBIENT_DATE_TIME = "AmbientDateTime";
        private const string TEMPERATURE = "Temperature";
        private const string AIR_PRESSURE = "AirPressure";
        private const string HUMIDITY = "Humidity";
        private const string CALIB_VOLUME = "CalibrationVolume";

        private const string MEDICATION = "Medication";
        private const string MED_QUALITY = "Med_Quantity";
        private const string MED_UNIT = "Med_Unit";
        private const string INTERPRETATION_MODULE = "InterpretationModule";
        private const string INTERPRETATION_TEXT = "InterpretationText";

        /// <summary>
        /// TEST_WEIGHT and TEST_HEIGHT have the same text as WEIGHT and HEIGHT. They do not clash
        /// because patient and exam attributes are matched in separate switch statements. The two
        /// sets are converted differently, though.
        /// </summary>
        private const string TEST_WEIGHT = "Weight";
        private const string TEST_HEIGHT = "Height";
        private const string AGE = "Age";
        private const string TECHNICIAN = "Technician";
        private const string ORDERING_PHYSICIAN = "OrderingPhysician";

        /// <summary>
        /// Spirometry is the element for one trial, and the names after it are its attributes,
        /// handled by ParseSpiroAttributes. An attribute with no case in that switch is skipped
        /// without error.
        /// </summary>
        private const string SPIROMETRY = "Spirometry";
        private const string MEASUREMENT_NUM = "MeasurementNumber";
        private const string IS_BEST = "IsBest";
        private const string ATS_ERROR = "ATS_Error";
        private const string DATE_TIME = "DateTime";
        private const string FVC = "FVC";
        private const string FEV05 = "FEV05";
        private const string FEV1 = "FEV1";
        private const string FEV2 = "FEV2";
        private const string FEV3 = "FEV3";
        private const string FEV6 = "FEV6";
        private const string PEF = "PEF";
        private const string MEF25 = "MEF25";
        private const string MEF50 = "MEF50";
        private const string MEF75 = "MEF75";
        private const string MMEF = "MMEF";
        private const string PIF = "PIF";
        private const string FIV1 = "FIV1";
        private const string FIV05 = "FIV05";
        private const string MIF50 = "MIF50";
        private const string FVCIN = "FVCIN";
        private const string FEV1_FVC = "FEV1_FVC";
        private const string FEV3_FVC = "FEV3_FVC";
        private const string FEV1_FEV6 = "FEV1_FEV6";
        private const string FEV1_FIV1 = "FEV1_FIV1";
        private const string FEV05_FIV05 = "FEV05_FIV05";
        private const string FIV1_FVCIN = "FIV1_FVCIN";
        private const string VCMAX = "VCMAX";
        private const string FEVPEF = "FEVPEF";
        private const string FETPEF = "FETPEF";
        private const string FEVPIF = "FEVPIF";
        private const string VBEEX = "VBEEX";
        private const string VBEIN = "VBEIN";
        private const string VBE_FVC = "VBE_FVC";
        private const string VBEIN_FVCIN = "VBEIN_FVCIN";
        private const string FEV1x30 = "FEV1x30";
        private const string FEV1_VCIN = "FEV1_VCIN";
        private const string FEV1_VCEX = "FEV1_VCEX";
        private const string FEV1_VCMAX = "FEV1_VCMAX";
        private const string FIV1_VCMAX = "FIV1_VCMAX";
        private const string MEF50_FVC = "MEF50_FVC";
        private const string T25_50 = "T25_50";
        private const string MEF50_MIF50 = "MEF50_MIF50";
        private const string PLATEAU1s = "PLATEAU1s";
        private const string PLATEAU05s = "PLATEAU05s";
        private const string ERS_Error = "ERS_Error";
        private const string IRV = "IRV";
        private const string ERV = "ERV";
        private const string IC = "IC";
        private const string VT = "VT";
        private const string BF = "BF";
        private const string FET = "FET";
        private const string TI = "TI";
        private const string TE = "TE";
        private const string MV = "MV";
        private const string VCEX = "VCEX";
        private const string VCIN = "VCIN";
        private const string TTOT = "TTOT";
        private const string TBEEX = "TBEEX";
        private const string TBEIN = "TBEIN";
        private const string TI_TE = "TI_TE";
        private const string TE_TTOT = "TE_TTOT";
        private const string TI_TTOT = "TI_TTOT";
        private const string VT_TE = "VT_TE";
        private const string VT_TI = "VT_TI";
        private const string QC_OK = "QC_OK";
        private const string T_INDEX = "T_INDEX";
        private const string VERSION = "VERSION";
        private const string TRIAL = "TRIAL";
        private const string FRC = "FRC";
        private const string dFRC = "dFRC";
        private const string dVT = "dVT";
        private const string MAXEXVOL = "MAXEXVOL";
        private const string SVC_START_REF = "SVCStartRef";
        private const string MMEF6 = "MMEF6";
        private const string SVC_MET = "SVC_MET";
        private const string MVV = "MVV";
        private const string EMF_MVV = "EMF_MVV";
        private const string MAXINVOL = "MAXINVOL";
        private const string SVC_END_REF = "SVCEndRef";
        private const string T_MVV = "T_MVV";
        private const string EATS_ERROR = "EATS_Error";
        private const string TRAFFIC_PEF = "TRAFFIC_PEF";
        private const string TRAFFIC_FVC = "TRAFFIC_FVC";
        private const string TRAFFIC_FEV1 = "TRAFFIC_FEV1";
        private const string FETPIF = "FETPIF";

        /// <summary>
        /// SpiroTrack and its attributes describe one curve of a trial. The Data attribute carries
        /// the whole point string.
        /// </summary>
        private const string SPIRO_TRACK = "SpiroTrack";
        private const string TYPE = "Type";
        private const string UNIT = "Unit";
        private const string DATA_FORMAT = "DataFormat";
        private const string DATA = "Data";

        /// <summary>
        /// ParseTests recognises the first three of these elements but does nothing with them.
        /// SpirometryMeasurement is read by ParseSpirometry, but only for its Type attribute.
        /// </summary>
        private const string PREDICTED_VALUES = "PredictedValues";
        private const string SPIRO_TEST_CONFIG = "SpiroTestConfig";
        private const string SPIROMETRY_MEASUREMENT = "SpirometryMeasurement";
        private const string TEST_CONFIG = "TestConfig";
        #endregion

        #endregion

        #region Declarations
        /// <summary>
        /// These working objects are filled in place and cloned when stored, so they are shared
        /// across all the packets this reader parses.
        /// </summary>
        public PatientData m_patient = new PatientData();
        /// <summary>
        /// This is the working trial. ParseSpiroAttributes, ParseSpiroTrackAttributes, SetDateTime
        /// and FillGraphData fill it, and ParseTests clones it into the exam and then empties it.
        /// </summary>
        private TestData   m_testData = new TestData();
        /// <summary>
        /// This is the working exam. ParseTestAttributes and SetDateTime fill it and ParseTests
        /// adds trials to it. ParseTestsAnswer clones it into the patient and then resets it.
        /// </summary>
        private ExamData   m_exam = new ExamData();
        /// <summary>
        /// This holds the curve point lists and track settings for the trial being read.
        /// FillGraphData turns them into the trial's curves and then empties the lists.
        /// </summary>
        private FlowScreenFormatData m_formatData = new FlowScreenFormatData();
        /// <summary>
        /// This list receives one cloned PatientData for each Entry element. Nothing in this class
        /// removes items, so entries from earlier packets remain until the caller empties the list.
        /// </summary>
        public ArrayList patientData = new ArrayList();

        /// <summary>
        /// The reader is shared by all Parse methods. Each one moves it forward, so they must be
        /// called in document order.
        /// </summary>
        private XmlReader reader;
        /// <summary>
        /// This is the test title from the most recent TestType or SpiroTestType attribute. It is
        /// not reset between tests, so a Test without either attribute copies the previous title
        /// onto its trials.
        /// </summary>
        private string m_title;
        /// <summary>
        /// This holds the last trial time read, and the best trial uses it to set the exam time.
        /// </summary>
        private string m_dateTime;
        #endregion

        #region Imports

        /// <summary>
        /// TPC, PC and FID are set by XmlPacketInfo and by ParsePacket. They keep the values from
        /// the last packet that carried them, because a packet without these attributes does not
        /// clear them.
        /// </summary>
        private string m_TPC;
        public string TPC
        {
            get { return m_TPC; }
            set { m_TPC = value; }
        }
        private string m_PC;
        public string PC
        {
            get { return m_PC; }
            set { m_PC = value; }
        }
        private string m_FID;
        public string FID
        {
            get { return m_FID; }
            set { m_FID = value; }
        }
        /// <summary>
        /// DeviceID, SerialNo and SoftwareRelease are filled only from SystemInfo attributes, and
        /// they keep their values across packets that do not carry them.
        /// </summary>
        private string m_DeviceID;
        public string DeviceID
        {
            get { return m_DeviceID; }
            set { m_DeviceID = value; }
        }
        private string m_SerialNo;
        public string SerialNo
        {
            get { return m_SerialNo; }
            set { m_SerialNo = value; }
        }
        private string m_SoftwareRelease;
        public string SoftwareRelease
        {
            get { return m_SoftwareRelease; }
            set { m_SoftwareRelease = value; }
        }
        /// <summary>
        /// m_ack is set only by XmlPacketInfo. It holds the last text node found after a PacketAck
        /// element.
        /// </summary>
        private string m_ack;
        public string Ack
        {
            get { return m_ack; }
            set { m_ack = value; }
        }
        /// <summary>
        /// Result has no setter. It changes only when XmlPacketReader finds a Result attribute on
        /// EndTransferAnswer; otherwise it keeps its earlier value, which starts at 0.
        /// </summary>
        private int m_result;
        public int Result
        {
            get { return m_result; }
        }
        #endregion

        #region XmlPacketInfo

        /// <summary>
        /// Reads only packet header data and the acknowledgement text. It uses its own local reader
        /// rather than the shared one, so calling it does not disturb the position XmlPacketReader
        /// works with, and it can be run on the same string before or after that method.
        /// </summary>
        public void XmlPacketInfo(string xmlData)
        {
            // The string is wrapped in a StringReader, so the whole packet must already be in
            // memory before this method is called.
            XmlReader docReader = XmlReader.Create(new StringReader(xmlData));

            try
            {
                while (docReader.Read())
                {
                    // TPC, PC and FID are taken from either PacketAck or Packet, depending on
                    // which element appears.
                    if (docReader.Name == PACKET_ACK)
                    {
                        // The name test matches both the start tag and the end tag of PacketAck.
                        // Only a start tag can carry attributes, so the attribute loop does real
                        // work once for each PacketAck start.
                        if (docReader.HasAttributes)
                        {
                            int attrCount = docReader.AttributeCount;
                            for (int i = 0; i < attrCount; i++)
                            {
                                // MoveToAttribute(i) selects an attribute by position. LocalName
                                // drops any namespace prefix, so a prefixed TPC attribute still
                                // matches here.
                                docReader.MoveToAttribute(i);
                                if (docReader.LocalName == PACKET_TPC)
                                    TPC = docReader.Value;
                                else if (docReader.LocalName == PACKET_PC)
                                    PC = docReader.Value;
                                else if (docReader.LocalName == PACKET_FID)
                                    FID = docReader.Value;
                            }
                        }

                        // After PacketAck, the rest of the document is read, and the last text
                        // node found becomes the acknowledgement.
                        while (docReader.Read())
                        {
                            switch (docReader.NodeType)
                            {
                                // Only text nodes count here. Whitespace, CDATA and element nodes
                                // are passed over, and each new text node replaces the value
                                // stored before it.
                                case XmlNodeType.Text:
                                    m_ack = docReader.Value;
                                    break;
                            }
                        }
                    }

                    // Once the inner loop has reached the end of the document, this test is true
                    // and the next outer Read returns false. As a result, a Packet element is
                    // handled only when it comes before PacketAck.
                    if (docReader.Name != PACKET)
                        continue;

                    // If both Packet and PacketAck carry TPC, PC or FID, the element read later
                    // wins.
                    if (docReader.HasAttributes)
                    {
                        int attrCount = docReader.AttributeCount;
                        for (int i = 0; i < attrCount; i++)
                        {
                            docReader.MoveToAttribute(i);
                            if (docReader.LocalName == PACKET_TPC)
                                TPC = docReader.Value;
                            else if (docReader.LocalName == PACKET_PC)
                                PC = docReader.Value;
                            else if (docReader.LocalName == PACKET_FID)
                                FID = docReader.Value;
                        }
                    }
                }
            }
            catch (XmlException xmlEx)
            {
                // A malformed packet only ends parsing early. Any values already read stay set.
                xmlEx.ToString();
            }
        }
        #endregion

        #region XmlPacketReader
        /// <summary>
        /// Parses one whole packet. It replaces the shared reader with a new one over xmlData, then
        /// walks the nodes and hands each recognised answer element to its parser. Results go into
        /// the properties, patientData and the working objects. Exceptions thrown by the parsers
        /// are not caught here, and anything stored before the exception stays in place.
        /// </summary>
        public void XmlPacketReader(string xmlData)
        {
            string nodeText = null;
            // The reader is stored in a field so that every Parse method can advance the same
            // position without it being passed along.
            reader = XmlReader.Create(new StringReader(xmlData));

            nodeText = reader.Value;

            string currElement = null;
            // Each pass advances one node. After a parser returns, this Read continues from the
            // node where that parser stopped, not from the element that started it.
            while (reader.Read())
            {
                // The end-transfer Result attribute is read as an integer. A value that is not an
                // integer throws XmlException, and it is not caught here.
                if (reader.Name.Equals(END_TRANSFER_ANS) && reader.HasAttributes)
                {
                    int attrCount = reader.AttributeCount;
                    for (int i = 0; i < attrCount; i++)
                    {
                        reader.MoveToAttribute(i);
                        // Name is compared here rather than LocalName, so a Result attribute with
                        // a prefix is not read.
                        if (reader.Name.Equals("Result"))
                            m_result = reader.ReadContentAsInt();
                    }
                }
                else if (reader.NodeType == XmlNodeType.Element)
                {
                    // Empty elements are skipped, so an answer written as a self-closing element
                    // is never parsed. The Packet attributes only come through ParsePacket, so a
                    // self-closing Packet is ignored.
                    if (reader.IsEmptyElement)
                        continue;
                    else if (reader.NodeType == XmlNodeType.EndElement)
                        continue;
                    else
                    {
                        currElement = reader.Name;
                        // Each parser moves the shared reader forward. When it returns, the outer
                        // loop resumes from where that parser stopped.
                        switch (currElement)
                        {
                            // ParsePacket only reads attributes and leaves the reader on the last
                            // one. The next Read therefore enters Packet's content, so the answer
                            // elements inside Packet are still reached by this loop.
                            case PACKET: ParsePacket(); break;
                            case GET_SYSTEM_INFO_ANS: ParseSystemInfo(); break;
                            // ParsePatientList and ParseTestsAnswer do not stop at their own end
                            // tag; they read to the end of the document. When either one returns,
                            // this loop also ends.
                            case GET_PATIENT_LIST_ANS: ParsePatientList(); break;
                            case GET_TESTS_ANS: ParseTestsAnswer(); break;
                        }
                    }
                }
            }
        }
        #endregion

        #region ParsePacket
        /// <summary>
        /// Reads the Packet element's attributes into TPC, PC and FID without moving past the
        /// element. SumType and SumValue have cases that store nothing, so they behave like
        /// attributes with no case.
        /// </summary>
        private void ParsePacket()
        {
            string currElement = null;
            if (reader.HasAttributes)
            {
                int attrCount = reader.AttributeCount;
                for (int i = 0; i < attrCount; i++)
                {
                    reader.MoveToAttribute(i);
                    currElement = reader.Name;
                    switch (currElement)
                    {
                        case SUM_TYPE:
                            break;
                        case SUM_VALUE:
                            break;
                        case PACKET_TPC:
                            TPC = reader.Value;
                            break;
                        case PACKET_PC:
                            PC = reader.Value;
                            break;
                        case PACKET_FID:
                            FID = reader.Value;
                            break;
                    }
                }
            }
        }
        #endregion

        #region ParserSystemInfo
        /// <summary>
        /// Called with the reader on the system info answer start tag. It looks for a SystemInfo
        /// element among the nodes that follow and copies that element's attributes.
        /// </summary>
        private void ParseSystemInfo()
        {
            string currElement = null;

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    currElement = reader.Name;
                    switch (currElement)
                    {
                        // When SystemInfo is written as a self-closing element it has no end tag.
                        // In that case the scan continues until the answer's own end tag.
                        case SYSTEM_INFO:
                            ParseSystemInfoAttributes();
                            break;
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    // The first end tag ends the system info scan. This happens at the end of
                    // SystemInfo or of the answer element, whichever comes first.
                    break;
                }
            }
        }

        /// <summary>
        /// Each attribute overwrites the matching property. A property whose attribute is missing
        /// keeps its earlier value.
        /// </summary>
        private void ParseSystemInfoAttributes()
        {
            string currElement = null;
            if (reader.HasAttributes)
            {
                int attrCount = reader.AttributeCount;
                for (int i = 0; i < attrCount; i++)
                {
                    reader.MoveToAttribute(i);
                    currElement = reader.Name;
                    switch (currElement)
                    {
                        case DEVICE_ID:
                            DeviceID = reader.Value;
                            break;
                        case SERIAL_NUMBER:
                            SerialNo = reader.Value;
                            break;
                        case SOFTWARE_RELEASE:
                            SoftwareRelease = reader.Value;
                            break;
                    }
                }
            }
        }
       
        #endregion

        #region ParsePatientList
        /// <summary>
        /// Called with the reader on the patient list answer start tag. Every Entry element after
        /// that point, at any depth, becomes one item in patientData.
        /// </summary>
        private void ParsePatientList()
        {
            string currElement = null;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    currElement = reader.Name;
                    switch (currElement)
                    {
                        case ENTRY:
                            // Each Entry element adds one patient snapshot. The loop reads until
                            // the end of the document, so any elements after the list are scanned
                            // here as well.
                            patientData.Add(ParsePatient());
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the attributes of the current element, an Entry or a Patient, into the shared
        /// m_patient. It reads attributes only, so the reader never leaves that element's start
        /// tag, and any child elements are left to the caller's loop.
        /// </summary>
        private PatientData ParsePatient()
        {
            string currElement = null;
            // These byte buffers are reused by the two name cases below.
            byte[] one = null;
            byte[] two = null;

            if (reader.HasAttributes)
            {
                int attrCount = reader.AttributeCount;
                for (int i = 0; i < attrCount; i++)
                {
                    reader.MoveToAttribute(i);
                    currElement = reader.Name;
                    switch (currElement)
                    {
                        // The ID is stored exactly as sent, with no trimming or parsing.
                        case PATIENT_ID:
                            m_patient.ID = reader.Value;
                            break;

                        case LAST_NAME:
                            // The name is encoded to UTF-8, converted to UTF-16 and decoded again.
                            // The round trip gives back the text already read.
                            one = Encoding.UTF8.GetBytes(reader.Value);
                            two = Encoding.Convert(Encoding.UTF8, Encoding.Unicode, one);
                            string lastName = Encoding.Unicode.GetString(two);
                            m_patient.LastName = lastName;
                            break;

                        case FIRST_NAME:
                            one = Encoding.UTF8.GetBytes(reader.Value);
                            two = Encoding.Convert(Encoding.UTF8, Encoding.Unicode, one);
                            string firstName = Encoding.Unicode.GetString(two);
                            m_patient.FirstName = firstName;
                            break;

                        case GENDER:
                            // GetGender parses the value as an integer. A value that is not a
                            // number throws, and the exception ends the whole packet parse.
                            m_patient.Gender = GetGender(reader.Value);
                            break;

                        case HEIGHT:
                            // Height is parsed with the invariant culture, so "172.6" means 172.6
                            // on any locale. It is then truncated toward zero, so 172.6 becomes
                            // "172".
                            m_patient.Height = String.Format("{0}", 
                                (int)(float.Parse(reader.Value, 
                                CultureInfo.InvariantCulture)));
                          
                            break;

                        case WEIGHT:
                            // Weight is scaled by ten before truncating, so it keeps one decimal
                            // as an integer. For example, 72.35 becomes 723.5, which is stored as
                            // "723".
                            m_patient.Weight = String.Format("{0}", 
                                (int)(double.Parse(reader.Value, 
                                CultureInfo.InvariantCulture) * 10));
                            break;

                        case ETHNIC:
                            // An ethnic value that is not a number leaves ethnic at 0, which
                            // GetOrigin maps to "non caucasian". An overflowing value still
                            // throws.
                            int ethnic = 0;
                            try
                            {
                                ethnic = Int32.Parse(reader.Value);
                            }
                            catch (FormatException )
                            {}
                            
                            GetOrigin(ethnic);
                            break;

                        case DATE_OF_BIRTH:
                            // The date of birth is parsed with the current culture. Day, month and
                            // year are stored without leading zeros, for example "5" and not "05".
                            DateTime dob = DateTime.Parse(reader.Value);
                            // A value the current culture cannot parse throws FormatException,
                            // which is not caught here and stops the packet parse. A string
                            // written in day-month-year order may also be read as month-day-year
                            // on another locale.
                            m_patient.Day = dob.Day.ToString();
                            m_patient.Month = dob.Month.ToString();
                            m_patient.Year = dob.Year.ToString();
                            break;

                        // Pacemaker matches a case that stores nothing, so it has the same effect
                        // as an unknown attribute.
                        case PACEMAKER:
                            break;
                    }
                }
            }

            // A clone is returned because m_patient is reused for every Entry. Fields an entry
            // does not carry keep the value left by the previous entry.
            return (PatientData)this.m_patient.Clone();
        }

        #endregion

        #region ParseTestsAnswer
        /// <summary>
        /// Called with the reader on the tests answer start tag. It reads to the end of the
        /// document, attaching Patient data and Test or SpiroTest exams in the order they appear,
        /// so each exam goes to the patient read most recently.
        /// </summary>
        private void ParseTestsAnswer()
        {
            string currElement = null;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    currElement = reader.Name;
                    switch (currElement)
                    {
                        // A Patient element inside the tests answer overwrites the fields of the
                        // shared m_patient. The returned clone is discarded, so the exams that
                        // follow attach to m_patient itself.
                        case PATIENT: ParsePatient(); break;

                        // ParseTestAttributes must run first, while the reader is still on the
                        // Test start tag. ParseTests then reads forward through the trials, and
                        // the keep rule below checks the exam they produced.
                        case TEST: 
                            ParseTestAttributes();
                            ParseTests();
                            // Only baseline or "none" exams that gained at least one Spirometry
                            // element are kept. The clone goes to the current patient, and the
                            // working exam is then reset so the next Test starts empty. Exams of
                            // any other type stay in m_exam until a later exam of a kept type is
                            // stored.
                            if ((m_exam.MeasurementType.Equals("baseline") || m_exam.MeasurementType.Equals("none")) && 
                                !string.IsNullOrEmpty(m_exam.TestType))
                            {
                                // The working exam is reused, so a clone is stored. Without the
                                // clone, the ExamEmpty and Clear calls below would wipe the exam
                                // the patient holds.
                                m_patient.AddExam((ExamData)this.m_exam.Clone());
                                m_exam.ExamEmpty();
                                m_exam.Clear();
                            }
                            break;

                        // A SpiroTest element is handled the same way as a Test element:
                        // attributes first, then child trials, then the same keep rule.
                        case SPIRO_TEST:
                            ParseTestAttributes();
                            ParseTests();
                            // This is the same condition as in the Test case, written as nested
                            // ifs.
                            if (m_exam.MeasurementType.Equals("baseline") || m_exam.MeasurementType.Equals("none"))
                            {
                                if (!string.IsNullOrEmpty(m_exam.TestType))
                                {
                                    m_patient.AddExam((ExamData)this.m_exam.Clone());
                                    m_exam.ExamEmpty();
                                    m_exam.Clear();
                                }
                            }
                            break;
                    }
                }
            }
        }
        #endregion

        #region ParseTestAttributes
        /// <summary>
        /// Copies the attributes of the current Test or SpiroTest element into the working exam,
        /// and the test type into m_title. Attributes that a Test lacks keep whatever the working
        /// exam held before, which after a stored exam depends on what ExamEmpty and Clear reset.
        /// </summary>
        private void ParseTestAttributes()
        {
            string currElement = null;
            string measurementType = null;
            string testType = null;
            if (reader.HasAttributes)
            {
                int attrCount = reader.AttributeCount;
                for (int i = 0; i < attrCount; i++)
                {
                    reader.MoveToAttribute(i);
                    currElement = reader.Name;
                    switch (currElement)
                    {
                        case MEASUREMENT_TYPE:
                            measurementType = reader.Value;
                            // GetMeasurementType parses the text as an integer and writes the
                            // label onto m_exam. This local copy is only passed through to it.
                            GetMeasurementType(measurementType);
                            break;

                        // TestType and SpiroTestType both go through GetTestType. If an element
                        // carries both, the one later in attribute order sets m_title.
                        case TEST_TYPE:
                            testType = reader.Value;
                            GetTestType(testType);
                            break;

                        case SPIRO_TEST_TYPE:
                            testType = reader.Value;
                            GetTestType(testType);
                            break;

                        case TEST_ID:
                            // From here through the interpretation text, values are stored as the
                            // raw attribute text, without any number or date parsing.
                            m_exam.TestID = reader.Value;
                            break;

                        case PRE_TEST_ID:
                            m_exam.PreTestID = reader.Value;
                            break;

                        case BTPS_CORR_IN:
                            m_exam.BTPS_Corr_IN = reader.Value;
                            break;

                        case BTPS_CORR_EX:
                            m_exam.BTPS_Corr_EX = reader.Value;
                            break;

                        case CORR_IN:
                            m_exam.Corr_IN = reader.Value;
                            break;

                        case CORR_EX:
                            m_exam.Corr_EX = reader.Value;
                            break;

                        case CALIB_DATE_TIME:
                            m_exam.CalibrateTime = reader.Value;
                            break;

                        case AMBIENT_DATE_TIME:
                            m_exam.AmbientDateTime = reader.Value;
                            break;

                        case TEMPERATURE:
                            m_exam.Temperature = reader.Value;
                            break;

                        case AIR_PRESSURE:
                            m_exam.AirPressure = reader.Value;
                            break;

                        case HUMIDITY:
                            m_exam.Humidity = reader.Value;
                            break;

                        case CALIB_VOLUME:
                            m_exam.CalibrationVolume = reader.Value;
                            break;

                        case MEDICATION:
                            m_exam.Medication = reader.Value;
                            break;

                        case MED_QUALITY:
                            m_exam.Med_Quantity = reader.Value;
                            break;

                        case MED_UNIT:
                            m_exam.MedUnit = reader.Value;
                            break;

                        case INTERPRETATION_MODULE:
                            m_exam.InterpretationModule = reader.Value;
                            break;

                        case INTERPRETATION_TEXT:
                            m_exam.InterpretationText = reader.Value;
                            break;

                        case TEST_WEIGHT:
                            // The exam weight is truncated before it is multiplied by ten. For
                            // example, 72.35 becomes 72, which is stored as "720".
                            m_exam.Weight = String.Format("{0}",
                                (int)(float.Parse(reader.Value, 
                                CultureInfo.InvariantCulture)) * 10);
                            break;

                        case TEST_HEIGHT:
                            // The exam height is truncated to whole units in the same way as the
                            // patient height.
                            m_exam.Height = String.Format("{0}",
                                (int)(float.Parse(reader.Value, 
                                CultureInfo.InvariantCulture)));
                           
                            break;

                        // Age is kept as text. Unlike the exam weight and height, it is not
                        // parsed.
                        case AGE:
                            m_exam.Age = reader.Value;
                            break;

                        // Technician and OrderingPhysician match cases that store nothing.
                        case TECHNICIAN:
                            break;

                        case ORDERING_PHYSICIAN:
                            break;
                    }
                }
            }
        }
        #endregion

        #region ParseTests
        /// <summary>
        /// Called right after ParseTestAttributes, with the reader still on the Test or SpiroTest
        /// start tag. It reads forward through the element's content and turns each Spirometry
        /// element into a trial of the working exam.
        /// </summary>
        private void ParseTests()
        {
            string currElement = null;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    currElement = reader.Name;
                    switch (currElement)
                    {
                        case SPIROMETRY:

                            // ParseSpiroAttributes must run while the reader is on the Spirometry
                            // start tag. ParseSpirometry then consumes the trial's children up to
                            // the Spirometry end tag.
                            ParseSpiroAttributes();
                            ParseSpirometry();
                            // Trials read from the device are never marked as manually chosen
                            // best.
                            m_testData.ManualBest = "false"; 

                            // A measurement type of "none" is stored on the test as "baseline", so
                            // both kinds of exam show up as baseline tests.
                            if (m_exam.MeasurementType.Equals("none"))
                                m_testData.StrTestType = "baseline"; 
                            else
                                m_testData.StrTestType = m_exam.MeasurementType; 

                            m_testData.TestTitle = m_title;
                            // Setting TestType marks the exam as holding spirometry.
                            // ParseTestsAnswer only stores an exam whose TestType is not empty, so
                            // a Test with no Spirometry child is never added to the patient.
                            m_exam.TestType = "spirometry";
                            
                            // A trial is dropped when the device marked it best, when the exam is
                            // a provocation one ("provo" or "provo_post") or invalid, or when its
                            // test type mapped to "invalid". Only the remaining trials get curves
                            // built and are copied into the exam.
                            if (Boolean.Parse(m_testData.IsBest) || 
                                (m_exam.MeasurementType.Equals("provo") || 
                                    m_exam.MeasurementType.Equals("provo_post")) ||
                                        (m_exam.MeasurementType.Equals("invalid") || 
                                            m_testData.TestTitle.Equals("invalid")))
                            {
                                // The four point lists are cleared here as well, because
                                // FillGraphData is skipped for a dropped trial. Leaving them
                                // filled would add its curve points to the next trial that is
                                // kept.
                                m_testData.EmptyTest();
                                m_formatData.flowValues.Clear();
                                m_formatData.volumeValues.Clear();
                                m_formatData.timeValues.Clear();
                                m_formatData.vtlVolValues.Clear();
                            }
                            else
                            { 
                                // FillGraphData must run before the clone, so the copy stored in
                                // the exam carries this trial's FVL and VTL curves. It also clears
                                // the point lists for the next trial.
                                FillGraphData();
                                // The test is added as a clone and the shared m_testData is then
                                // emptied. This lets one working object be reused for every
                                // Spirometry element without changing tests already stored.
                                m_exam.AddTest((TestData)this.m_testData.Clone());
                                m_testData.EmptyTest();
                            }
                            break;

                        // These elements are not skipped. Their children are still visited by this
                        // loop, and only Spirometry children produce trials.
                        case PREDICTED_VALUES:
                        case SPIRO_TEST_CONFIG:
                        case TEST_CONFIG:
                            break;
                    }
                }
                // The loop stops at the Test end tag, or at any node named SpiroTest, whether
                // start or end tag, because the node type is checked only for Test. The reader is
                // left on that node, and the next Read in ParseTestsAnswer moves past it.
                if ((reader.NodeType == XmlNodeType.EndElement && reader.Name == TEST) || reader.Name == SPIRO_TEST)
                    break;
            }
        }
        #endregion

        #region ParseSpirometry
        /// <summary>
        /// Called after ParseSpiroAttributes, with the reader on the Spirometry start tag. It reads
        /// the trial's child elements and sends SpirometryMeasurement and SpiroTrack attributes
        /// into the working trial and the format data.
        /// </summary>
        private void ParseSpirometry()
        {
            string currElement = null;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    currElement = reader.Name;
                    switch (currElement)
                    {
                        case SPIROMETRY_MEASUREMENT:
                            ParseSpiroMeasurementAttributes();
                            break;

                        case SPIRO_TRACK:
                            ParseSpiroTrackAttributes();
                            break;
                    }
                }
                // Reading stops at the Spirometry end tag, so ParseTests continues with the next
                // sibling trial.
                if (reader.NodeType == XmlNodeType.EndElement)
                    if (reader.Name == SPIROMETRY)
                        break;
            }
        }

        /// <summary>
        /// Copies the attributes of the current Spirometry element into the working trial.
        /// Attributes are handled in document order, which matters for DateTime and IsBest. An
        /// attribute missing from a trial keeps whatever the working trial already held.
        /// </summary>
        private void ParseSpiroAttributes()
        {
            string currElement = null;
            if (reader.HasAttributes)
            {
                int attrCount = reader.AttributeCount;
                for (int i = 0; i < attrCount; i++)
                {
                    reader.MoveToAttribute(i);
                    currElement = reader.Name;
                    switch (currElement)
                    {
                        case MEASUREMENT_NUM:
                            // MeasurementNum and ATSError are stored as raw text.
                            m_testData.MeasurementNum = reader.Value;
                            break;
                        case IS_BEST:
                            m_testData.IsBest = reader.Value;
                            // Boolean.Parse accepts only true or false, in any letter case. Text
                            // such as "yes" or "1" throws FormatException and ends the packet
                            // parse.
                            if ((Boolean.Parse(m_testData.IsBest)) && 
                                (m_exam.MeasurementType.Equals("baseline")) ||
                                 m_exam.MeasurementType.Equals("none"))
                            {
                                // The best trial's time stamp becomes the exam's date and time.
                                // This uses m_dateTime, so DateTime has to come before IsBest in
                                // the attribute order; otherwise the previous trial's time is
                                // used.
                                SetDateTime(m_dateTime, false);
                            }
                            break;
                        case ATS_ERROR:
                            m_testData.ATSError = reader.Value;
                            break;
                        case DATE_TIME:
                            // The time is kept in m_dateTime so that an IsBest attribute read
                            // later can copy it onto the exam.
                            m_dateTime = reader.Value;
                            // Calling SetDateTime with IsTest true fills the trial's own date and
                            // time fields, not the exam's.
                            SetDateTime(m_dateTime, true);
                            break;
                        case FVC:
                            // Each value is parsed and printed again with the invariant culture,
                            // so the stored strings always use a dot as the decimal point. A value
                            // that is not a number throws FormatException, and it is not caught
                            // here.
                            m_testData.FVC = 
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString (CultureInfo.InvariantCulture);
                            break;
                        case FEV05:
                            // For example, "1.50" is stored as "1.5". Thousands separators are
                            // allowed and the invariant separator is a comma, so "2,5" parses as
                            // 25, not 2.5.
                            m_testData.FEV05 = 
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case FEV1:
                            m_testData.FEV1 =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case FEV3:
                            m_testData.FEV3 =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case FEV6:
                            m_testData.FEV6 =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case PEF:
                            m_testData.PEF =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case MEF25:
                            m_testData.MEF25 =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case MEF50:
                            m_testData.MEF50 =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case MEF75:
                            m_testData.MEF75 =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case MMEF:
                            m_testData.MMEF =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case PIF:
                            m_testData.PIF =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case FIV1:
                            m_testData.FIV1 =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case FIV05:
                            m_testData.FIV05 =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case MIF50:
                            m_testData.MIF50 =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case FVCIN:
                            m_testData.FVCIN =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        // Ratio values such as FEV3_FVC go through the same invariant parse and
                        // print as the volume and flow values.
                        case FEV3_FVC:
                            m_testData.FEV3_FVC =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case FEV1_FEV6:
                            m_testData.FEV1_FEV6 =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case FEV1_FIV1:
                            m_testData.FEV1_FIV1 =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case FEV05_FIV05:
                            m_testData.FEV05_FIV05 =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case FIV1_FVCIN:
                            m_testData.FIV1_FVCIN =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case VCMAX:
                            // The device's VCMAX, VT, VCEX and VCIN values are stored in the VC,
                            // TV, EVC and IVC fields.
                            m_testData.VC =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case FEVPEF:
                            m_testData.FEVPEF =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case FETPEF:
                            m_testData.FETPEF =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case FEVPIF:
                            m_testData.FEVPIF =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case FETPIF:
                            // FETPIF, TBEEX and TBEIN are stored exactly as received, without the
                            // float round trip.
                            m_testData.FETPIF = reader.Value;
                            break;
                        case VBEEX:
                            m_testData.VBEEX =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case VBEIN:
                            m_testData.VBEIN =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case VBE_FVC:
                            m_testData.VBE_FVC =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case VBEIN_FVCIN:
                            m_testData.VBEIN_FVCIN =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        // FEV1x30 is stored in the field named FEV1X30.
                        case FEV1x30:
                            m_testData.FEV1X30 =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case FEV1_VCIN:
                            m_testData.FEV1_VCIN =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case FEV1_VCEX:
                            m_testData.FEV1_VCEX =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case FEV1_VCMAX:
                            m_testData.FEV1_VCMAX =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case FIV1_VCMAX:
                            m_testData.FIV1_VCMAX =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case MEF50_FVC:
                            m_testData.MEF50_FVC =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        // A value with more digits than a float can hold comes back shortened. For
                        // example, 0.123456789 does not round-trip unchanged.
                        case T25_50:
                            m_testData.T25_50 =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case MEF50_MIF50:
                            m_testData.MEF50_MIF50 =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case PLATEAU1s:
                            m_testData.PLATEAU1s =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case PLATEAU05s:
                            m_testData.PLATEAU05s =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case IRV:
                            m_testData.IRV =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case ERV:
                            m_testData.ERV =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case IC:
                            m_testData.IC =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case VT:
                            m_testData.TV =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case BF:
                            m_testData.BF =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case FET:
                            m_testData.FET =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case TI:
                            m_testData.TI =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case TE:
                            m_testData.TE =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case MV:
                            m_testData.MV =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case VCEX:
                            m_testData.EVC =
                                float.Parse(reader.Value, 
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case VCIN:
                            m_testData.IVC =
                                float.Parse(reader.Value,
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case TTOT:
                            m_testData.TTOT =
                                float.Parse(reader.Value,
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case TBEEX:
                            m_testData.TBEEX = reader.Value;
                            break;
                        case TBEIN:
                            m_testData.TBEIN = reader.Value;
                            break;
                        case TI_TE:
                            m_testData.TI_TE =
                                float.Parse(reader.Value,
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case TE_TTOT:
                            m_testData.TE_TTOT =
                                float.Parse(reader.Value,
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        // TI_TTOT is stored in the field named TI_T_TOT.
                        case TI_TTOT:
                            m_testData.TI_T_TOT =
                                float.Parse(reader.Value,
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case VT_TE:
                            m_testData.VT_TE =
                                float.Parse(reader.Value,
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                        case VT_TI:
                            m_testData.VT_TI =
                                float.Parse(reader.Value,
                                NumberFormatInfo.InvariantInfo).ToString(CultureInfo.InvariantCulture);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Stores the Type attribute of a SpirometryMeasurement element on the shared format data.
        /// Each later measurement overwrites it, so only the last one in a trial remains.
        /// </summary>
        private void ParseSpiroMeasurementAttributes()
        {
            if (reader.HasAttributes)
            {
                int attrCount = reader.AttributeCount;
                for (int i = 0; i < attrCount; i++)
                {
                    reader.MoveToAttribute(i);
                    if (reader.Name == TYPE)
                        m_formatData.Spiro_Type = reader.Value;
                }
            }
        }

        /// <summary>
        /// Copies a SpiroTrack element's attributes. Attributes are handled in document order, so
        /// if Data comes before Type or DataFormat, InPoints runs before this track's Type and
        /// DataFormat are stored.
        /// </summary>
        private void ParseSpiroTrackAttributes()
        {
            string currElement = null;
            if (reader.HasAttributes)
            {
                int attrCount = reader.AttributeCount;
                for (int i = 0; i < attrCount; i++)
                {
                    reader.MoveToAttribute(i);
                    currElement = reader.Name;
                    switch (currElement)
                    {
                        // A SpiroTrack's Type goes to BlowType, while a SpirometryMeasurement's
                        // Type goes to Spiro_Type.
                        case TYPE:
                            m_formatData.BlowType = reader.Value;
                            break;

                        case UNIT:
                            // The track's unit is stored on the test, while type and data format
                            // go to the shared format data.
                            m_testData.Unit = reader.Value;
                            break;

                        case DATA_FORMAT:
                            m_formatData.DataFormat = reader.Value;
                            break;

                        case DATA:
                            // The whole Data attribute string is handed to InPoints together with
                            // its length. The points it produces are later turned into curves by
                            // FillGraphData.
                            m_formatData.InPoints(reader.Value, reader.Value.Length);
                            break;
                    }
                }
            }
        }
        #endregion

        #region GetMeasurementType
        /// <summary>
        /// Writes m_exam.MeasurementType. The strings it produces are matched literally in
        /// ParseTests and ParseTestsAnswer, so changing one here changes which exams and trials are
        /// kept. Surrounding white space and a sign are accepted, but "2.0" throws FormatException.
        /// </summary>
        private void GetMeasurementType(string measurementType)
        {
            // The measurement type codes map as follows: 0 is baseline, 1 is "post 1", 2 is "none"
            // and 3 is "provo". Any other number maps to "invalid", and a value that is not a
            // number throws.
            switch (Int32.Parse(measurementType, NumberFormatInfo.InvariantInfo))
            {
                case 0: m_exam.MeasurementType = "baseline"; break;
                case 1: m_exam.MeasurementType = "post 1"; break;
                case 2: m_exam.MeasurementType = "none"; break;
                case 3: m_exam.MeasurementType = "provo"; break;
                default: m_exam.MeasurementType = "invalid"; break;
            }
        }
        #endregion

        #region GetTestType
        /// <summary>
        /// Writes only m_title. The value reaches trials when ParseTests copies it into each
        /// trial's TestTitle. A value that is not an integer throws FormatException.
        /// </summary>
        private void GetTestType(string testType)
        {
            // Test type 0 is forced and 1 is relaxed spirometry. Any other code gives "invalid",
            // and that drops every trial of the test.
            switch (Int32.Parse(testType, NumberFormatInfo.InvariantInfo))
            {
                case 0: m_title = "forced spirometry"; break;
                case 1: m_title = "relaxed spirometry"; break;
                default: m_title = "invalid"; break;
            }
        }
        #endregion

        #region GetGender
        /// <summary>
        /// Parses with the current culture. A value that is not an integer throws FormatException,
        /// which ParsePatient does not catch.
        /// </summary>
        private string GetGender(string gender)
        {
            string g;

            // Gender code 0 gives female. Every other number gives male.
            switch (int.Parse(gender))
            {
                case 0: g = "female"; break;
                case 1: g = "male"; break;
                default: g = "male"; break;
            }

            return g;
        }
        #endregion

        #region FillGraphData
        /// <summary>
        /// Runs only for kept trials, called from ParseTests after all of the trial's SpiroTrack
        /// data has been read and before the trial is cloned.
        /// </summary>
        private void FillGraphData()
        {
            // The raw point strings and the converted graph points are both kept on the test. FVL
            // pairs volume (x) with flow (y), and VTL pairs time with volume.
            m_testData.VTLValues = m_formatData.VTLPoints;
            m_testData.FVLValues = m_formatData.FVLPoints;
            m_testData.FVL = CommsUtilities.SetGraphPoints(
                m_formatData.volumeValues,
                m_formatData.flowValues,
                m_testData.FVLValues);
            m_testData.VTL = CommsUtilities.SetGraphPoints(
                m_formatData.timeValues,
                m_formatData.vtlVolValues,
                m_testData.VTLValues);

            // The point lists are emptied so each kept trial's curves hold only its own points.
            m_formatData.flowValues.Clear();
            m_formatData.volumeValues.Clear();
            m_formatData.timeValues.Clear();
            m_formatData.vtlVolValues.Clear();
        }
        #endregion

        #region SetDateTime
        /// <summary>
        /// Date parts are stored without leading zeros, and fractions of a second are dropped; a
        /// time of 09:05:07.5 gives "9", "5" and "7". A null string makes DateTime.Parse throw
        /// ArgumentNullException, which happens if IsBest triggers an exam update before this
        /// reader has read any DateTime attribute.
        /// </summary>
        private void SetDateTime(string date, bool IsTest)
        {
            // The time is parsed with the current culture. IsTest chooses whether it is written to
            // the trial or to the exam.
            DateTime dt = DateTime.Parse(date);

            if (!IsTest)
            {
                // These exam fields are written only by the call from the IsBest case. The trial
                // fields below come from the DateTime attribute.
                m_exam.Year = dt.Year.ToString();
                m_exam.Month = dt.Month.ToString();
                m_exam.Day = dt.Day.ToString();
                m_exam.Hour = dt.Hour.ToString();
                m_exam.Minute = dt.Minute.ToString();
                m_exam.Second = dt.Second.ToString();
            }
            else
            {
                m_testData.Year = dt.Year.ToString();
                m_testData.Month = dt.Month.ToString();
                m_testData.Day = dt.Day.ToString();
                m_testData.Hour = dt.Hour.ToString();
                m_testData.Minute = dt.Minute.ToString();
                m_testData.Second = dt.Second.ToString();
            }
        }
        #endregion

        #region Public Test Methods

        /// <summary>
        /// This resets every piece of working state, including the patient. It does not empty the
        /// patientData list.
        /// </summary>
        public void ClearAllPatients()
        {
            // The four point lists are reset together, so they stay the same length, which the
            // index pairing in FillGraphData relies on.
            m_formatData.flowValues.Clear();
            m_formatData.volumeValues.Clear();
            m_formatData.timeValues.Clear();
            m_formatData.vtlVolValues.Clear();
            m_testData.EmptyTest();
            m_exam.ExamEmpty();
            m_exam.Clear();
            m_patient.Clear();
        }

        /// <summary>
        /// The origin codes map as follows: 0 is non caucasian, 1 is caucasian, 4 is hispanic and 7
        /// is asian. Code 2 and every unlisted code give "other".
        /// </summary>
        public void GetOrigin(int origin)
        {
            // GetOrigin writes m_patient directly instead of returning a value, so it sets the
            // ethnic field of whichever patient is being filled. A call from outside a parse
            // changes the working patient.
            switch (origin)
            {
                case 0:
                    m_patient.Ethnic = "non caucasian";
                    break;
                case 1:
                    m_patient.Ethnic = "caucasian";
                    break;
                case 2:
                    m_patient.Ethnic = "other";
                    break;
                case 4:
                    m_patient.Ethnic = "hispanic";
                    break;
                case 7:
                    m_patient.Ethnic = "asian";
                    break;
                default:
                    m_patient.Ethnic = "other";
                    break;
            }
        }

        /// <summary>
        /// Each call adds one point to all four lists, so the lists stay the same length and
        /// index-aligned. The volume goes into both the FVL and VTL lists.
        /// </summary>
        private void AddListValues(string flow, string volume, string time)
        {
            // FillGraphData pairs volumeValues with flowValues, and timeValues with vtlVolValues,
            // by index. A call that added to only some of the lists would shift every later point
            // out of step.
            m_formatData.timeValues.Add(time);
            m_formatData.volumeValues.Add(volume);
            m_formatData.flowValues.Add(flow);
            m_formatData.vtlVolValues.Add(volume);
        }

        /// <summary>
        /// Each helper returns the current length of one point list. All four return 0 after
        /// FillGraphData or ClearAllPatients.
        /// </summary>
        private int VolumeValuesCount()
        {
            return m_formatData.volumeValues.Count;
        }

        private int TimeValuesCount()
        {
            return m_formatData.timeValues.Count;
        }

        private int FlowValuesCount()
        {
            return m_formatData.flowValues.Count;
        }

        private int VtlVolValuesCount()
        {
            return m_formatData.vtlVolValues.Count;
        }

        #endregion
    }
}
