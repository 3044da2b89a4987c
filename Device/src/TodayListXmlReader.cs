/*
 * Parses an XML list of patient records into a list of patient objects, then packs a chosen
 * patient into a byte buffer at fixed offsets. XmlTodayListInfo must run first. It reads the XML
 * forward, copies the text of known elements into one reused working patient, and stores a clone
 * of it at each patient end tag. The list is then read by index through NumPatientsToDownload,
 * GetPatientID and FillBuffer, and shrunk by RemovePatientFromList, so indexes shift after a
 * removal. FillBuffer encodes text in a code page chosen from the current UI culture and writes
 * numbers as two-byte values, high byte first, using the helpers to map smoking bands and shorten
 * names.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Threading;
using System.Collections;
using System.Globalization;

namespace Device
{
    class TodayListXmlReader
    {
        /// <summary>
        /// Working record filled while parsing and reused for every patient; it is reset by
        /// EmptyPatient after each patient end tag.
        /// </summary>
        private PatientData m_patient = new PatientData();
        /// <summary>
        /// Holds one clone per completed patient element. It is never cleared here, so repeated
        /// parse calls append to the same list.
        /// </summary>
        private ArrayList m_patientList = new ArrayList();

        #region &&& const XML strings &&&
        // patient
        private const string PATIENT = "patient";

        /// <summary>
        /// Element names are compared with string.Equals, which is ordinal and case-sensitive, so
        /// an element named "First" would not match FIRSTNAME.
        /// </summary>
        private const string ID = "id";
        private const string NAME = "name";
        private const string FIRSTNAME = "first";
        private const string LASTNAME = "last";
        private const string GENDER = "gender";
        private const string DOB = "dob";
        private const string YEAR = "year";
        private const string MONTH = "month";
        private const string DAY = "day";
        private const string ORIGIN = "origin";
        private const string HEIGHT = "height";
        private const string WEIGHT = "weight";
        private const string OCCUPATION = "occupation";
        private const string FACTOR = "factor";
        private const string SMOKER = "smoker";
        private const string DYSPNOEA_SCORE = "dyspnoea_score";
        private const string REFERRED_BY = "referred_by";
        private const string HISTORY = "history";
        private const string MEDICATION = "medication";

        #endregion

        #region ** Public Method **
        /// <summary>
        /// Xml Parse
        /// </summary>
        /// <param name="xmlData"></param>
        public void XmlTodayListInfo(string xmlData)
        {
            // The XML string is read forward once. Each element start records its name, each text
            // node is stored by that name, and each end tag settles the ethnic code and may close
            // a patient.
            XmlReader reader = XmlReader.Create(new StringReader(xmlData));
            string sCurrElement = string.Empty;
            string sOrigin = string.Empty;

            try
            {
                while (reader.Read())
                {

                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            // Only the most recently opened element is remembered, so a text node
                            // is assigned by its innermost element name, whatever its parents are.
                            sCurrElement = reader.Name;
                            break;
                        case XmlNodeType.Text:

                            // Only Text nodes reach this chain; with default reader settings,
                            // whitespace between tags arrives as Whitespace nodes and is ignored.
                            // Text of an element not listed here is dropped.
                            if (sCurrElement.Equals(ID))
                            {
                                m_patient.ID = reader.Value;
                            }
                            else if (sCurrElement.Equals(FIRSTNAME))
                            {

                                m_patient.FirstName = reader.Value;
                                // The 12-character cap keeps the first name within bytes 18 to 29
                                // of the buffer under the single-byte code pages, clear of the
                                // last name at offset 31.
                                if (m_patient.FirstName != null && m_patient.FirstName.Length > 12)
                                {
                                    m_patient.FirstName = m_patient.FirstName.Substring(0, 12);
                                }
                            }
                            else if (sCurrElement.Equals(LASTNAME))
                            {
                                m_patient.LastName = reader.Value;
                                // Same 12-character cap; under a single-byte code page the last
                                // name then ends by byte 42, before the fixed byte 44.
                                if (m_patient.LastName != null && m_patient.LastName.Length > 12)
                                {
                                    m_patient.LastName = m_patient.LastName.Substring(0, 12);
                                }
                            }
                            else if (sCurrElement.Equals(GENDER))
                            {
                                m_patient.Gender = reader.Value;
                            }
                            else if (sCurrElement.Equals(YEAR))
                            {
                                m_patient.Year = reader.Value;
                            }
                            else if (sCurrElement.Equals(MONTH))
                            {
                                m_patient.Month = reader.Value;
                            }
                            else if (sCurrElement.Equals(DAY))
                            {
                                m_patient.Day = reader.Value;
                            }
                            else if (sCurrElement.Equals(ORIGIN))
                            {
                                // The origin text is held and only mapped to an ethnic code at end
                                // tags. The held value is cleared after each patient, so a
                                // patient with no origin element gets the default code.
                                // Before any origin is seen, the code is "7".
                                sOrigin = reader.Value;
                            }
                            else if (sCurrElement.Equals(HEIGHT))
                            {
                                m_patient.Height = reader.Value;
                            }
                            else if (sCurrElement.Equals(WEIGHT))
                            {
                                m_patient.Weight = reader.Value;
                            }
                            else if (sCurrElement.Equals(OCCUPATION))
                            {
                                m_patient.Occupation = reader.Value;
                            }
                            else if (sCurrElement.Equals(FACTOR))
                            {
                                m_patient.Factor = reader.Value;
                            }
                            else if (sCurrElement.Equals(SMOKER))
                            {
                                m_patient.Smoking = reader.Value;
                            }
                            else if (sCurrElement.Equals(DYSPNOEA_SCORE))
                            {
                                m_patient.DysnopeaScore = reader.Value;
                            }
                            else if (sCurrElement.Equals(REFERRED_BY))
                            {
                                m_patient.ReferredBy = reader.Value;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            

                            // Runs at every end tag, so the code left in place at the patient end
                            // tag is the one stored. Matching is case-sensitive, so "Caucasian"
                            // falls to the default "7", and code "1" is never produced here.
                            switch (sOrigin)
                            {
                                case "caucasian":
                                    m_patient.Ethnic = "0";
                                    break;
                                case "non caucasian":
                                    m_patient.Ethnic = "2";
                                    break;
                                case "african":
                                    m_patient.Ethnic = "3";
                                    break;
                                case "hispanic":
                                    m_patient.Ethnic = "4";
                                    break;
                                case "asian":
                                    m_patient.Ethnic = "5";
                                    break;
                                case "polynesian":
                                    m_patient.Ethnic = "6";
                                    break;
                                case "other":
                                    m_patient.Ethnic = "7";
                                    break;
                                default:
                                    m_patient.Ethnic = "7";
                                    break;
                            }
                            

                            // The working object is reused for the next patient, so the list
                            // stores its Clone rather than the object itself.
                            if (reader.Name == PATIENT)
                            {
                                m_patientList.Add(m_patient.Clone());
                                m_patient.EmptyPatient();
                                sOrigin = string.Empty;
                            }
                            // Cleared so that text appearing after a closing tag is not assigned
                            // to the element just closed.
                            sCurrElement = string.Empty;
                            break;

                        case XmlNodeType.Attribute:

                            break;
                    }
                }
            }
            catch (XmlException)
            {
                // Parsing stops at the first malformed XML. Patients completed before the error
                // stay in the list, while one whose end tag was not reached is not added.
                return;
            }
        }

        public void RemovePatientFromList(int iIndex)
        {
            // RemoveAt shifts every later entry down by one, so indexes held by a caller must be
            // adjusted. An index outside 0..Count-1 throws ArgumentOutOfRangeException.
            m_patientList.RemoveAt(iIndex);
        }

        public int NumPatientsToDownload()
        {
            return m_patientList.Count;
        }

        public string GetPatientID(int index)
        {
            // The cast holds because only XmlTodayListInfo adds entries, and it adds PatientData
            // clones.
            PatientData patient = (PatientData)m_patientList[index];
            return patient.ID;
        }

        private static byte CharToByte(char c)
        {
            // The cast keeps only the low 8 bits of the UTF-16 code unit. For example, 'A'
            // (U+0041) gives 65, while a character above U+00FF loses its high byte.
            return (byte)c;
        }

        public bool FillBuffer(byte[] destBuffer, int index)
        {
            // Writes one listed patient into destBuffer at fixed byte offsets and returns true on
            // success. Positions whose field is null are left untouched, so the caller's buffer
            // contents remain there.
            byte[] tmp;
            PatientData patient = (PatientData)m_patientList[index];

            if(patient.ID != null)
            {
                Encoding encoding = null;

                // The code page is picked from the English name of the current UI culture. Any
                // culture not named here, including other Chinese variants, falls back to 1252.
                if (Thread.CurrentThread.CurrentUICulture.EnglishName == "Russian")
                {
                    encoding = Encoding.GetEncoding(1251);
                }
                else if (Thread.CurrentThread.CurrentUICulture.EnglishName == "Chinese (Simplified)")
                {
                    encoding = Encoding.GetEncoding(936);
                }
                else if (Thread.CurrentThread.CurrentUICulture.EnglishName == "Chinese (Traditional)")
                {
                    encoding = Encoding.GetEncoding(950);
                }
                else if (Thread.CurrentThread.CurrentUICulture.EnglishName == "Polish")
                {
                    encoding = Encoding.GetEncoding(1250);
                }
                else
                {
                    encoding = Encoding.GetEncoding(1252);
                }

                // fill in the Buffer
                try
                {
                    int wordLen = 0;

                    // The ID starts at offset 2. Its character count is passed, so under the
                    // double-byte Chinese code pages the byte count can be larger.
                    encoding.GetBytes(patient.ID, 0, patient.ID.Length, destBuffer, 2);

                    if (patient.FirstName != null)
                    {
					                if(Thread.CurrentThread.CurrentUICulture.EnglishName=="Chinese (Simplified)" ||Thread.CurrentThread.CurrentUICulture.EnglishName=="Chinese (Traditional)")
					                {
						                // When every character is an OtherLetter, the name is cut
						                // to a whole number of characters by byte budget.
						                // Otherwise FormatName applies a weighted length limit.
						                if(AllChineseCharacters(patient.FirstName))
						                {
							                wordLen=encoding.GetByteCount(patient.FirstName);
                                            // Assuming two bytes per character, a 5-character name
                                            // gives 10 bytes, which is over 8, so 4 characters (8
                                            // bytes) are written. A 3-character name gives 6
                                            // bytes, so 6 / 2 = 3 characters are written.
                                            wordLen = wordLen > 8 ? 4 : wordLen / 2;
						                }
						                else
						                {
							                // The shortened name is written back into the listed
							                // patient, so later reads of FirstName see the
							                // shortened value.
							                patient.FirstName=FormatName(patient.FirstName);							
							                wordLen=patient.FirstName.Length;
						                }
					                }
					                else
                        {
                            wordLen = patient.FirstName.Length;
					                }

                        // The first name starts at offset 18. wordLen counts characters, not
                        // bytes.
                        encoding.GetBytes(patient.FirstName, 0, wordLen, destBuffer, 18);
                    }
                    if (patient.LastName != null)
                    {
                        wordLen = 0;
					                if(Thread.CurrentThread.CurrentUICulture.EnglishName=="Chinese (Simplified)" ||Thread.CurrentThread.CurrentUICulture.EnglishName=="Chinese (Traditional)")
					                {
						                if(AllChineseCharacters(patient.LastName))
						                {
							                wordLen=encoding.GetByteCount(patient.LastName);
                                            wordLen = wordLen > 8 ? 4 : wordLen / 2;
						                }
						                else
						                {
							                patient.LastName=FormatName(patient.LastName);
							                wordLen=patient.LastName.Length;
						                }
					                }
					                else
                        {
                            wordLen = patient.LastName.Length;
					                }

                        encoding.GetBytes(patient.LastName, 0, wordLen, destBuffer, 31);
                    }

                    // Byte 44 is always set to zero, whatever the patient data.
                    destBuffer[44] = 0;
                    if (patient.Gender != null)
                    {
                        // Only the exact, case-sensitive string "male" gives 0; any other value,
                        // including "Male", gives 1.
                        destBuffer[45] = (byte)(patient.Gender.Equals("male") ? 0 : 1);
                    }
                    if (patient.Year != null && patient.Month != null && patient.Day != null)
                    {
                        destBuffer[46] = (byte)short.Parse(patient.Day, NumberFormatInfo.InvariantInfo);
                        destBuffer[47] = (byte)short.Parse(patient.Month, NumberFormatInfo.InvariantInfo);

                        // GetBytes follows machine byte order; on a little-endian machine tmp[1]
                        // is the high byte, so the year is stored high byte first. For example,
                        // 1975 = 0x07B7 gives 0x07 at 48 and 0xB7 at 49.
                        tmp = System.BitConverter.GetBytes(short.Parse(patient.Year, NumberFormatInfo.InvariantInfo));
                        destBuffer[48] = tmp[1];
                        destBuffer[48 + 1] = tmp[0];
                    }

                    if (patient.Height != null)
                    {
						                try
						                {
                                            // The float-to-Int16 cast truncates toward zero, so
                                            // "172.6" is stored as 172. Non-numeric text zeroes
                                            // both bytes instead of failing the whole fill.
                                            tmp = System.BitConverter.GetBytes((Int16)(float.Parse(patient.Height, NumberFormatInfo.InvariantInfo)));
                                            destBuffer[54] = tmp[1];
                                            destBuffer[54 + 1] = tmp[0];
						                }
						                catch (FormatException)
						                {
							                destBuffer[54] = 0;
							                destBuffer[54 + 1] = 0;
						                }
					                }
					                if (patient.Weight != null)
					                {
						                try
						                {
							                // Weight is stored in tenths. For example, "72.5"
							                // becomes 725 = 0x02D5, stored as 0x02 then 0xD5.
							                tmp=System.BitConverter.GetBytes(  (Int16)(float.Parse(patient.Weight, NumberFormatInfo.InvariantInfo)*10) );
							                destBuffer[56] = tmp[1];
							                destBuffer[56+1] = tmp[0];
						                }
						                catch (FormatException)
						                {
							                destBuffer[56] = 0;
							                destBuffer[56+1] = 0;
						                }
					                }
                    if (patient.Ethnic != null)
                    {
                        tmp = System.BitConverter.GetBytes(short.Parse(patient.Ethnic, NumberFormatInfo.InvariantInfo));
                        destBuffer[58] = tmp[1];
                        destBuffer[58 + 1] = tmp[0];
                    }

                    if (patient.Factor != null)
                    {
                        // An empty factor string is sent as 100. Non-numeric text still reaches
                        // short.Parse and fails the fill.
                        tmp = System.BitConverter.GetBytes(short.Parse(((string.IsNullOrEmpty(patient.Factor)) ? "100" : patient.Factor), NumberFormatInfo.InvariantInfo));
                        destBuffer[60] = tmp[1];
                        destBuffer[60 + 1] = tmp[0];
                    }
                    if (patient.DysnopeaScore != null)
                    {
                        tmp = System.BitConverter.GetBytes(short.Parse(patient.DysnopeaScore, NumberFormatInfo.InvariantInfo));
                        destBuffer[62] = tmp[1];
                        destBuffer[62 + 1] = tmp[0];
                    }

                    if (patient.Smoking != null)
                    {
                        // The band text is first mapped to a code from 0 to 6. An empty string
                        // maps to an empty result, which short.Parse rejects with FormatException,
                        // so FillBuffer returns false.
                        tmp = System.BitConverter.GetBytes(short.Parse(ConvertSmokingStrToInt(patient.Smoking), NumberFormatInfo.InvariantInfo));
                        destBuffer[64] = tmp[1];
                        destBuffer[64 + 1] = tmp[0];
                    }

                    if (patient.Occupation != null)
                    {
                        // Occupation is written from offset 66 and referrer from offset 96, each
                        // at full length. If the bytes would run past destBuffer, GetBytes throws
                        // an ArgumentException caught below.
                        encoding.GetBytes(patient.Occupation, 0, patient.Occupation.Length, destBuffer, 66);
                    }

                    if (patient.ReferredBy != null)
                    {
                        encoding.GetBytes(patient.ReferredBy, 0, patient.ReferredBy.Length, destBuffer, 96);
                    }

                   
                    return true;
                }
                catch (System.FormatException)
                {
                    // The more specific argument exceptions must be caught before
                    // ArgumentException, from which they derive. Every failure returns false, and
                    // fields written before the failure stay in the buffer.
                    return false;
                }
                catch (ArgumentNullException)
                {
                    return false;
                }
                catch (ArgumentOutOfRangeException)
                {
                    return false;
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }

            // A patient without an ID is reported as a failure, and the buffer is left unchanged.
            return false;
        }

        public string ConvertSmokingStrToInt(string value)
        {
            string strResult = null;
            // Null and empty input both return an empty string rather than a code.
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            string val = value;
            // Matching is exact and case-sensitive. Any value not listed, such as "ex" or "10",
            // maps to "0", the same code as a non-smoker.
            switch (val)
            {
                case "0":
                    strResult = "0";
                    break;
                case "1-10":
                    strResult = "1";
                    break;
                case "11-20":
                    strResult = "2";
                    break;
                case "21-30":
                    strResult = "3";
                    break;
                case "31-40":
                    strResult = "4";
                    break;
                case "40+":
                    strResult = "5";
                    break;
                case "Ex":
                    strResult = "6";
                    break;
                default:
                    strResult = "0";
                    break;

            }
            return strResult;
        }

        private bool AllChineseCharacters(string sText)
        {
            // Returns true only if every character is in the Unicode OtherLetter category, which
            // includes CJK ideographs but also kana, Arabic and other caseless letters. An empty
            // string returns true, so FillBuffer writes zero characters for it.
            bool blReturn = true;
            foreach (char ch in sText)
            {
                UnicodeCategory category = Char.GetUnicodeCategory(ch);
                if (category != UnicodeCategory.OtherLetter)
                {
                    blReturn = false;
                    break;
                }
            }

            return blReturn;
        }


        private string FormatName(string sText)
        {
            char[] cText = sText.ToCharArray();
            int iChr = 0;
            int iAscii = 0;
            String strReturn = null;
            int i;

            // Characters are kept while the weighted length stays under 12, counting an
            // OtherLetter as 3 and any other character as 1. The limit applies only once an
            // OtherLetter has been seen. For example, one OtherLetter followed by ten Latin
            // letters keeps the first nine characters.
            for (i = 0; i < cText.Length; i++)
            {
                UnicodeCategory category = Char.GetUnicodeCategory(cText[i]);
                if (category == UnicodeCategory.OtherLetter)
                {
                    iChr++;
                }
                else
                {
                    iAscii++;
                }

                // The four tests are equivalent to 3 × iChr + iAscii >= 12 with iChr >= 1. The
                // character that reaches the limit is not appended, and a name with no OtherLetter
                // is never cut here.
                if ((iChr >= 1 && iAscii >= 9) ||
                    (iChr >= 2 && iAscii >= 6) ||
                    (iChr >= 3 && iAscii >= 3) ||
                    (iChr >= 4 && iAscii >= 0))
                {
                    break;
                }

                // The first character is always appended, because no test can pass after one
                // character. The result is therefore null only for an empty input.
                strReturn = strReturn + cText[i];
            }
            return strReturn;
        }
        #endregion
    }
}
