/*
 * Static helpers that turn device byte buffers into text, copy byte arrays without throwing, build
 * comma-separated graph point strings, parse date and time text in several layouts, map smoking
 * codes to range labels, and append data dumps to fixed files in the working directory. The
 * methods keep no shared state and need no call order, so each can be used on its own. The class
 * cannot be instantiated, so every member is reached through the type name. Failures are mostly
 * turned into a false result, an empty string, a default value or a message box rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Globalization;

namespace Device
{
    #region CommsUtilities class
    class CommsUtilities  
    {
        #region Error codes
        /// <summary>
        /// These are const fields, so their values are copied into any assembly that uses them at
        /// build time; changing a value needs the users rebuilt.
        /// </summary>
        public const string TAG_DL_DEVICE_CONFIGURATION = "Device_MicroDLConfig";
        public const string TAG_ERASE_DEVICE = "Device_EraseAllStoredDataPrompt";
        public const string TAG_NO_PATIENT_SELECTED = "NoPatientCurrentlySelected";
        public const string TAG_CONFIGURE_SUDDESSFUL = "Device_ConfigureSuccess";
        public const string TAG_PC_DATE_TIME = "Device_PCDateTime";
        public const string TAG_DEVICE_DATE_TIME = "Device_ConDateTime";
        public const string TAG_SET_DATE_TIME = "SetDateTime";
        public const string TAG_CANCEL = "Cancel";
        public const string TAG_PATIENT_DETAILS = "PatientDetails";
        public const string TAG_PATIENT_ID = "PatientID";
        public const string TAG_PATIENT_AGE = "PatientAge";
        public const string TAG_PATIENT_HEIGHT = "PatientHeight";
        public const string TAG_PATIENT_GENDER = "PatientSex";
        public const string TAG_PATIENT_ETHNIC_CORR = "PatientEthnicCorrection";
        public const string TAG_TARGET_VALUES = "Device_TargetValues";
        public const string TAG_BEST_PERSONAL_VALUES = "Device_BestPersonalValues";
        public const string TAG_PREDICTED_VALUES = "Device_PredictedValues";
        public const string TAG_DISPLAY_OPTIONS = "Device_DisplayOptions";
        public const string TAG_PERCENT_BEST = "PercentBest";
        public const string TAG_BEST_BLOW_SELECTION = "Device_BestBlowSelection";
        public const string TAG_WARNING_LEVEL = "Device_WarningLevel";
        public const string TAG_YELLOW_LEVEL = "Device_YellowLevel";
        public const string TAG_RED_LEVEL = "Device_RedLevel";

        public const string TAG_MALE = "Male";
        public const string TAG_FEMALE = "Female";

        public const string TAG_SPIROPRO_LIVE_MODE = "Device_SPLiveMode";
        public const string TAG_SPIROPRO_ENSURE_CORR_TEST = "Device_EnsureCorrectTest";
        public const string TAG_SPIROPRO_CONFIGURATION = "Device_SPConfiguration";
        public const string TAG_SPIROPRO_DO_NOT_BREATHE = "Device_SPDoNotBreathe";
        public const string TAG_UNIT_DATE_TIME = "Device_UnitDateTime";

        public const string TAG_ENTER_NUM_BETWEEN = "PleaseEnterNumberBetween";

        public const string RUSSIAN           = "Russian";
        public const string CHINESE_S = "Chinese (Simplified)";
        public const string CHINESE_T = "Chinese (Traditional)";
        public const string P0LISH = "Polish";
        public const string ENGLISH = "English";

        public const string CAUCASIAN = "caucasian";
        public const string NON_CAUCASIAN = "non caucasian";
        public const string HISPANIC = "hispanic";
        public const string ASIAN = "asian";
        public const string AFRICAN = "african";
        public const string POLYNESIAN = "polynesian";
        public const string OTHER = "other";
        public const string FEV1 = "fev1";
        public const string FVC = "fvc";
        public const string PEF = "pef";
        public const string FEV1_FVC = "fev1 + fvc";
        public const string INDIVIDUAL_BEST = "individual best";

        #endregion
 
        #region Private Constructor
        /// <summary>
        /// Blocks instances; every member is static.
        /// </summary>
        private CommsUtilities()
        { }
        #endregion
        #region "Public Method"
        /// <summary>
        /// Reads bytes from arrayIndex onward as a C-style string, ending at the first zero byte or
        /// at the end of the array.
        /// </summary>
        public static string ConvertToString(byte[] buf, int arrayIndex, int maxLength)
        {
            StringBuilder sbString = new StringBuilder(50);

            for (int index = 0; index <= maxLength; index++)
            {
                try
                {
                    // The zero byte ends the string and is not included; for bytes 0x41, 0x42,
                    // 0x00, 0x43 from index 0 the result is "AB".
                    if (buf[arrayIndex + index] == 0)
                        break;
                    // Each byte is cast straight to a char, so byte values map one to one onto
                    // characters U+0000 to U+00FF with no decoding.
                    sbString.AppendFormat(CultureInfo.InvariantCulture, "{0}", (char)buf[arrayIndex + index]);
                }
                catch (IndexOutOfRangeException)
                {
                   break;
                }
            }
       
            return sbString.ToString();
        }

        /// <summary>
        /// Returns false instead of throwing when an array is null, an index or length is negative,
        /// or the range runs past either array's end.
        /// </summary>
        public static bool CopyArray( byte[] SourceArray, int SourceIndex, byte[] DestArray, 
                                                            int DestIndex, int Len)
        {
            try
            {
                // For a byte[] the lower bound is zero, so the source offset equals SourceIndex.
                Array.Copy(SourceArray, SourceArray.GetLowerBound(0) + SourceIndex, DestArray, DestIndex, Len);
            }
            catch(ArgumentNullException)
            {
                return false;
            }
            catch(ArgumentOutOfRangeException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same as the int version, but a long SourceIndex makes the offset a long, so the long
        /// overload of Array.Copy is chosen and the other int arguments are widened.
        /// </summary>
        public static bool CopyArray(byte[] SourceArray, long SourceIndex, byte[] DestArray, 
            int DestIndex, int Len)
        {
            try
            {
                Array.Copy(SourceArray, SourceArray.GetLowerBound(0) + SourceIndex, DestArray, DestIndex, Len);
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
            return true;
        }
        /// <summary>
        /// Copies the whole source into DestArray starting at DestIndex; a 4-byte source at index 7
        /// of a 10-byte array does not fit, raises ArgumentException and returns false.
        /// </summary>
        public static bool CopyToArray(byte[] SourceArray, ref byte[] DestArray, 
                                                                    int DestIndex)
        {
            try
            {
                SourceArray.CopyTo(DestArray, DestIndex);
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
            return true;
        }


        /// <summary>
        /// Interleaves the two lists as "x,y" pairs; X {"1","2"} and Y {"5","6"} with TotalPoints 2
        /// give "1,5,2,6".
        /// </summary>
        public static string SetGraphPoints(List<string> Xpoints , List<string> Ypoints,
                                                                    int TotalPoints)
        {
            StringBuilder sbGraphPoints = new StringBuilder(50);
            try
            {
                // A zero or negative TotalPoints leaves the loop unrun and gives an empty string.
                if (TotalPoints != 0)
                {
                    for (int p = 0; p < TotalPoints; p++)
                    {
                        sbGraphPoints.Append(Xpoints[p]);
                        sbGraphPoints.Append(',');
                        sbGraphPoints.Append(Ypoints[p]);
                        // The separator goes between pairs only, so the result has no trailing
                        // comma.
                        if (p != TotalPoints - 1)
                        {
                            sbGraphPoints.Append(',');
                        }
                    }
                }
                return sbGraphPoints.ToString();
            }
            catch (ArgumentOutOfRangeException)
            {
                sbGraphPoints.Remove(0, sbGraphPoints.Length);
                return sbGraphPoints.ToString();
            }
        }

        // This method is used to convert string to byte array
        public static byte[] StrToByteArray(string str)
        {
            // The pattern test is false for null, so null input gives an empty array.
            if (str is string)
            {
                // ASCIIEncoding replaces each character above 0x7F with '?' (0x3F), so one byte is
                // produced per character.
                System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
                return encoding.GetBytes(str);
            }
            return new byte[0]; // Return empty array.
        }

        // This method converts Integer to string which we are using for smoking habit
        public static string ConvertSmokingIntToStr(int value)
        {
            string strSmokingRange = null;

            // Codes 0 to 6 map to labels, with 6 giving "Ex"; any other value, such as 7 or -2,
            // gives "-1". For example 3 gives "21-30".
            switch (value)
            {
                case 0:
                    strSmokingRange = "0";
                    break;
                case 1:
                    strSmokingRange = "1-10";
                    break;
                case 2:
                    strSmokingRange = "11-20";
                    break;
                case 3:
                    strSmokingRange = "21-30";
                    break;
                case 4:
                    strSmokingRange = "31-40";
                    break;
                case 5:
                    strSmokingRange = "40+";
                    break;
                case 6:
                    strSmokingRange = "Ex";
                    break;
                default:
                    strSmokingRange = "-1";
                    break;
            }
            return strSmokingRange;
        }

        public static DateTime ParseDateTime(string strDateTime)
        {
            // Only one separator kind is replaced: if the text has a dot, any dashes stay and the
            // later formats will not match them.
            if (strDateTime.Contains("."))
            {
                strDateTime = strDateTime.Replace('.', '/'); // We always deal with '/'  instead of '.'
            }
            else if (strDateTime.Contains("-"))
            {
                strDateTime = strDateTime.Replace('-', '/');
            }
            DateTime dtTime = new DateTime();     
                // ParseExact tries these in order and the first match wins, so "05/06/2020" is
                // read day-first as day 5 of month 6; the month-first layout is used only when the
                // day-first one fails, as with "13/25/2020", which fails both.
                string[] acceptDateFormat ={"dd/MM/yyyy","MM/dd/yyyy","yyyy/MM/dd","yyyy/dd/MM",             
                                            "dd/MM/yyyy HH:mm:ss","MM/dd/yyyy HH:mm:ss", "yyyy/MM/dd HH:mm:ss" ,
                                            "yyyy/dd/MM HH:mm:ss","HH:mm:ss"};
            
            try
            {
                // NoCurrentDateDefault gives time-only input such as "14:30:00" the date
                // 0001-01-01 instead of today's date.
                dtTime = DateTime.ParseExact(strDateTime, acceptDateFormat,
                                DateTimeFormatInfo.InvariantInfo, DateTimeStyles.NoCurrentDateDefault);
            }
            catch (System.FormatException)
            {
                
            }
            return dtTime;
        }


        /// <summary>
        /// Writes the first len bytes as one line of comma-separated decimal values to data.txt,
        /// relative to the current working directory; bytes 1, 255 and 16 give "1,255,16".
        /// </summary>
        public static void WriteToFile(byte[] data, int len)
       {
           StringBuilder sbFormat = new StringBuilder();

           string fileName = "data.txt";

           if (string.IsNullOrEmpty(fileName))
           {
               return;
           }
            for (int temp = 0; temp < len; temp++)
            {
                sbFormat.Append(string.Format("{0},", data[temp]));
            }

            try
            {
               // An existing file gets the line appended; otherwise the file is created.
               if (File.Exists(fileName))
               {
                       // Create a writer and open the file:
                        using (StreamWriter ll = File.AppendText(fileName))
                        {
                            // TrimEnd drops the comma left after the last value.
                            ll.WriteLine(sbFormat.ToString().TrimEnd(new Char[] { ',' }));
                            ll.Close();
                        }  
               }               
               else
               {
                   using (StreamWriter oo = new StreamWriter(fileName))
                   {
                       oo.WriteLine(sbFormat.ToString().TrimEnd(new Char[] { ',' }));
                       oo.Close();
                   }
               }
             }
           catch (IOException)
           {
               // An IOException is reported in a message box and the line is not written.
               MessageBox.Show("cannot open file");
           }

       }
       /// <summary>
       /// Appends data as one line to Upgrade.txt in the working directory, creating the file when
       /// it does not exist.
       /// </summary>
       public static void WriteToFile(int len, string data)
       {
           StringBuilder sbFormat = new StringBuilder();

           string fileName = "Upgrade.txt";

           if (string.IsNullOrEmpty(fileName))
           {
               return;
           }


           try
           {

               if (File.Exists(fileName))
               {
                   // Create a writer and open the file:
                   using (StreamWriter fileWrite = File.AppendText(fileName))
                   {
                       fileWrite.WriteLine(data);

                       fileWrite.Close();
                   }
               }
               else
               {
                   using (StreamWriter fileWrite = new StreamWriter(fileName))
                   {
                       fileWrite.WriteLine(data);
                       fileWrite.Close();
                   }
               }
           }
           catch (IOException)
           {
               MessageBox.Show("cannot open file");
           }

       }
       /// <summary>
       /// Decodes the bytes to text and then appends that text, with a newline, to Binary.txt.
       /// </summary>
       public static void WriteBinaryFile(byte[] bText)
       {
           Stream _outStream = null;
           string strTemp = null;

           using (_outStream = new MemoryStream(100)) 
           {
               _outStream.Write(bText, 0, bText.Length);
               _outStream.Seek(0, SeekOrigin.Begin);
               // StreamReader decodes as UTF-8 by default, honouring a byte order mark if present,
               // so invalid UTF-8 bytes become replacement characters; disposing it also disposes
               // the memory stream.
               using (StreamReader strr = new StreamReader(_outStream))
               {
                   strTemp = strr.ReadToEnd();
               }
           }

           try
           {
               FileStream fs = null;
               if (File.Exists("Binary.txt"))
               {
                   // FileMode.Append opens the file and places the write position at its end.
                   fs = new FileStream("Binary.txt", FileMode.Append);
               }
               else
               {
                   fs = new FileStream("Binary.txt", FileMode.Create);

               }
               // BinaryWriter.Write(string) stores a length prefix followed by the text encoded as
               // UTF-16, so the file holds length-prefixed records rather than plain text lines.
               BinaryWriter bw = new BinaryWriter(fs, Encoding.Unicode);
               bw.Write(strTemp + Environment.NewLine);
               bw.Close();
           }
           catch
           {
           }
       }
       #endregion
    }
    #endregion
}
