/*
 * Parses SpiroPro records received as byte buffers into patient and test objects, then groups the
 * tests into exams for an XML writer. PopulatePatient reads fixed-width text fields from a patient
 * block. PopulateMeasurement reads a measurement block into the one shared m_testData, then
 * decodes its curve samples into time, volume and flow strings and graph points. Because
 * m_testData is reused, callers take a copy with cloneTestData after each measurement and later
 * pass the collected list to SeparateExams, which splits it into exams stored on m_patient.
 * AddToDatabase writes the patient and then clears all patient and exam state so the instance can
 * be reused.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Device
{
    // -----------------------------------------------------------------------------
    // SpiroPro Data format
    // -----------------------------------------------------------------------------
    class SpiroProFormatData
    {
        #region Members
        /// <summary>
        /// This object is reused for every measurement and each PopulateMeasurement overwrites it.
        /// Call cloneTestData before the next measurement to keep its values.
        /// </summary>
        TestData m_testData = new TestData();
        /// <summary>
        /// This is the exam being assembled. When an exam is complete, a clone is added to
        /// m_patient and this instance is cleared for the next exam.
        /// </summary>
        ExamData m_exam = new ExamData();
        public PatientData m_patient = new PatientData();

        /// <summary>
        /// FVL volumes are copied from the VTL volumes, or shifted up when the curve ends below
        /// zero. Both lists hold one entry per recorded point.
        /// </summary>
        public List<string> FvlVolumeValues = new List<string>();
        public List<string> VtlVolumeValues = new List<string>();

        /// <summary>
        /// The time and flow lists, like the two volume lists, are cleared at the start of each
        /// PopulateGraphData. They hold invariant-culture number strings, one entry per recorded
        /// point.
        /// </summary>
        public List<string> timeValues = new List<string>();
        public List<string> flowValues = new List<string>();

        /// <summary>
        /// Holds a copy of the measurement with one leading zero byte. It is built when the buffer
        /// does not start with the one-byte identifier field.
        /// </summary>
        byte[] tmpBuf;

        /// <summary>
        /// This mask keeps the low 14 bits of a raw sample, which hold the flow magnitude in
        /// thousandths.
        /// </summary>
        const int TYPE_MASK = 16383; // ~(FLOW_M_100ms_ELASPSED);  /* 100ms transitions not allowed in a test curve, so remove from value */
        /// <summary>
        /// This is bit 14 of a raw sample. When it is clear, the sample counts as one fixed volume
        /// step; when it is set, only time advances.
        /// </summary>
        const UInt16 FLOW_M_100ms_ELASPSED = 16384; // (UInt16) (1 << FLOW_M_100ms_ELASPSED_BIT);  /* bit set to indicate 100ms of extracted data not meeting extraction */
        /// <summary>
        /// The volume added or removed for each sample whose bit 14 is clear. It is also the
        /// numerator of that sample's time increment.
        /// </summary>
        const float flowM100 = 0.04f;

        /// <summary>
        /// These are test type codes as read from the TestType field. They choose the test titles,
        /// the exam boundaries and which sum curves are kept.
        /// </summary>
        const int ATS_POST_SUM_CURVE = 194;
        const int ATS_POST_TRIAL = 130;
        const int ATS_PRE_SUM_CURVE = 193;
        const int ATS_PRE_TRIAL = 129;
        const int ENV_POST = 2;
        const int ENV_PRE = 1;
        const int RELAXED_TEST = 8;
        const int SPO2_TEST = 3;
        const int SIX_MINUTE_WALK_TEST = 5;

        #endregion

        /// <summary>
        ///  Copy patient data to local buffer
        ///  
        /// </summary>
        /// <param name="patient"></param>
        public void PopulatePatient(byte[] patient)
        {
            try
            {
                // Each field sits at a fixed offset and width, starting where the previous field
                // ends. For example, ID starts at 4 for 21 bytes and LastName at 25.
                m_patient.Number = CommsUtilities.ConvertToString(patient, 0, 4);
                m_patient.ID = CommsUtilities.ConvertToString(patient, 4, 21);
                m_patient.LastName = CommsUtilities.ConvertToString(patient, 25, 21);
                m_patient.FirstName = CommsUtilities.ConvertToString(patient, 46, 21);
                string date = null;
                // If the date fails to parse, a message box shows the error and the raw text, and
                // the remaining fields are still read. Year, Month and Day then keep whatever
                // values they had before.
                try
                {
                    DateTime patDate;
                    date = CommsUtilities.ConvertToString(patient, 67, 11);
                    patDate = CommsUtilities.ParseDateTime(date);
                    m_patient.Year = patDate.Year.ToString();
                    m_patient.Month = patDate.Month.ToString();
                    m_patient.Day = patDate.Day.ToString();
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message + Environment.NewLine + date, ""); 
                }
                m_patient.ShortName = CommsUtilities.ConvertToString(patient, 78, 5);
                m_patient.Age = CommsUtilities.ConvertToString(patient, 83, 4);
                string strGender;
                strGender = CommsUtilities.ConvertToString(patient, 87, 4);
                m_patient.Height = CommsUtilities.ConvertToString(patient, 91, 4);
                int temp;
                // The weight field is multiplied by 10 and stored as text; for example, "72"
                // becomes "720". Non-numeric text throws here and ends the whole parse.
                temp = int.Parse(CommsUtilities.ConvertToString(patient, 95, 4), NumberFormatInfo.InvariantInfo) * 10;
                m_patient.Weight = temp.ToString(CultureInfo.InvariantCulture); //Weight in grams
                string strEthnic;
                strEthnic = CommsUtilities.ConvertToString(patient, 99, 4);
                m_patient.PredVC = CommsUtilities.ConvertToString(patient, 103, 7);
                m_patient.PredFVC = CommsUtilities.ConvertToString(patient, 110, 7);
                m_patient.PredFEV1 = CommsUtilities.ConvertToString(patient, 117, 7);
                m_patient.PredFev1_FVC = CommsUtilities.ConvertToString(patient, 124, 7);
                m_patient.PredPEF = CommsUtilities.ConvertToString(patient, 131, 7);
                m_patient.PredMEF = CommsUtilities.ConvertToString(patient, 138, 7);
                m_patient.PredMEF50 = CommsUtilities.ConvertToString(patient, 145, 7);
                m_patient.PredMEF75 = CommsUtilities.ConvertToString(patient, 152, 7);
                m_patient.PredMMEF = CommsUtilities.ConvertToString(patient, 159, 7);
                m_patient.PredFEV6 = CommsUtilities.ConvertToString(patient, 166, 7);
                m_patient.PredFEV1_FEV6 = CommsUtilities.ConvertToString(patient, 173, 7);
                m_patient.PredAuthor = CommsUtilities.ConvertToString(patient, 180, 4);
                m_patient.NumMeasurement = CommsUtilities.ConvertToString(patient, 184, 4);
                m_patient.PredERV = CommsUtilities.ConvertToString(patient, 188, 7);
                m_patient.PredIC = CommsUtilities.ConvertToString(patient, 195, 7);
                m_patient.PredVT = CommsUtilities.ConvertToString(patient, 202, 7);
                m_patient.PredMV = CommsUtilities.ConvertToString(patient, 209, 7);

                // These three values are not in the patient block, so they are set to fixed
                // defaults.
                m_patient.Smoking = "none";
                m_patient.Factor = "100";
                m_patient.DysnopeaScore = "0";

                // Code 1 maps to female; 0 and any other number map to male. Non-numeric gender
                // text throws.
                switch (int.Parse(strGender, NumberFormatInfo.InvariantInfo))
                {
                    case 0:
                        m_patient.Gender = "male";
                        break;
                    case 1:
                        m_patient.Gender = "female";
                        break;
                    default:
                        m_patient.Gender = "male"; // assume male
                        break;
                }

                // Codes 0, 1, 3, 4 and 5 have names. Code 2 and any other number fall through to
                // "other".
                switch (int.Parse(strEthnic, NumberFormatInfo.InvariantInfo))
                {
                    case 0:
                        m_patient.Ethnic = "non caucasian";
                        break;
                    case 1:
                        m_patient.Ethnic = "caucasian";
                        break;
                    case 3:
                        m_patient.Ethnic = "asian";
                        break;
                    case 4:
                        m_patient.Ethnic = "hispanic";
                        break;
                    case 5:
                        m_patient.Ethnic = "african";
                        break;
                    default:
                        m_patient.Ethnic = "other";
                        break;
                }
            }
            catch (Exception e)
            { throw (e); }
        }

        /// <summary>
        ///  Copies the spirometry and the airway resistance data into the local array
        /// </summary>
        /// <param name="measurement"></param>
        public void PopulateMeasurement(byte[] measurement, float firmwareVersion)
        {
            /* if the first byte is not zero, then this means that this measurement data was retrieved from the device
             * it's safe to compare against the '!' character as this byte will never be seen in any other codepage in in our specific case 
             */

            if (measurement[0] == '!' || measurement[0] == '"' || measurement[0] == '#' || measurement[0] == '$' || measurement[0] == '%' || measurement[0] == 0)
                FillMeasurements(measurement, firmwareVersion);
            else
            {
                //otherwise, we will need to add some padding to the top of the buffer.
                tmpBuf = new byte[measurement.Length + 1];
                // Shifting the data one byte right lines up every later offset in
                // FillMeasurements, and the inserted zero is read as the identifier.
                tmpBuf[0] = 0;
                // The whole measurement is copied, starting at index 1 of the buffer that is one
                // byte longer, so it fits exactly.
                CommsUtilities.CopyArray(measurement, measurement.GetLowerBound(0), tmpBuf, tmpBuf.GetLowerBound(0) + 1, measurement.Length);
                FillMeasurements(tmpBuf, firmwareVersion);
            }


            // Graph decoding always uses the unpadded measurement buffer. Its offsets come from
            // the fields FillMeasurements just stored.
            PopulateGraphData(measurement);

            // Do not add test array to exam at this point. Wait until ALL of the tests have been generated
        }
        /// <summary>
        /// Reads the fields in order and advances nPos by each field's width. Some fields exist
        /// only from certain firmware versions, so a wrong version shifts every field read after
        /// that point.
        /// </summary>
        private void FillMeasurements(byte[] measurement, float firmware)
        {
            int nPos = 0;
            m_testData.DataIdentifier = CommsUtilities.ConvertToString(measurement, nPos, 1);
            nPos = nPos + 1;
            m_testData.OffSetExp = CommsUtilities.ConvertToString(measurement, nPos, 6);
            nPos = nPos + 6;
            m_testData.OffSetInsp = CommsUtilities.ConvertToString(measurement, nPos, 6);
            nPos = nPos + 6;
            m_testData.NumExp = CommsUtilities.ConvertToString(measurement, nPos, 6);
            nPos = nPos + 6;
            m_testData.NumInsp = CommsUtilities.ConvertToString(measurement, nPos, 6);
            nPos = nPos + 6;
            m_testData.TestType = CommsUtilities.ConvertToString(measurement, nPos, 6);
            nPos = nPos + 6;
            m_testData.AtsNum = CommsUtilities.ConvertToString(measurement, nPos, 4);
            nPos = nPos + 4;
            m_testData.AccordingMeas = CommsUtilities.ConvertToString(measurement, nPos, 4);
            nPos = nPos + 4;
            m_testData.PatNumber = CommsUtilities.ConvertToString(measurement, nPos, 4);
            nPos = nPos + 4;
            // Date and time are separate 11- and 9-character fields. Unlike the patient date, a
            // value that fails to parse here throws and ends the read.
            DateTime testDate = CommsUtilities.ParseDateTime(CommsUtilities.ConvertToString(measurement, nPos, 11));
            nPos = nPos + 11;
            m_testData.Year = testDate.Year.ToString();
            m_testData.Month = testDate.Month.ToString();
            m_testData.Day = testDate.Day.ToString();
            DateTime testTime = CommsUtilities.ParseDateTime(CommsUtilities.ConvertToString(measurement, nPos, 9));
            nPos = nPos + 9;
            m_testData.Hour = testTime.Hour.ToString();
            m_testData.Minute = testTime.Minute.ToString();
            m_testData.Second = testTime.Second.ToString();
            m_testData.VC = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.FVC = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.FEV05 = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.FEV1 = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.FEV3 = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.FEV6 = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.PEF = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.MEF25 = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.MEF50 = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.MEF75 = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.MMEF = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.PIF = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.FIV1 = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.MIF50 = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.FIVC = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.FER = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.FEV1_FEV6 = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            // ERV, IC, TV and BF are present only from firmware 2.2. Older records go straight
            // from FEV1_FEV6 to REX.
            if (firmware >= 2.2f)
            {
                m_testData.ERV = CommsUtilities.ConvertToString(measurement, nPos, 7);
                nPos = nPos + 7;
                m_testData.IC = CommsUtilities.ConvertToString(measurement, nPos, 7);
                nPos = nPos + 7;
                m_testData.TV = CommsUtilities.ConvertToString(measurement, nPos, 7);
                nPos = nPos + 7;
                m_testData.BF = CommsUtilities.ConvertToString(measurement, nPos, 7);
                nPos = nPos + 7;
            }
            m_testData.REX = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.EXP = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.VC_MAX = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.Age = CommsUtilities.ConvertToString(measurement, nPos, 4);
            nPos = nPos + 4;
            m_testData.Gender = CommsUtilities.ConvertToString(measurement, nPos, 4);
            nPos = nPos + 4;
            m_testData.Ethnic = CommsUtilities.ConvertToString(measurement, nPos, 4);
            nPos = nPos + 4;
            m_testData.Height = CommsUtilities.ConvertToString(measurement, nPos, 4);
            nPos = nPos + 4;
            int temp;
            try
            {
                // If the weight field is not a number, the weight is stored as zero and the offset
                // still moves past the field.
                temp = int.Parse(CommsUtilities.ConvertToString(measurement, nPos, 4), NumberFormatInfo.InvariantInfo) * 10;
                nPos = nPos + 4;
                m_testData.Weight = temp.ToString(CultureInfo.InvariantCulture); //Weight in grams
            }
            catch (FormatException) { m_testData.Weight = "0"; nPos = nPos + 4; }
            // The offset here is the same whether or not the weight parsed, because both paths
            // skip 4 bytes.
            m_testData.AtsError = CommsUtilities.ConvertToString(measurement, nPos, 6);
            nPos = nPos + 6;
            m_testData.CalInsp = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.CalExp = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.Medication = CommsUtilities.ConvertToString(measurement, nPos, 9);
            nPos = nPos + 9;
            m_testData.Concentration = CommsUtilities.ConvertToString(measurement, nPos, 9);
            nPos = nPos + 9;
            m_testData.CalDateTime = CommsUtilities.ConvertToString(measurement, nPos, 17);
            nPos = nPos + 17;
            m_testData.AmbDateTime = CommsUtilities.ConvertToString(measurement, nPos, 17);
            nPos = nPos + 17;
            m_testData.Temperature = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.Pressure = CommsUtilities.ConvertToString(measurement, nPos, 7);
            nPos = nPos + 7;
            m_testData.Humidity = CommsUtilities.ConvertToString(measurement, nPos, 4);
            nPos = nPos + 4;
            m_testData.Identifier = CommsUtilities.ConvertToString(measurement, nPos, 6);
            nPos = nPos + 6;
            m_testData.PreIdentifier = CommsUtilities.ConvertToString(measurement, nPos, 6);
            nPos = nPos + 6;
            m_testData.PredAuthor = CommsUtilities.ConvertToString(measurement, nPos, 4);
            nPos = nPos + 4;
            // SpO2 and pulse fields exist only from firmware 2.1.
            if (firmware >= 2.1f)
            {
                m_testData.Sp02 = CommsUtilities.ConvertToString(measurement, nPos, 4);
                nPos = nPos + 4;
                m_testData.Pulse = CommsUtilities.ConvertToString(measurement, nPos, 4);
                nPos = nPos + 4;
            }
            m_testData.FGestellt = CommsUtilities.ConvertToString(measurement, nPos, 4);
            nPos = nPos + 4;
            m_testData.FBeantwortet = CommsUtilities.ConvertToString(measurement, nPos, 4);
            nPos = nPos + 4;
            m_testData.CDay = CommsUtilities.ConvertToString(measurement, nPos, 4);
            nPos = nPos + 4;
            m_testData.YSmoked = CommsUtilities.ConvertToString(measurement, nPos, 4);
            nPos = nPos + 4;
            m_testData.InterpreErg = CommsUtilities.ConvertToString(measurement, nPos, 4);
            nPos = nPos + 4;

            // From 2.2 an interpretation text and breathing parameters follow. Version 2.3 adds
            // EichVol and 2.31 adds Settings. The checks are nested, so each version also reads
            // all fields of the lower versions.
            if (firmware >= 2.2f)
            {
                m_testData.IText = CommsUtilities.ConvertToString(measurement, nPos, 31); // 30 chars + null char
                nPos = nPos + 31;
                m_testData.TI = CommsUtilities.ConvertToString(measurement, nPos, 7);
                nPos = nPos + 7;            // Inspiration time,[s]
                m_testData.TE = CommsUtilities.ConvertToString(measurement, nPos, 7);
                nPos = nPos + 7;            // Expiration time,[s]
                m_testData.MV = CommsUtilities.ConvertToString(measurement, nPos, 7);
                nPos = nPos + 7;            // Minute Volume L/min
                m_testData.TV_TI = CommsUtilities.ConvertToString(measurement, nPos, 7);
                nPos = nPos + 7;            // Breath Volume / Time from RingBuffer  L/s
                m_testData.TIPercent = CommsUtilities.ConvertToString(measurement, nPos, 7);
                nPos = nPos + 7;        // relative insp. time [%]
                m_testData.PtCode = CommsUtilities.ConvertToString(measurement, nPos, 4);
                nPos = nPos + 4;
                // individual patient code from pernr[4]
                m_testData.TestID = CommsUtilities.ConvertToString(measurement, nPos, 6);
                nPos = nPos + 6;
                // internal test ID
                if (firmware >= 2.3f)
                {
                    m_testData.EichVol = CommsUtilities.ConvertToString(measurement, nPos, 4);
                    nPos = nPos + 4;
                    if (firmware >= 2.31f)
                    {
                        m_testData.Settings = CommsUtilities.ConvertToString(measurement, nPos, 4);
                        nPos = nPos + 4;
                    }
                }
            }


            // initialise VC and ManualBest - they will be overwritten when we separate the exams
            m_testData.EVC = m_testData.VC;
            m_testData.ManualBest = "false";

            // A relaxed test becomes baseline relaxed spirometry. Pre codes (1, 129, 193) become
            // baseline forced spirometry, and post codes (2, 130, 194) become post 1 forced
            // spirometry. SPO2 and unlisted codes leave StrTestType and TestTitle as the previous
            // measurement set them, since m_testData is shared.
            switch (int.Parse(m_testData.TestType, NumberFormatInfo.InvariantInfo))
            {
                case RELAXED_TEST:
                    m_testData.StrTestType = "baseline";
                    m_testData.TestTitle = "relaxed spirometry";
                    break;
                case ENV_PRE:
                case ATS_PRE_TRIAL:
                case ATS_PRE_SUM_CURVE:
                    m_testData.StrTestType = "baseline";
                    m_testData.TestTitle = "forced spirometry";
                    break;
                case ENV_POST:
                case ATS_POST_TRIAL:
                case ATS_POST_SUM_CURVE:
                    m_testData.StrTestType = "post 1";
                    m_testData.TestTitle = "forced spirometry";
                    break;
                case SPO2_TEST:
                    break;
            }

        }

        /// <summary>
        /// Walks the curve samples from OffSetExp, two bytes each, and builds parallel time, volume
        /// and flow strings. It then turns them into VTL and FVL graph points on m_testData. It
        /// relies on FillMeasurements having set NumExp, NumInsp, OffSetExp and TestType first.
        /// </summary>
        private void PopulateGraphData(byte[] measurement)
        {
            // NumExp and NumInsp are byte counts, so halving gives sample counts. For example, 200
            // and 100 bytes give 100 + 50 = 150 samples. Samples before index nExpSize keep a
            // positive flow and the rest are negated.
            int nExpSize = (int.Parse(m_testData.NumExp, NumberFormatInfo.InvariantInfo) / 2);
            int nInspSize = (int.Parse(m_testData.NumInsp, NumberFormatInfo.InvariantInfo) / 2);
            int nOffsetExp = int.Parse(m_testData.OffSetExp, NumberFormatInfo.InvariantInfo);
            int nCount = nExpSize + nInspSize;
            FvlVolumeValues.Clear();
            VtlVolumeValues.Clear();
            flowValues.Clear();
            timeValues.Clear();
           
            // Nothing is decoded when there are no samples or the offset leaves no room for a
            // two-byte sample. The lists then stay empty and VTL, FVL and TotalTime keep their
            // earlier values.
            if (nCount > 0 && nOffsetExp >= 0 && nOffsetExp < measurement.Length - 1)
            {
                float tVol = 0.0f; //recalculated volume
                float tInc = 0.0f; //time increment
                float flow = 0.0f; //flow value

                int nPos = nOffsetExp;
                // Samples are little-endian, low byte first. For example, bytes 0xE8 then 0x03
                // give 1000, which stays 1000 after masking and becomes a flow of 1.0.
                UInt16 raw = (UInt16)((measurement[nOffsetExp + 1] << 8) | measurement[nOffsetExp]);     // grab the next point

                // The loop runs up to nCount + 1 times. Each pass first records the values reached
                // so far, so entry 0 is the origin (0, 0, 0) and the last entry reflects every
                // decoded sample.
                for (int i = 0; i <= nCount; i++)
                {
                    bool exp = (i >= nExpSize) ? true : false;

                    flowValues.Add(flow.ToString(CultureInfo.InvariantCulture));
                    String temp = Convert.ToString(((float)Math.Round(tVol, 3)), CultureInfo.InvariantCulture);
                    VtlVolumeValues.Add(temp);
                    timeValues.Add(Convert.ToString(((float)Math.Round(tInc, 3)), CultureInfo.InvariantCulture));
                    // The value 0xFFFF marks the end, whether the device sent it or the buffer
                    // check below forced it. The loop stops after recording the current point, so
                    // that point is still listed.
                    if (UInt16.MaxValue == raw) // found trailing data point
                        break;     // some devices send offset / EndOfTest `data point`
                    flow = (float)Math.Round(((raw & TYPE_MASK) / 1000.0f), 3);    // flow (nicht freigestellt)
                    // Samples from index nExpSize onward get a negative flow. This also makes
                    // their volume steps subtract below.
                    if (exp == true)
                        flow = -flow;
                    // Forced tests derive time from volume steps divided by flow. Relaxed tests
                    // use a fixed 0.125 per sample and never change the volume.
                    if (RELAXED_TEST != int.Parse(m_testData.TestType, NumberFormatInfo.InvariantInfo))
                    {
                        // A sample with bit 14 clear moves the volume by 0.04 and the time by 0.04
                        // divided by the flow; for example, a flow of 2.0 adds 0.02. For negated
                        // samples both terms are subtracted, so time still increases. A flow of
                        // zero changes the volume but not the time.
                        if ((raw & FLOW_M_100ms_ELASPSED) == 0)  // 100 millisec signal
                        {
                            if (exp == true)
                            {
                                tVol = tVol - (flowM100);       // calculated volume from flow-time data
                                if (0.0f != flow)
                                    tInc = tInc - flowM100 / flow;
                            }
                            else
                            {
                                tVol = tVol + flowM100;        // calculated volume from flow-time data
                                if (0.0f != flow)
                                    tInc = tInc + flowM100 / flow;
                            }
                        }
                        else
                        {
                            // With bit 14 set, the volume is unchanged and time advances 0.010.
                            tInc = tInc + 0.010f;
                        }   //  end if

                    }
                    else // relaxed test
                    {
                        tInc = tInc + 0.125f;
                    }
                    nPos = nPos + 2;
                    // A sample needs two bytes. When fewer than two remain, the end marker is
                    // forced so the next pass records its point and stops.
                    if (nPos < measurement.Length - 1)
                        raw = (UInt16)((measurement[nPos + 1] << 8) | measurement[nPos]);     // grab the next point    
                    else
                        raw = UInt16.MaxValue;     // end of buffer reached, treat as trailing data point

                } // end for

                // The total time is the elapsed time after the last decoded sample.
                m_testData.TotalTime = tInc;

                // we are now populating the arrays differently for FVL and VTL
                // VTL and FVL are dependent on the testtype and the volume.
                m_testData.VTLValues = 0;
                m_testData.FVLValues = 0;
                // Relaxed tests plot flow against time in VTL and leave FVL at zero points. Forced
                // tests plot volume against time in VTL and flow against shifted volume in FVL.
                if (RELAXED_TEST == int.Parse(m_testData.TestType, NumberFormatInfo.InvariantInfo))
                {
                    // The lists are filled in step, so their counts match and the graph is built.
                    // The count is cast to short before SetGraphPoints uses it.
                    if (timeValues.Count == VtlVolumeValues.Count)
                    {
                        m_testData.VTLValues = (short)(flowValues.Count);
                        m_testData.VTL = CommsUtilities.SetGraphPoints(timeValues, flowValues, m_testData.VTLValues);
                    }
                }
                else /* forced spirometry test */
                {
                    if (timeValues.Count == VtlVolumeValues.Count)
                    {
                        m_testData.VTLValues = (short)(VtlVolumeValues.Count);
                        m_testData.VTL = CommsUtilities.SetGraphPoints(timeValues, VtlVolumeValues, m_testData.VTLValues);
                    }
                    // The end volume is the last recorded entry, or the entry at index nCount - 1
                    // when the list holds nCount + 1 entries.
                    float volEnd = float.Parse(VtlVolumeValues[Math.Min(nCount, VtlVolumeValues.Count) - 1], NumberFormatInfo.InvariantInfo);

                    float volResult;
                    // When the end volume is negative, every point is shifted up by its magnitude
                    // and rounded to two places. For example, with an end of -3.2, -3.2 becomes 0
                    // and 0 becomes 3.2.
                    if (volEnd < 0) //need to offset it so it doesnt go negative
                    {
                        for (int j = 0; j < VtlVolumeValues.Count; j++)
                        {
                            volResult = (float)Math.Round(float.Parse(VtlVolumeValues[j], NumberFormatInfo.InvariantInfo) - volEnd, 2);
                            FvlVolumeValues.Add(volResult.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    else //otherwise, volumeArray and volumeArray2 are identical
                    {
                        FvlVolumeValues.AddRange(VtlVolumeValues);

                    }

                    // FVL points are built from the shifted volumes and the signed flows, which
                    // have the same length.
                    if (flowValues.Count == FvlVolumeValues.Count)
                    {
                        m_testData.FVLValues = (short)(flowValues.Count);
                        m_testData.FVL = CommsUtilities.SetGraphPoints(FvlVolumeValues, flowValues, m_testData.FVLValues);
                    }
                }


            } // end if
        }

        /// <summary>
        ///  Determines the tests which have been performed with in one exam and populates the ArrayLists
        /// </summary>
        /// 	
        public void SeparateExams(ArrayList testData)
        {
            // Works in two passes. The first makes each relaxed test its own exam and drops
            // six-minute-walk and SpO2 entries. The second groups the remaining tests in list
            // order into exams that end where IsEndOfExam finds a boundary. The list passed in is
            // changed in place.
            int j = 0;
            // first build any relaxed tests
            for (; j < testData.Count; j++)
            {
                TestData td = (TestData)testData[j];
                if (int.Parse(td.TestType, NumberFormatInfo.InvariantInfo) == RELAXED_TEST)
                {
                    //testData exam... add it
                    m_exam.AddTest(td);
                    // A single relaxed test is finished into its own exam at once, with its date
                    // and body data taken from that test.
                    m_exam.m_testsArray.Reverse();
                    PopulateExam();
                    // now we need to deep copy the exam and pass it on
                    m_patient.m_examArray.Add(m_exam.Clone());
                    m_exam.Clear();
                    // remove it from the list
                    testData.RemoveAt(j);
                    // After RemoveAt, the next entry moves into slot j, so stepping j back keeps
                    // it from being skipped.
                    j--;
                }
                else if (int.Parse(td.TestType, NumberFormatInfo.InvariantInfo) == SIX_MINUTE_WALK_TEST)
                {
                    testData.RemoveAt(j); //remove six walk tests
                    // Walk tests produce no exam. They are only removed, with the same index
                    // step-back.
                    j--;
                }
                else if (int.Parse(td.TestType, NumberFormatInfo.InvariantInfo) == SPO2_TEST)
                {
                    testData.RemoveAt(j); //remove SPO2 tests
                    j--;
                }
            }

            j = 0;
            for (; j < testData.Count; j++)
            {
                TestData td = (TestData)testData[j];
                m_exam.AddTest(td);
                // Tests accumulate in m_exam until a boundary is found. The exam is then finished,
                // cloned into the patient and cleared before the next test.
                if (IsEndOfExam(testData, j))
                {
                    // After reversal, the first entry is the last test added. PopulateExam takes
                    // the exam's date and body data from it.
                    m_exam.m_testsArray.Reverse();
                    int i;
                    // Sum-curve tests (193, 194) are removed unless IsSumCurveOnly says the exam
                    // needs them. That check runs on the position before any removal, and i is
                    // stepped back so the next test is not skipped.
                    for (i = 0; i < m_exam.m_testsArray.Count; i++) //need to be able to remove postsumcurve from exam
                    {
                        bool isSumCurveOnly = IsSumCurveOnly(m_exam.m_testsArray, i);
                        td = (TestData)m_exam.m_testsArray[i];
                        if (!isSumCurveOnly)
                        {
                            if (((int.Parse(td.TestType, NumberFormatInfo.InvariantInfo) == ATS_POST_SUM_CURVE) || (int.Parse(td.TestType, NumberFormatInfo.InvariantInfo) == ATS_PRE_SUM_CURVE)))
                            {
                                m_exam.m_testsArray.RemoveAt(i);
                                i--;
                            }
                        }
                    }
                    PopulateExam();
                    // now we need to deep copy the exam and pass it on
                    m_patient.m_examArray.Add(m_exam.Clone());
                    m_exam.Clear();
                }
            }
        }

        /// <summary>
        /// This copies the test array into the final exam
        /// </summary>
        /// 
        private void PopulateExam()
        {
            // next populate the exam with the correct, global version of height weight and dspnoea
            TestData td = (TestData)m_exam.m_testsArray[0];
            // Exam date, time, height and weight come from the first test in the array. An exam
            // with no tests would throw on the index above.
            m_exam.Year = td.Year;
            m_exam.Month = td.Month;
            m_exam.Day = td.Day;
            m_exam.Hour = td.Hour;
            m_exam.Minute = td.Minute;
            m_exam.Second = td.Second;
            m_exam.Height = td.Height;
            m_exam.Weight = td.Weight;
            m_exam.DypsnopeaScore = "0";
        }

        /// <summary>
        /// Returns true when the test at nTest is a sum curve that must stay. That is a pre sum
        /// curve alone or in first position, or a post sum curve after a pre sum curve, pre trial,
        /// type 2 or another post sum curve.
        /// </summary>
        private static bool IsSumCurveOnly(ArrayList examArray, int nTest)
        {
            TestData temp = (TestData)examArray[nTest];
            int currentTest = int.Parse(temp.TestType, NumberFormatInfo.InvariantInfo);

            if ((examArray.Count == 1) && (currentTest == ATS_PRE_SUM_CURVE))
                return true;

            if ((nTest == 0) && (currentTest == ATS_PRE_SUM_CURVE))
                return true;

            if ((nTest >= 1) && (currentTest == ATS_POST_SUM_CURVE))
            {
                temp = (TestData)examArray[nTest - 1];
                int previousTest = int.Parse(temp.TestType, NumberFormatInfo.InvariantInfo);
                if (previousTest == ATS_PRE_SUM_CURVE ||
                    previousTest == ATS_PRE_TRIAL ||
                    previousTest == 2 ||
                    previousTest == ATS_POST_SUM_CURVE)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// An exam ends at the last entry, or where the pair of this and the next test type appears
        /// in the list below. For example, 129 followed by 194 ends an exam, while 129 followed by
        /// 129 keeps both in the same exam.
        /// </summary>
        private static bool IsEndOfExam(ArrayList measurements, int i)
        {
            if ((measurements.Count == 1) || (measurements.Count == i + 1))//last or only test in the sequence so always end of exam
                return true;

            TestData t1 = (TestData)measurements[i];
            TestData t2 = (TestData)measurements[i + 1];
            int test1 = int.Parse(t1.TestType, NumberFormatInfo.InvariantInfo);
            int test2 = int.Parse(t2.TestType, NumberFormatInfo.InvariantInfo);

            // conditions when we are at the end of a sequence -> else we are in same exam
            if (((test1 == ATS_PRE_SUM_CURVE) && (test2 == ATS_PRE_SUM_CURVE)) ||
                ((test1 == ATS_PRE_SUM_CURVE) && (test2 == ATS_POST_SUM_CURVE)) ||
                ((test1 == ATS_PRE_TRIAL) && (test2 == ATS_POST_SUM_CURVE)) ||
                ((test1 == ATS_PRE_TRIAL) && (test2 == ATS_PRE_SUM_CURVE)) ||
                ((test1 == ATS_PRE_SUM_CURVE) && (test2 == ENV_POST)) ||
                ((test1 == ATS_PRE_TRIAL) && (test2 == ENV_PRE)) ||
                ((test1 == ATS_PRE_TRIAL) && (test2 == ENV_POST)) ||
                ((test1 == ENV_PRE) && (test2 == ATS_POST_SUM_CURVE)) ||
                ((test1 == ENV_PRE) && (test2 == ATS_PRE_SUM_CURVE)) ||
                ((test1 == ENV_PRE) && (test2 == ATS_PRE_TRIAL)) ||
                ((test1 == ENV_PRE) && (test2 == ENV_PRE)) ||
                ((test1 == ENV_PRE) && (test2 == ENV_POST)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Passes m_patient and its exams to XmlResultsWriter and returns the id it produces. All
        /// patient and exam state is cleared before returning.
        /// </summary>
        public string AddToDatabase(bool bIsLive)
        {
            XmlResultsWriter writer = new XmlResultsWriter();
            string id = writer.XMLResults(m_patient, bIsLive);
            ClearPatientDetails();
            return id;
        }

        /// <summary>
        /// Clears the patient fields, the working exam and the patient's collected exams, so the
        /// next patient starts with no exams.
        /// </summary>
        internal void ClearPatientDetails()
        {
            m_patient.Clear();
            m_exam.Clear();
            m_patient.EmptyPatient(); // Clear all of patient's exams
        }

        /// <summary>
        ///  Used to add relaxed tests which have been extracted from SpiroLab
        /// </summary>
        public void AddExam()
        {
            // Adds a copy of the working exam but does not clear the working exam.
            m_patient.m_examArray.Add(m_exam.Clone());
        }

        /// <summary>
        ///  Used to create an exam when using Live Data
        /// </summary>
        /// <param name="testArray"></param>
        public void CreateLiveExam(ArrayList testArray)
        {
            // Only the first test is added. An empty list leaves the working exam unchanged.
            if (testArray.Count > 0)
            {
                TestData td = (TestData)testArray[0];
                m_exam.AddTest(td); // we have added the first one, therefore now we have a test in the array
            }
        }

        /// <summary>
        /// Used to identify the type of test this is. used in SpiroWin
        /// </summary>
        /// <param name="testType"></param>
        public void SetTestType(string testType, string testTitle)
        {
            // Replaces the type and title that FillMeasurements chose for the current test data.
            m_testData.StrTestType = testType;
            m_testData.TestTitle = testTitle;
        }

        public Object cloneTestData()
        {
            // Returns a copy of the shared test data, which the next PopulateMeasurement would
            // otherwise overwrite.
            return m_testData.Clone();
        }
    }
}
