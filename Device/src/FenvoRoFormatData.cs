/*
 * Turns fixed-layout byte records from spirometry devices into shared patient, exam and test
 * objects, then writes the patient to an XML results file. A typical upload calls PopulatePatient
 * or PopulateMK8Patient, then PopulateExam, which picks a results module by exam type, then a
 * test-header call, then a results call that passes the raw bytes with m_test and m_exam to that
 * module. AddExam stores the exam on the patient, and AddToDatabase writes everything and clears
 * it. Multi-byte numbers are read high byte first. Helpers also check calibration from the first
 * stored test, format history buffers and list upgrade files.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Threading;
using System.IO;	//where we'll be reading

namespace Device
{
    /// <summary>
    /// Holds one patient, one exam and one test at a time. Each Populate call overwrites fields of
    /// these shared objects, so callers must finish with one record before decoding the next.
    /// </summary>
    internal class FenvoRoFormatData
	{
		#region Data types
        /// <summary>
        /// Current test header, filled by PopulateTest or PopulateMk8Test and passed into every
        /// results-module call, so decoded results attach to the most recently decoded test.
        /// </summary>
        TestData m_test = new TestData();
        /// <summary>
        /// Current exam. AddExam, ClearExam and ClearPatientDetails clear it so the next exam
        /// starts empty.
        /// </summary>
        ExamData m_exam = new ExamData();
		
		/// <summary>
		/// LF is used when decoding exam notes, where each line feed is replaced with the platform
		/// newline.
		/// </summary>
		public String CR=((char)'\r').ToString();
		public String LF=((char)'\n').ToString();
        /// <summary>
        /// Patient object. Made public so the calling application can display the
        /// details on each patient in turn.
        /// </summary>
        public PatientData m_patient = new PatientData();

        /// <summary>
        /// Set by exam type in PopulateExam or in the live-results methods. While it is null, every
        /// results method returns false without decoding anything.
        /// </summary>
        IFenvoRoResults m_resultsModule = null;
		/// <summary>
		/// Calibration-check outputs written by SendCalibCheck. Each keeps its previous value when
		/// a check returns false; the inspiratory volume also keeps it when only an expiratory
		/// manoeuvre is requested.
		/// </summary>
		private float m_expVolume = 0.0F;
		private float m_inspVolume = 0.0F;
		private float m_mmef = 0.0F;
		/// <summary>
		/// Manoeuvre codes for SendCalibCheck. Only EXP_AND_INSP_MAN causes the inspiratory volume
		/// to be read; any other value skips it.
		/// </summary>
		private const int EXP_MAN_ONLY = 0;
		private const int EXP_AND_INSP_MAN = 1;
		
		public float ExpVolume
		{
			get {return m_expVolume;}
		}

		public float InspVolume
		{
			get {return m_inspVolume;}
		}

		public float MMEF
		{
			get {return m_mmef;}
		}

		#endregion
		/// <summary>
		/// PM4 protocol
		/// Populates the patient structure.
		/// controller can then query on each attribut. i.e. first name etc...
		/// </summary>
		/// <param name="patient">A stream of bytes, containing patient details.</param>
		/// <param name="deviceName">The type of device the patient details came from.</param>
		/// <param name="bIsUploadNew">Indicates an upload of new patient records.</param>
		/// <returns><c>true</c> if the fields could be populated, <c>false</c> otherwise.</returns>
		public bool PopulatePatient(byte[] patient, DeviceFactory.EDeviceType deviceName, bool bIsUploadNew)
		{
			// Field offsets are ID 0-14, first name 16-27 and last name 29-40, then two-byte
			// numbers from 42, with single bytes for the day and month fields. Indexing past the
			// end of a short buffer throws IndexOutOfRangeException, which is caught below.
			try
			{
				m_patient.ID = CommsUtilities.ConvertToString(patient, 0 , 15 );
				m_patient.FirstName = CommsUtilities.ConvertToString(patient, 16 , 12 );
				m_patient.LastName = CommsUtilities.ConvertToString(patient, 29 , 12 );
				// The high byte comes first. Bytes 0x00,0xAF give 175, and bytes 0xFF,0xFE give -2
				// after the short cast.
				short gen = (short)(patient[42] << 8 | patient[43]);
				
				// Single-byte fields range from 0 to 255 and are formatted with the invariant
				// culture, so a zero byte becomes "0". The ID-only check below relies on this.
				m_patient.Day = Convert.ToInt32(patient[44]).ToString(CultureInfo.InvariantCulture);
				m_patient.Month = Convert.ToInt32(patient[45]).ToString(CultureInfo.InvariantCulture);
				m_patient.Year = Convert.ToString((short)(patient[46] << 8 | patient[47]), CultureInfo.InvariantCulture);
				m_patient.LastTestDay = Convert.ToInt32(patient[48]).ToString(CultureInfo.InvariantCulture);
				m_patient.LastTestMonth = Convert.ToInt32(patient[49]).ToString(CultureInfo.InvariantCulture);
				m_patient.LastTestYear = Convert.ToString((short)(patient[50] << 8 | patient[51]), CultureInfo.InvariantCulture);
				m_patient.Height = Convert.ToString((short)(patient[52] << 8 | patient[53]), CultureInfo.InvariantCulture);
				m_patient.Weight = Convert.ToString((short)(patient[54] << 8 | patient[55]), CultureInfo.InvariantCulture);
				short race = (short)(patient[56] << 8 | patient[57]);
				m_patient.Factor = Convert.ToString((short)(patient[58] << 8 | patient[59]), CultureInfo.InvariantCulture);
				m_patient.DysnopeaScore = Convert.ToString((short)(patient[60] << 8 | patient[61]), CultureInfo.InvariantCulture);
				
				// Any gender code other than 1 is reported as male.
				switch (gen)
				{
					case 0: m_patient.Gender = "male"; break;
					case 1: m_patient.Gender = "female"; break;
					default: m_patient.Gender = "male"; break;
				}

				// PM4 ethnic codes run from 0 to 6; any other value falls back to other.
				switch (race)
				{
					case 0: m_patient.Ethnic = "caucasian"; break;
					case 1: m_patient.Ethnic = "non caucasian"; break;
					case 2: m_patient.Ethnic = "african"; break;
					case 3: m_patient.Ethnic = "hispanic"; break;
					case 4: m_patient.Ethnic = "asian"; break;
					case 5: m_patient.Ethnic = "polynesian"; break;
					case 6: m_patient.Ethnic = "other"; break;
					default: m_patient.Ethnic = "other"; break;
				}

				// Only Microlab and Microloop records are tested for the ID-only case. This method
				// does not read Smoking, Occupation or ReferredBy, so those tests see whatever
				// m_patient already holds.
				if (deviceName == DeviceFactory.EDeviceType.DT_MICROLAB || deviceName == DeviceFactory.EDeviceType.DT_MICROLOOP)
				{
					// A patient record holding nothing but the ID
					if (bIsUploadNew
						&& !string.IsNullOrEmpty(m_patient.ID)
						&& m_patient.Year.Equals("0")
						&& m_patient.Month.Equals("0")
						&& m_patient.Day.Equals("0")
						&& m_patient.Height.Equals("0")
						&& m_patient.Weight.Equals("0")
						&& m_patient.DysnopeaScore.Equals("0")
						&& m_patient.Factor.Equals("0")
						&& string.IsNullOrEmpty(m_patient.Smoking)
						&& string.IsNullOrEmpty(m_patient.FirstName)
						&& string.IsNullOrEmpty(m_patient.LastName)
						&& string.IsNullOrEmpty(m_patient.Occupation)
						&& string.IsNullOrEmpty(m_patient.ReferredBy))
					{
						// The flag is static. This method sets it to true but never sets it back
						// to false.
						XmlResultsWriter.IsPatIdOnly = true;
					}
				}

				return true;
			}
			catch (IndexOutOfRangeException)
			{
				// clear all old value.
                m_patient.EmptyPatient();
				return false;
			}
		}

        /// <summary>
        /// MK8 variant of PopulatePatient. It uses the same layout up to byte 61, then adds a
        /// smoking code at 62-63 and occupation and referrer text at 64 and 94. The name fields are
        /// decoded with a code page chosen from the UI culture. Unlike PopulatePatient, any
        /// exception empties the patient and returns false.
        /// </summary>
        public bool PopulateMK8Patient(byte[] patient, DeviceFactory.EDeviceType deviceName, bool bIsUploadNew)
        {
            try
            {
                // Get the active language encoding
                Encoding encoding = null;
                // SpiroUSB2 records leave the encoding null, so their names always go through
                // CommsUtilities.ConvertToString.
                if (deviceName != DeviceFactory.EDeviceType.DT_SPIROUSB2)
                {
                    // Matching uses the UI culture's English name. Any other language leaves the
                    // encoding null and falls back to the default path.
                    if (Thread.CurrentThread.CurrentUICulture.EnglishName == "Russian")
                    {
                        encoding = Encoding.GetEncoding(1251); // Cyrillic ANSI
                    }
                    else if (Thread.CurrentThread.CurrentUICulture.EnglishName == "Chinese (Simplified)")
                    {
                        encoding = Encoding.GetEncoding(936); // Chinese simp
                    }
                    else if (Thread.CurrentThread.CurrentUICulture.EnglishName == "Chinese (Traditional)")
                    {
                        encoding = Encoding.GetEncoding(950); // Chinese trad
                    }
                    else if (Thread.CurrentThread.CurrentUICulture.EnglishName == "Polish")
                    {
                        encoding = Encoding.GetEncoding(1250); // Eastern European
                    }
                }

                if (encoding != null)
                {
                    // Patient details may use other encodings so convert them using the current language encoding
                    m_patient.ID = encoding.GetString(patient, 0, 15);
                    // GetString returns the whole fixed-width field, so the text is cut at the
                    // first NUL. Bytes 'A','B',0,0 give "AB"; a field with no NUL keeps all its
                    // characters.
                    if (m_patient.ID.IndexOf('\0') > -1)
                    {
                        m_patient.ID = m_patient.ID.Substring(0, m_patient.ID.IndexOf('\0'));
                    }

                    m_patient.FirstName = encoding.GetString(patient, 16, 12);
                    if (m_patient.FirstName.IndexOf('\0') > -1)
                    {
                        m_patient.FirstName = m_patient.FirstName.Substring(0, m_patient.FirstName.IndexOf('\0'));
                    }

                    m_patient.LastName = encoding.GetString(patient, 29, 12);
                    if (m_patient.LastName.IndexOf('\0') > -1)
                    {
                        m_patient.LastName = m_patient.LastName.Substring(0, m_patient.LastName.IndexOf('\0'));
                    }
                }
                else
                {
                    // Stay with the original method
                    m_patient.ID = CommsUtilities.ConvertToString(patient, 0, 15);
                    m_patient.FirstName = CommsUtilities.ConvertToString(patient, 16, 12);
                    m_patient.LastName = CommsUtilities.ConvertToString(patient, 29, 12);
                }

                short gen = (short)(patient[42] << 8 | patient[43]);

                m_patient.Day = Convert.ToInt32(patient[44]).ToString(CultureInfo.InvariantCulture);
                m_patient.Month = Convert.ToInt32(patient[45]).ToString(CultureInfo.InvariantCulture);
                m_patient.Year = Convert.ToString((short)(patient[46] << 8 | patient[47]), CultureInfo.InvariantCulture);
                m_patient.LastTestDay = Convert.ToInt32(patient[48]).ToString(CultureInfo.InvariantCulture);
                m_patient.LastTestMonth = Convert.ToInt32(patient[49]).ToString(CultureInfo.InvariantCulture);
                m_patient.LastTestYear = Convert.ToString((short)(patient[50] << 8 | patient[51]), CultureInfo.InvariantCulture);
                m_patient.Height = Convert.ToString((short)(patient[52] << 8 | patient[53]), CultureInfo.InvariantCulture);
                m_patient.Weight = Convert.ToString((short)(patient[54] << 8 | patient[55]), CultureInfo.InvariantCulture);
                short race = (short)(patient[56] << 8 | patient[57]);
                m_patient.Factor = Convert.ToString((short)(patient[58] << 8 | patient[59]), CultureInfo.InvariantCulture);
                m_patient.DysnopeaScore = Convert.ToString((short)(patient[60] << 8 | patient[61]), CultureInfo.InvariantCulture);
                // The two-byte smoking code is converted to text by CommsUtilities. The ID-only
                // check below compares that text with "0".
                m_patient.Smoking = CommsUtilities.ConvertSmokingIntToStr((short)(patient[62] << 8 | patient[63]));
                m_patient.Occupation = CommsUtilities.ConvertToString(patient, 64, 30);
                m_patient.ReferredBy = CommsUtilities.ConvertToString(patient, 94, 30);

                switch (gen)
                {
                    case 0: m_patient.Gender = "male"; break;
                    case 1: m_patient.Gender = "female"; break;
                    default: m_patient.Gender = "male"; break;
                }

                // The MK8 table uses 0, then continues from 2 to 7. Code 1 and any unknown code
                // both give other.
                switch (race)
                {
                    case 0: m_patient.Ethnic = "caucasian"; break;
                    case 2: m_patient.Ethnic = "non caucasian"; break;
                    case 3: m_patient.Ethnic = "african"; break;
                    case 4: m_patient.Ethnic = "hispanic"; break;
                    case 5: m_patient.Ethnic = "asian"; break;
                    case 6: m_patient.Ethnic = "polynesian"; break;
                    case 7: m_patient.Ethnic = "other"; break;
                    default: m_patient.Ethnic = "other"; break;
                }

                // Only SuperSpiro2 is tested here. This ID-only check also requires the last-test
                // date and the smoking value to be zero.
                if (deviceName == DeviceFactory.EDeviceType.DT_SUPERSPIRO2)
                {
                    // A patient record holding nothing but the ID
                    if (bIsUploadNew
                        && !string.IsNullOrEmpty(m_patient.ID)
                        && m_patient.Year.Equals("0")
                        && m_patient.Month.Equals("0")
                        && m_patient.Day.Equals("0")
                        && m_patient.LastTestDay.Equals("0")
                        && m_patient.LastTestMonth.Equals("0")
                        && m_patient.LastTestYear.Equals("0")
                        && m_patient.Height.Equals("0")
                        && m_patient.Weight.Equals("0")
                        && m_patient.DysnopeaScore.Equals("0")
                        && m_patient.Factor.Equals("0")
                        && m_patient.Smoking.Equals("0")
                        && string.IsNullOrEmpty(m_patient.FirstName)
                        && string.IsNullOrEmpty(m_patient.LastName)
                        && string.IsNullOrEmpty(m_patient.Occupation)
                        && string.IsNullOrEmpty(m_patient.ReferredBy))
                    {
                        XmlResultsWriter.IsPatIdOnly = true;
                    }
                }

                return true;
            }
            catch
            {
                // Clear all old values.
                m_patient.EmptyPatient();
                return false;
            }
        }

		/// <summary>
		/// PM4 protocol
		/// Populates the user settings structure.
		/// controller can then query on each attribute. i.e. language etc...
		/// </summary>
		/// <param name="exam">A stream of bytes, containing exam type details (temporarily stored into user settings).</param>
		/// <returns><c>true</c> if the fields could be populated, <c>false</c> otherwise.</returns>
		public bool PopulateExam(byte[] exam)
		{
			// Six single bytes hold second, minute, hour, day, month and year. Two-byte exam type,
			// height, weight and score follow, then 450 bytes of notes starting at offset 14.
			try
			{
				m_exam.Second = exam[0].ToString(CultureInfo.InvariantCulture);
				m_exam.Minute = exam[1].ToString(CultureInfo.InvariantCulture);
				m_exam.Hour   = exam[2].ToString(CultureInfo.InvariantCulture);
				m_exam.Day    = exam[3].ToString(CultureInfo.InvariantCulture);
				m_exam.Month  = exam[4].ToString(CultureInfo.InvariantCulture);
				m_exam.Year   = exam[5].ToString(CultureInfo.InvariantCulture);
				m_exam.TypeOfExam = Convert.ToString((short)(exam[6] << 8 | exam[7]), CultureInfo.InvariantCulture);
				m_exam.Height = Convert.ToString((short)(exam[8] << 8 | exam[9]), CultureInfo.InvariantCulture);
				m_exam.Weight = Convert.ToString((short)(exam[10] << 8 | exam[11]), CultureInfo.InvariantCulture);
				// Only the low byte of the score is kept. Bytes 0x01,0x05 make 261, and 261 & 0xff
				// gives 5.
				m_exam.DypsnopeaScore = Convert.ToString((short)(exam[12] << 8 | exam[13])& 0xff, CultureInfo.InvariantCulture);
				m_exam.Notes = CommsUtilities.ConvertToString(exam,14,450);
                // Each LF becomes Environment.NewLine, so on Windows a note "a\nb" becomes
                // "a\r\nb".
                m_exam.Notes = m_exam.Notes.Replace(LF, Environment.NewLine);

				// Spirometry and MVV each create their own results module; all other types
				// return false.
				switch (int.Parse(m_exam.TypeOfExam, CultureInfo.InvariantCulture))
				{
					case 0: // spirometry
						m_exam.TestType = "spirometry";
						m_resultsModule = new FenvoRoSpiroResults();
						break;
					case 4: // mvv
						m_exam.TestType = "mvv";
						m_resultsModule = new FenvoRoMVVResults();
						break;
					// An unknown exam type returns false without resetting m_resultsModule, so a
					// module from an earlier exam stays in place for later results calls.
					default:
						return false;
				}

				return (true);
			}
			catch (IndexOutOfRangeException)
			{
				// A buffer too short for the fixed offsets ends here. Fields assigned before the
				// failure keep their new values.
				return false;
			}
		}
		
		/// <summary>
		/// PM4 protocol
		/// Populates tests of the user settings structure.
		/// controller can then query on each field per test. i.e FVC/FV1 etc...
		/// </summary>
		/// <param name="test">A stream of bytes, containing tests details.</param>
		/// <returns><c>true</c> if the fields could be populated, <c>false</c> otherwise.</returns>
		public bool PopulateTest(byte[] test)
		{
			// The header holds six time bytes, a two-byte stage code at 6-7 and a record length at
			// 8-9. PM4 stage codes are 1 for baseline, 2 for post 1 and 3 for post 2.
			try
			{
				// to be saved
				short testType;
				bool result = true;

				
				m_test.Second = test[0].ToString(CultureInfo.InvariantCulture);
				m_test.Minute = test[1].ToString(CultureInfo.InvariantCulture);
				m_test.Hour   = test[2].ToString(CultureInfo.InvariantCulture);
				m_test.Day    = test[3].ToString(CultureInfo.InvariantCulture);
				m_test.Month  = test[4].ToString(CultureInfo.InvariantCulture);
				m_test.Year   = test[5].ToString(CultureInfo.InvariantCulture);
				testType = (short)(test[6] << 8 | test[7]);
				m_test.RecordLen = Convert.ToString((short)(test[8] << 8 | test[9]), CultureInfo.InvariantCulture);
				
				// write data to the xml.
				switch (testType)
				{
					case 1 : //pre
						m_test.StrTestType = "baseline"; 
						// The stage is copied into the results module only when PopulateExam or a
						// live call has already created one.
						if (m_resultsModule != null)
						{
							m_resultsModule.TestStage = m_test.StrTestType;
						}
						break;
					case 2 : //post 1
						m_test.StrTestType = "post 1"; 
						if (m_resultsModule != null)
						{
							m_resultsModule.TestStage = m_test.StrTestType;
						}
						break;
					case 3 : //post  2
						m_test.StrTestType = "post 2"; 
						if (m_resultsModule != null)
						{
							m_resultsModule.TestStage = m_test.StrTestType;
						}
						break;
					// Any other stage code returns false, but the time and length fields above
					// have already been overwritten.
					default: //no more fiels
						result = false;
						break;
				}

				return result;
			}
			catch (IndexOutOfRangeException)
			{
				return false;
			}
		}

        /// <summary>
        /// Uses the same header as PopulateTest, but MK8 stage codes start at 0: 0 is baseline, 1
        /// is post 1 and 2 is post 2. A code of 3 is rejected here.
        /// </summary>
        public bool PopulateMk8Test(byte[] test)
        {
            try
            {
                short testType;
                bool result = true;


                m_test.Second = test[0].ToString(CultureInfo.InvariantCulture);
                m_test.Minute = test[1].ToString(CultureInfo.InvariantCulture);
                m_test.Hour = test[2].ToString(CultureInfo.InvariantCulture);
                m_test.Day = test[3].ToString(CultureInfo.InvariantCulture);
                m_test.Month = test[4].ToString(CultureInfo.InvariantCulture);
                m_test.Year = test[5].ToString(CultureInfo.InvariantCulture);
                testType = (short)(test[6] << 8 | test[7]);
                m_test.RecordLen = Convert.ToString((short)(test[8] << 8 | test[9]), CultureInfo.InvariantCulture);

                // write data to the xml.
                switch (testType)
                {
                    case 0: //pre
                        m_test.StrTestType = "baseline";
                        if (m_resultsModule != null)
                        {
                            m_resultsModule.TestStage = m_test.StrTestType;
                        }
                        break;
                    case 1: //post 1
                        m_test.StrTestType = "post 1";
                        if (m_resultsModule != null)
                        {
                            m_resultsModule.TestStage = m_test.StrTestType;
                        }
                        break;
                    case 2: //post  2
                        m_test.StrTestType = "post 2";
                        if (m_resultsModule != null)
                        {
                            m_resultsModule.TestStage = m_test.StrTestType;
                        }
                        break;
                    default: //no more fiels
                        result = false;
                        break;
                }

                return result;
            }
            catch (IndexOutOfRangeException)
            {
                return false;
            }
        }

        /// <summary>
        /// Requires a results module from PopulateExam. The module receives the shared m_test and
        /// m_exam so it can store what it decodes against them. Returns false only when no module
        /// exists.
        /// </summary>
        public bool PopulateResults(byte[] results
                                  , int typeTest
                                  , bool isLive
                                  , DeviceFactory.EDeviceType devType)
        {
            if (m_resultsModule != null)
            {
                m_resultsModule.PopulateResults(results, typeTest, isLive, devType, m_test, m_exam);
            }
            else
            {
                return false;
            }
            return true;
        }

        public bool PopulateMK8Results(byte[] results, DeviceFactory.EDeviceType devType, double firmwareVersion)
        {
            // New extended results for Microloop & Microlab IIA mk8
            if ((firmwareVersion >= FenvoRo.EXT_RES_VERSION)
                && ((devType == DeviceFactory.EDeviceType.DT_MICROLAB_MK8) || (devType == DeviceFactory.EDeviceType.DT_MICROLOOP_MK8)))
            {
                if (m_resultsModule != null)
                {
                    m_resultsModule.PopulateExtendedResults(results, devType, m_test, m_exam);
                }
                else
                {
                    return false;
                }
            }
            // Use the old method of reading the results
            else
            {
                if (m_resultsModule != null)
                {
                    m_resultsModule.PopulateResults(results, devType, m_test, m_exam);
                }
                else
                {
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Live data arrives without a prior PopulateExam, so the module is created here from
        /// examType. Spirometry and Mvv each get a fresh module. Any other exam type keeps the
        /// current module, which may be null.
        /// </summary>
        public bool PopulateLiveResults(byte[] results
                                      , int test_request
                                      , bool isLive
                                      , DeviceFactory.EDeviceType deviceType
                                      , DeviceFactory.EExamType examType)
		{
			switch (examType)
			{
				case DeviceFactory.EExamType.Spirometry:
					m_resultsModule = new FenvoRoSpiroResults();
					break;

				case DeviceFactory.EExamType.Mvv:
					m_resultsModule = new FenvoRoMVVResults();
					break;
			}

			if (m_resultsModule != null)
			{
                m_resultsModule.PopulateResults(results, test_request, isLive, deviceType, m_test, m_exam);
			}
			else
			{
				return false;
			}
			return true;
		}

        /// <summary>
        /// Works like PopulateLiveResults, but chooses extended or original decoding by firmware
        /// version alone, with no device-type check.
        /// </summary>
        public bool PopulateMk8LiveResults(byte[] results
                                         , int test_request
                                         , DeviceFactory.EExamType examType
                                         , double firmwareVersion)
        {
            switch (examType)
            {
                case DeviceFactory.EExamType.Spirometry:
                    m_resultsModule = new FenvoRoSpiroResults();
                    break;

                case DeviceFactory.EExamType.Mvv:
                    m_resultsModule = new FenvoRoMVVResults();
                    break;
            }

            if (m_resultsModule != null)
            {
                if (firmwareVersion >= FenvoRo.EXT_RES_VERSION)
                {
                    m_resultsModule.PopulateExtendedResults(results, test_request, m_test, m_exam);
                }
                else
                {
                    m_resultsModule.PopulateResults(results, test_request, m_test, m_exam);
                }
            }
            else
            {
                return false;
            }
            return true;
        }

		/// <summary>
		/// Only code 3 gives the forced title; every other value gives relaxed.
		/// </summary>
		public void SetTestType(int testType)
		{
			if (testType == 3)
			{
				m_test.TestTitle = "forced spirometry";
			}
			else
			{
				m_test.TestTitle = "relaxed spirometry";
			}
		}

		/// <summary>
		/// result transmission protocol
		/// Once all tests have been written, the patient will be added to the database.
		/// </summary>
		public void AddExam()
		{
			// add the test to the exam
			m_patient.AddExam((ExamData)(m_exam.Clone()));
			// m_exam is reused for the next exam, so the patient receives the Clone result above
			// rather than m_exam itself.
			m_exam.Clear();
		}

		public void ClearExam()
		{
			m_exam.Clear();
		}

		public String TypeOfExam()
		{
			// Returns the exam-type code as text exactly as PopulateExam stored it, for example
			// "4" for MVV.
			return m_exam.TypeOfExam;
		}

		/// <summary>
		/// Returns the patient's ID
		/// </summary>
		/// <returns></returns>
		public String GetPatientID()
		{
			return m_patient.ID;
		}

		/// <summary>
		/// Augments the xml file with the patient details.
		/// </summary>
		/// <param name="bIsLive">Indicates whether the data being written back is live data.</param>
		/// <returns>A string containing the name of the newly written results file.</returns>
		public String AddToDatabase(bool bIsLive)
		{
			// Writes the whole patient, including every exam added by AddExam, then clears all
			// state. The returned file name is the only remaining link to this upload.
			XmlResultsWriter rw = new XmlResultsWriter();
			string resultsFileName = rw.XMLResults(m_patient, bIsLive);

            ClearPatientDetails();

			return resultsFileName;
		}

        /// <summary>
        /// Clears patient, test and exam data
        /// </summary>
        internal void ClearPatientDetails()
        {
            // The patient is passed to both Clear and EmptyPatient. m_test is not cleared here;
            // the next test header overwrites it.
            m_patient.Clear();
            m_exam.Clear();
            m_patient.EmptyPatient();
        }

		/// <summary>
		/// Reads FVC, FIVC and MMEF as text from the first test of the current exam. Returns false
		/// when the exam has no tests or when a needed field is null, which float.Parse reports as
		/// ArgumentNullException.
		/// </summary>
		public bool SendCalibCheck(int manoeuvreType,  DeviceFactory.EDeviceType devType)
		{
			try
			{
				if (m_exam.m_testsArray.Count == 0)
				{
					return false;
				}
				
				TestData testData = (TestData)m_exam.m_testsArray[0];
				
				// The expiratory volume always passes through CalibrationCheck.SetExpVolume.
				// m_expVolume is already set if a later parse fails.
				m_expVolume = CalibrationCheck.SetExpVolume(float.Parse(testData.FVC, CultureInfo.InvariantCulture));
				
				if (EXP_AND_INSP_MAN == manoeuvreType)
				{
					switch (devType)
					{
						// SpiroUSB and SpiroUSB2 use FIVC as parsed. Every other device passes it
						// through CalibrationCheck.SetInspVolume.
						case DeviceFactory.EDeviceType.DT_SPIROUSB:
						case DeviceFactory.EDeviceType.DT_SPIROUSB2:
							m_inspVolume = float.Parse(testData.FIVC, CultureInfo.InvariantCulture);
							break;

						default:
							m_inspVolume = CalibrationCheck.SetInspVolume(float.Parse(testData.FIVC, CultureInfo.InvariantCulture));
							break;
					}
				}

				m_mmef = float.Parse(testData.MMEF, CultureInfo.InvariantCulture);
				// Emptying the tests list means the next check reads a newly uploaded test. When a
				// parse fails, the list is left unchanged.
				m_exam.m_testsArray.Clear();
			}
			catch(ArgumentNullException)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Formats history entries spaced 38 bytes apart, one line each. For the entry at offset 0,
		/// text is read from byte 1 (20 bytes) and byte 22 (31 bytes), and numbers from bytes 33 to
		/// 38. Bytes 35-36 are combined high byte first.
		/// </summary>
		public String ConstructHistoryString(byte[] buf)
		{
			short offset = 0;
			StringBuilder buffer = new StringBuilder();
			for(int i=0; i<buf.Length; i++)
			{
				buffer.Append(CommsUtilities.ConvertToString(buf, 1+offset, 20));
				buffer.Append(" ");
				buffer.Append(CommsUtilities.ConvertToString(buf, 22+offset, 31));
				buffer.Append(" ");

				// Lines end in "\r\n" on every platform: the Upgrade Utility splits on it.
				buffer.Append(string.Format("{0}/{1}/{2} {3}:{4}\r\n",
										buf[33+offset],
										buf[34+offset],
										((buf[35+offset]<<8) | buf[36+offset]),
										buf[37+offset],
										buf[38+offset]));
				// After the first entry, an offset of 38 moves the reads to bytes 39, 60 and 71.
				// The loop stops when the byte at offset+1, the first text byte of the next entry,
				// is zero.
				offset = (short)(offset + 38);
				i = offset;

				if(buf[offset+1] == 0)
				{
					break;
				}
			}

			return buffer.ToString();
		}

		private const string DEV0 = "dev0";
		private const string SCC_FILE_EXTENSION = ".scc";

		internal bool GetFilesToDownload(ref ArrayList listOfFiles, string sPathToUpgrade)
		{
			// listOfFiles is passed by reference and reused. Clearing it first means the result
			// holds only files from this search.
			if(listOfFiles.Count > 0)
			{
				listOfFiles.Clear();
			}

			// Only the dev0 folder under sPathToUpgrade and its subfolders are searched.
			string sPath = sPathToUpgrade + Path.DirectorySeparatorChar + DEV0;

			try
			{
			foreach(string filePath in Directory.GetFiles(sPath))
			{
				// Files with the .scc extension are skipped. Equals compares case-sensitively, so
				// a file ending in .SCC would still be listed.
				if(!Path.GetExtension(filePath).Equals(SCC_FILE_EXTENSION))
					listOfFiles.Add(filePath);
			}
			}
			catch
			{
				// A dev0 folder that cannot be listed gives false rather than an exception.
				return false;
			}

			// The recursive walk runs outside the try, so its exceptions reach the caller.
			DirectorySearch(sPath, ref listOfFiles);

			// True means at least one file was found anywhere under dev0.
			if(listOfFiles.Count > 0)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Walks depth-first: each subfolder's own files are added, then its subfolders are
		/// searched. Files directly in sDir are left to the caller.
		/// </summary>
		private void DirectorySearch(string sDir, ref ArrayList listOfFiles) 
		{
			try 
			{
				foreach (string d in Directory.GetDirectories(sDir)) 
				{
					foreach (string f in Directory.GetFiles(d)) 
					{
						// don't add files with scc extensions
						if(!Path.GetExtension(f).Equals(SCC_FILE_EXTENSION))
							listOfFiles.Add(f);
					}
					DirectorySearch(d, ref listOfFiles);
				}
			}
			catch 
			{
				// The plain rethrow keeps the original stack trace, so errors reach
				// GetFilesToDownload's caller unchanged.
				throw;
			}
		}
	}
}
