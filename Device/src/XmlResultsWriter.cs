/*
 * Turns a PatientData object into an XML string whose root element is fenvoro, holding one patient
 * element with the patient's details, then one exam element per exam and one test element per
 * test, in list order. XMLResults does all the work through the single XmlWriter kept in the write
 * field, writing into a StringBuilder that is returned once the writer has been closed. The
 * bIsLive argument leaves out the patient details and the exam and test dates, while the static
 * IsPatIdOnly flag adds an attribute to the patient element and must be set before the call,
 * because XMLResults clears it. The test title picks one of two fixed lists of result and graph
 * elements. USSFormatData.AddToDatabase creates a new instance for each export and returns this
 * string unchanged.
 */
using System;
using System.Text;
using System.Xml;
using System.Globalization;
namespace Device
{
    /// <summary>
    /// Every element and attribute name comes from the constants below or from string literals in
    /// XMLResults, so renaming any of them changes the XML produced. The only state that changes
    /// between calls is the write field, and XMLResults assigns it again at the start of each call.
    /// </summary>
    class XmlResultsWriter
    {
        /// <summary>
        /// Name of the root element. XMLResults opens it first and closes it last, so it encloses
        /// the whole output.
        /// </summary>
        private const string FENVORO = "fenvoro";
        private const string PATIENT = "patient";
        /// <summary>
        /// Used as the element that holds the patient ID text. The attribute that marks an ID-only
        /// record has its own name, PATIENT_ID_ONLY.
        /// </summary>
        private const string PATIENT_ID = "id";
        private const string PATIENT_NAME = "name";
        private const string PATIENT_FIRST_NAME = "first";
        private const string PATIENT_SURNAME = "last";
        private const string PATIENT_GENDER = "gender";
        /// <summary>
        /// The dob element holds year, month and day children in that order, which is not the order
        /// in which the date constants are declared below.
        /// </summary>
        private const string PATIENT_DOB = "dob";
        private const string PATIENT_ORIGIN = "origin";
        /// <summary>
        /// PATIENT_HEIGHT and EXAM_HEIGHT have the same text but are written under different
        /// parents: the patient-level value goes in the patient element and the exam-level value
        /// goes in each exam element. Weight and dyspnoea_score follow the same pattern.
        /// </summary>
        private const string PATIENT_HEIGHT = "height";
        private const string PATIENT_WEIGHT = "weight";
        private const string PATIENT_OCCUPATION = "occupation";
        private const string PATIENT_FACTOR = "factor";
        private const string PATIENT_SMOKER = "smoker";
        private const string PATIENT_DYSP_SCORE = "dyspnoea_score";
        private const string PATIENT_REFERRED_BY = "referred_by";
        private const string PATIENT_EXAM = "exam";
        private const string PATIENT_HISTORY = "history";
        private const string PATIENT_MEDICATION = "medication";
        /// <summary>
        /// This is an attribute name, not an element name. Its value is written as true.ToString(),
        /// which gives the text "True".
        /// </summary>
        private const string PATIENT_ID_ONLY = "patient_id_only";

        /// <summary>
        /// Three parent elements share these date parts: dob uses year, month and day, and the exam
        /// and test date_time elements use year, month, day, hour, minute and second, always in
        /// that order.
        /// </summary>
        private const string DAY = "day";
        private const string MONTH = "month";
        private const string YEAR = "year";
        private const string HOUR = "hour";
        private const string MINUTE = "minute";
        private const string SECOND = "second";

        /// <summary>
        /// Has the same text, "date_time", as TEST_DATE_TIME. Only the parent element, exam or
        /// test, tells the two apart.
        /// </summary>
        private const string EXAM_DATE_TIME = "date_time";
        /// <summary>
        /// Written as "type" under exam, with its text taken from the exam's TestType. It is a
        /// different element from TEST_TYPE, "test_type", which wraps a test's title, stage and
        /// manual_best.
        /// </summary>
        private const string EXAM_TYPE = "type";
        private const string EXAM_HEIGHT = "height";
        private const string EXAM_WEIGHT = "weight";
        private const string EXAM_DYSP_SCORE = "dyspnoea_score";
        private const string EXAM_MEDICATION = "medication";
        private const string EXAM_NOTES = "notes";

        /// <summary>
        /// One test element is written for each entry of an exam's m_testsArray, nested inside that
        /// exam's element.
        /// </summary>
        private const string EXAM_TEST = "test";


        private const string TEST_INDEX = "index";
        private const string TEST_DATE_TIME = "date_time";
        /// <summary>
        /// best_criteria is written only in non-live output. manual_best is written in both modes,
        /// inside test_type.
        /// </summary>
        private const string TEST_BEST_CRITERIA = "best_criteria";
        private const string TEST_MANUAL_BEST = "manual_best";

        private const string TEST_TYPE = "test_type";
        /// <summary>
        /// Each result element holds a title child that names the measurement and a value child
        /// holding the TestData string, so every result shares this one element name.
        /// </summary>
        private const string TEST_RESULT = "result";



        /// <summary>
        /// A graph element holds graph_type, num_points and points, followed by horz_axis and
        /// vert_axis. Each axis element holds axis_label and unit_symbol.
        /// </summary>
        private const string GRAPH = "graph";
        private const string GRAPH_TYPE = "graph_type";
        private const string NUM_POINTS = "num_points";
        private const string HORZ_AXIS = "horz_axis";
        private const string POINTS = "points";
        private const string VERT_AXIS = "vert_axis";


	    /// <summary>
	    /// This is static, so it is shared by every instance. It is cleared in the finally block
	    /// after each XMLResults call, so it must be set again before each call that needs it.
	    /// </summary>
	    static bool m_bIsPatIdOnly	= false;
	    /// <summary>
	    /// The property has only a setter, so callers can raise the flag but cannot read it back.
	    /// XMLResults reads the backing field and then clears it.
	    /// </summary>
	    public static bool IsPatIdOnly
	    {
            set
            {
                m_bIsPatIdOnly = value;
            }
	    }


        /// <summary>
        /// Assigned at the start of each XMLResults call and closed in that call's finally block.
        /// It is not used again after the call returns.
        /// </summary>
        private XmlWriter write;


       /*-------------------------------------------------------------
        * XMLResults(PatientData patient_data, bool bIsLive)
        * 
        * Writes Test results to a string in an XML format.
        * 
        * This class is useful for the storage of test results 
        * from the spirometer in a format that is sharable with various different 
        * client applications, and also with spirometers from other manufacturers.
        *    
        * Input: PatientData patient_data, clsss containing all patient data, as 
        * well as all test / exam data for these tests.
        * bIsLive, loading live from device. Used to leave out the patient
        * details and the exam and test dates.
        * 
        * Output: string holding the XML.
        *---------------------------------------------------------------*/
        public string XMLResults(PatientData patient_data, bool bIsLive)
        {
            // The builder starts with one space, so the returned string always begins with a space
            // before the root element.
            StringBuilder XMLbuilder = new StringBuilder(" ", 50);
            // A new settings object is created on each call. Only the two properties below are
            // changed from their defaults.
            XmlWriterSettings WriterSettings = new XmlWriterSettings();

            // No XML declaration is written, so the first thing after the builder's leading space
            // is the fenvoro start tag.
            WriterSettings.OmitXmlDeclaration = true;
            // When the target is a StringBuilder, XmlWriter ignores this Encoding; the text is
            // held as UTF-16 whatever is set here.
            WriterSettings.Encoding = Encoding.Unicode;
            // The whole document is written inside one try block. A caught exception anywhere,
            // whether in the patient details or in any single test, therefore throws away the
            // entire output, not just the failing part.
            try
            {
                // XmlWriter.Create over a StringBuilder appends to the text the builder already
                // holds instead of replacing it.
                write = XmlWriter.Create(XMLbuilder, WriterSettings);
                write.WriteStartElement(FENVORO);

                // The patient element stays open until after the exam loop, so every exam element
                // is a child of patient, not a sibling of it.
                write.WriteStartElement(PATIENT);

                // In live output none of the patient details below are written, and neither is the
                // ID-only attribute, even when m_bIsPatIdOnly is set. The flag is still cleared in
                // finally.
                if (!bIsLive)
                {
                    if (m_bIsPatIdOnly)
                    {
                        // An attribute can only be written straight after its start element and
                        // before any child. This must stay ahead of the id element.
                        write.WriteAttributeString(PATIENT_ID_ONLY, true.ToString());
                    }
                    write.WriteElementString(PATIENT_ID, patient_data.ID);

                    // The name element wraps first and last children. These are written with
                    // separate start, string and end calls rather than WriteElementString.
                    write.WriteStartElement(PATIENT_NAME);
                    write.WriteStartElement(PATIENT_FIRST_NAME);
                    write.WriteString(patient_data.FirstName);
                    write.WriteEndElement(); //end of first
                    write.WriteStartElement(PATIENT_SURNAME);
                    write.WriteString(patient_data.LastName);
                    write.WriteEndElement();//end of last
                    write.WriteEndElement(); //end of Name

                    write.WriteElementString(PATIENT_GENDER, patient_data.Gender);
                    write.WriteStartElement(PATIENT_DOB);
                    write.WriteElementString(YEAR, patient_data.Year);
                    write.WriteElementString(MONTH, patient_data.Month);
                    write.WriteElementString(DAY, patient_data.Day);
                    write.WriteEndElement();//end PatientDOB

                    // The origin element takes its text from the Ethnic property.
                    write.WriteElementString(PATIENT_ORIGIN, patient_data.Ethnic);
                    write.WriteElementString(PATIENT_HEIGHT, patient_data.Height);
                    write.WriteElementString(PATIENT_WEIGHT, patient_data.Weight);
                    write.WriteElementString(PATIENT_SMOKER, patient_data.Smoking);
                    // The patient's dyspnoea score comes from PatientData.DysnopeaScore. The
                    // exam-level score further down comes from ExamData.DypsnopeaScore, a separate
                    // property.
                    write.WriteElementString(PATIENT_DYSP_SCORE, patient_data.DysnopeaScore);
                    write.WriteElementString(PATIENT_REFERRED_BY, patient_data.ReferredBy);
                    write.WriteElementString(PATIENT_OCCUPATION, patient_data.Occupation);
                    write.WriteElementString(PATIENT_FACTOR, patient_data.Factor);
                } // not IsLive

                // If the exam list is empty, the patient element holds only the details, or
                // nothing when the output is live.
                for (int i = 0; i < patient_data.m_examArray.Count; i++)
                {
                    // m_examArray is read by index and cast, so each entry must be an ExamData or
                    // the cast throws InvalidCastException.
                    ExamData b_block = (ExamData)patient_data.m_examArray[i];
                    // Opened here and closed only after all of this exam's tests have been
                    // written, so the tests are nested inside the exam.
                    write.WriteStartElement(PATIENT_EXAM);

                    // In live output the exam element contains only its test elements.
                    if (!bIsLive)
                    {

                        write.WriteElementString(EXAM_TYPE, b_block.TestType);
                        write.WriteStartElement(EXAM_DATE_TIME);
                        write.WriteElementString(YEAR, b_block.Year);
                        write.WriteElementString(MONTH, b_block.Month);
                        write.WriteElementString(DAY, b_block.Day);
                        write.WriteElementString(HOUR, b_block.Hour);
                        write.WriteElementString(MINUTE, b_block.Minute);
                        write.WriteElementString(SECOND, b_block.Second);
                        write.WriteEndElement();//end ExamDate

                        // Exam-level height and weight are read from ExamData, separately from the
                        // patient-level values written above, so an exam can record values that
                        // differ from the patient's details.
                        write.WriteElementString(EXAM_HEIGHT, b_block.Height);
                        write.WriteElementString(EXAM_WEIGHT, b_block.Weight);
                        write.WriteElementString(EXAM_DYSP_SCORE, b_block.DypsnopeaScore);
                        write.WriteElementString(EXAM_NOTES, b_block.Notes);
                    }


                    // Tests are written in list order, and the loop index j also becomes each
                    // test's index element.
                    for (int j = 0; j < b_block.m_testsArray.Count; j++)
                    {
                        // The same rule as for exams applies: each entry of m_testsArray must be a
                        // TestData or the cast throws.
                        TestData c_block = (TestData)b_block.m_testsArray[j];
                        write.WriteStartElement(EXAM_TEST);
                        // A missing title is stored back into the caller's TestData, not only into
                        // the output. A test with no title is therefore treated as forced
                        // spirometry.
                        if (c_block.TestTitle == null)
                        {
                            c_block.TestTitle = "forced spirometry";
                        }

                        // test_type is a container element. The title, the stage (taken from
                        // StrTestType) and manual_best sit inside it, not directly in the test
                        // element.
                        write.WriteStartElement(TEST_TYPE);
                        write.WriteElementString("test_title", c_block.TestTitle);
                        write.WriteElementString("stage", c_block.StrTestType);
                        write.WriteElementString(TEST_MANUAL_BEST, c_block.ManualBest);
                        write.WriteEndElement(); //end TestType

                        // The index is the test's position within its own exam, starting at 0, so
                        // it restarts for each exam. InvariantCulture keeps the digits free of
                        // locale formatting.
                        write.WriteElementString(TEST_INDEX, j.ToString(CultureInfo.InvariantCulture));

                        // Live output skips the test's date, sensor_type and best_criteria, but it
                        // still writes test_type, index and the results.
                        if (!bIsLive)
                        {

                            // The test's date_time uses the same child layout as the exam's, from
                            // year through second.
                            write.WriteStartElement(TEST_DATE_TIME);
                            write.WriteElementString(YEAR, c_block.Year);
                            write.WriteElementString(MONTH, c_block.Month);
                            write.WriteElementString(DAY, c_block.Day);

                            // The recorded blow time, when present, takes the place of the test's
                            // own hour and minute. The seconds always come from the test.
                            write.WriteElementString(HOUR, c_block.BlowTimeHours == null ? c_block.Hour : c_block.BlowTimeHours);
                            write.WriteElementString(MINUTE, c_block.BlowTimeMinutes == null ? c_block.Minute : c_block.BlowTimeMinutes);

                            write.WriteElementString(SECOND, c_block.Second);
                            write.WriteEndElement(); //end TestDate

                            write.WriteElementString("sensor_type", c_block.SensorType);
                            write.WriteElementString(TEST_BEST_CRITERIA, c_block.BestCriteria);
                        }



                        // Only these two titles produce results and graphs. A test with any other
                        // title carries just its type, index and, when not live, its dates.
                        if (c_block.TestTitle.Equals("forced spirometry"))
                        {
                            // string.Equals is ordinal and case-sensitive, so a title that differs
                            // only in case matches neither branch. Each result written here is a
                            // start tag, a title child with a fixed name, a value child holding
                            // the TestData string as it is, and then the end tag. The forced list
                            // runs from VC to Start_Time in this order.
                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "VC");
                            write.WriteElementString("value", c_block.VC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FEV05");
                            write.WriteElementString("value", c_block.FEV05);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FEV75");
                            write.WriteElementString("value", c_block.FEV75);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FEV1");
                            write.WriteElementString("value", c_block.FEV1);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FEV3");
                            write.WriteElementString("value", c_block.FEV3);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FEV6");
                            write.WriteElementString("value", c_block.FEV6);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FVC");
                            write.WriteElementString("value", c_block.FVC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "PEF");
                            write.WriteElementString("value", c_block.PEF);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FEV05_FVC");
                            write.WriteElementString("value", c_block.FEV05_FVC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FEV05_FEV3");
                            write.WriteElementString("value", c_block.FEV05_FEV3);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FEV75_VC");
                            write.WriteElementString("value", c_block.FEV75_VC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FEV75_FVC");
                            write.WriteElementString("value", c_block.FEV75_FVC);
                            write.WriteEndElement();


                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FEV1_VC");
                            write.WriteElementString("value", c_block.FEV1_VC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FER");
                            write.WriteElementString("value", c_block.FER);
                            write.WriteEndElement();


                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FEV3_VC");
                            write.WriteElementString("value", c_block.FEV3_VC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FEV3_FVC");
                            write.WriteElementString("value", c_block.FEV3_FVC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FEV75_FEV6");
                            write.WriteElementString("value", c_block.FEV75_FEV6);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FEV1_FEV6");
                            write.WriteElementString("value", c_block.FEV1_FEV6);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "MEF75");
                            write.WriteElementString("value", c_block.MEF75);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "MEF50");
                            write.WriteElementString("value", c_block.MEF50);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "MEF25");
                            write.WriteElementString("value", c_block.MEF25);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "MMEF");
                            write.WriteElementString("value", c_block.MMEF);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "MEF50_VC");
                            write.WriteElementString("value", c_block.MEF50_VC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "MEF50_FVC");
                            write.WriteElementString("value", c_block.MEF50_FVC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "MMEF_FVC");
                            write.WriteElementString("value", c_block.MMEF_FVC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "MVV");
                            write.WriteElementString("value", c_block.MVV);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FIV05");
                            write.WriteElementString("value", c_block.FIV05);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FIV1");
                            write.WriteElementString("value", c_block.FIV1);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FIVC");
                            write.WriteElementString("value", c_block.FIVC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "PIF");
                            write.WriteElementString("value", c_block.PIF);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FIR");
                            write.WriteElementString("value", c_block.FIR);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "MIF25");
                            write.WriteElementString("value", c_block.MIF25);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "MIF50");
                            write.WriteElementString("value", c_block.MIF50);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "MIF75");
                            write.WriteElementString("value", c_block.MIF75);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "R50");
                            write.WriteElementString("value", c_block.R50);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "MET");
                            write.WriteElementString("value", c_block.MET);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FET");
                            write.WriteElementString("value", c_block.FET);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "TV");
                            write.WriteElementString("value", c_block.TV);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "ERV");
                            write.WriteElementString("value", c_block.ERV);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "IRV");
                            write.WriteElementString("value", c_block.IRV);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "IC");
                            write.WriteElementString("value", c_block.IC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FIV05_FIVC");
                            write.WriteElementString("value", c_block.FIV05_FIVC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            // The title "LUNG AGE" contains a space, unlike the other titles, and
                            // its value comes from the LungAge property.
                            write.WriteElementString("title", "LUNG AGE");
                            write.WriteElementString("value", c_block.LungAge);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "Interpretation");
                            write.WriteElementString("value", c_block.Interpretation);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            // The title "Quality" takes its value from the Warning property. The
                            // relaxed block writes the same pair.
                            write.WriteElementString("title", "Quality");
                            write.WriteElementString("value", c_block.Warning);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "EV");
                            write.WriteElementString("value", c_block.EV);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "Start_Time");
                            write.WriteElementString("value", c_block.StartTime);
                            write.WriteEndElement();

                            //FLOW VOLUME GRAPH
                            write.WriteStartElement(GRAPH);
                            // The forced block writes two graphs, flow-volume first and then
                            // volume-time. The relaxed block writes only the volume-time graph.
                            write.WriteElementString(GRAPH_TYPE, "Flow Volume Graph");
                            // num_points comes from FVLValues and is written next to the FVL point
                            // string. The two must describe the same series for a reader to split
                            // the points.
                            write.WriteElementString(NUM_POINTS, c_block.FVLValues.ToString(CultureInfo.InvariantCulture));
                            // The point string is written exactly as TestData holds it. No parsing
                            // or reformatting happens here, so its layout is whatever FVL
                            // contains.
                            write.WriteElementString(POINTS, c_block.FVL);
                            write.WriteStartElement(HORZ_AXIS);
                            write.WriteElementString("axis_label", "volume");
                            write.WriteElementString("unit_symbol", "l");
                            write.WriteEndElement(); // end horz_axis

                            write.WriteStartElement(VERT_AXIS);
                            write.WriteElementString("axis_label", "flow");
                            write.WriteElementString("unit_symbol", "l/s");
                            write.WriteEndElement(); // end vert_axis
                            write.WriteEndElement();//end graph

                            //VOLUME TIME GRAPH
                            write.WriteStartElement(GRAPH);
                            write.WriteElementString(GRAPH_TYPE, "Volume Time Graph");
                            // The same pairing rule applies here: VTLValues and VTL are written
                            // side by side and must describe the same series.
                            write.WriteElementString(NUM_POINTS, c_block.VTLValues.ToString(CultureInfo.InvariantCulture));
                            write.WriteElementString(POINTS, c_block.VTL);
                            write.WriteStartElement(HORZ_AXIS);
                            write.WriteElementString("axis_label", "time");
                            write.WriteElementString("unit_symbol", "s");
                            write.WriteEndElement(); // end horz_axis

                            write.WriteStartElement(VERT_AXIS);
                            write.WriteElementString("axis_label", "volume");
                            write.WriteElementString("unit_symbol", "l");
                            write.WriteEndElement(); // end vert_axis

                            write.WriteEndElement();//end graph
                        }
                        else if (c_block.TestTitle.Equals("relaxed spirometry"))
                        {
                            // Relaxed results follow the same title and value pattern. IC, TV,
                            // ERV, IRV, Quality and VC appear in both lists, but here VC comes
                            // near the end, after Quality.
                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "EVC");
                            write.WriteElementString("value", c_block.EVC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "IVC");
                            write.WriteElementString("value", c_block.IVC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "IC");
                            write.WriteElementString("value", c_block.IC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "TV");
                            write.WriteElementString("value", c_block.TV);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "ERV");
                            write.WriteElementString("value", c_block.ERV);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "IRV");
                            write.WriteElementString("value", c_block.IRV);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FRC");
                            write.WriteElementString("value", c_block.FRC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "RV");
                            write.WriteElementString("value", c_block.RV);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "TLC");
                            write.WriteElementString("value", c_block.TLC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "RV_TLC");
                            write.WriteElementString("value", c_block.RV_TLC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "FRC_TLC");
                            write.WriteElementString("value", c_block.FRC_TLC);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "BF");
                            write.WriteElementString("value", c_block.BF);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "TI");
                            write.WriteElementString("value", c_block.TI);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "TE");
                            write.WriteElementString("value", c_block.TE);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "TI_T_TOT");
                            write.WriteElementString("value", c_block.TI_T_TOT);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "TV_TI");
                            write.WriteElementString("value", c_block.TV_TI);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "Quality");
                            write.WriteElementString("value", c_block.Warning);
                            write.WriteEndElement();

                            write.WriteStartElement(TEST_RESULT);
                            write.WriteElementString("title", "VC");
                            write.WriteElementString("value", c_block.VC);
                            write.WriteEndElement();

                            // In a non-live export, sensor_type appears twice in a relaxed test:
                            // once above and once here.
                            write.WriteElementString("sensor_type", c_block.SensorType);

                            //VOLUME TIME GRAPH
                            write.WriteStartElement(GRAPH);
                            // The relaxed volume-time graph uses the same elements, labels and
                            // units as the forced one.
                            write.WriteElementString(GRAPH_TYPE, "Volume Time Graph");
                            write.WriteElementString(NUM_POINTS, c_block.VTLValues.ToString(CultureInfo.InvariantCulture));
                            write.WriteElementString(POINTS, c_block.VTL);
                            write.WriteStartElement(HORZ_AXIS);
                            write.WriteElementString("axis_label", "time");
                            write.WriteElementString("unit_symbol", "s");
                            write.WriteEndElement(); // end horz_axis

                            write.WriteStartElement(VERT_AXIS);
                            write.WriteElementString("axis_label", "volume");
                            write.WriteElementString("unit_symbol", "l");
                            write.WriteEndElement(); // end vert_axis
                            write.WriteEndElement();//end graph
                        }


                        // Closes the test element in every case, including tests whose title
                        // matched neither branch.
                        write.WriteEndElement();//end exam test

                    } // test for loop

                    // Closes the exam even when its test list is empty. That gives an exam element
                    // with no test children, which in live output is an empty exam element.
                    write.WriteEndElement(); // end PatientExam
                } // exam for loop
                // The start and end tags balance only once these last two end calls have run. An
                // exception before them jumps to a catch, and the partly filled builder is
                // discarded.
                write.WriteEndElement();//end Patient

                write.WriteEndElement(); // end FenvoRo

            }
            // A failed export returns null, not the part written so far. The callers run on the
            // comms threads, where an exception would end the program.
            catch (ArgumentNullException)
            {
                // ArgumentNullException has to be caught before ArgumentException because it
                // derives from it, and C# rejects a catch for a derived type placed after one for
                // its base. All three clauses return the same null.
                return null;
            }
            catch (InvalidOperationException)
            {
                // XmlWriter throws InvalidOperationException when a call does not fit its current
                // state, for example an attribute written after element content.
                return null;
            }
            catch (ArgumentException)
            {
                // Covers the remaining argument errors XmlWriter can raise, such as a value
                // containing a character that XML text cannot hold.
                return null;
            }
            finally
            {
                // Close flushes the buffered output into XMLbuilder, so it must run before
                // ToString.
                write.Close();
                // The patient-id-only flag applies to one call only and is cleared even when the
                // call fails.
                m_bIsPatIdOnly = false;
            }

            // Reached only when no exception was caught. The finally block has already closed the
            // writer, so the builder holds the complete text.
            return XMLbuilder.ToString();

        }
    }
}
