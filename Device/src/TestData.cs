/*
 * Holds one measurement record as a mutable set of values that other code fills and reads through
 * properties; nothing here parses, validates or computes anything. Almost every value is a string.
 * The result fields from m_VC to m_TI_T_TOT mostly start as "0", while the rest start as null, and
 * only the point counts (short) and the total time (float) are numeric. EmptyTest clears a record
 * so the instance can be reused, and Clone returns a separate copy, so a caller can keep a
 * snapshot before it resets and refills the original.
 */
using System;
using System.Windows.Forms;

namespace Device
{
   /// <summary>
   /// Verwaltet die Messergebnisse.
   /// </summary>
   internal class TestData : ICloneable
   {
      #region Member

      //Punktkennung bzw. Algorithmusmarkierung
      private string m_data_identifier = null;
      //FE-Adresse Anfang Exp.
      private string m_offset_exp = null;
      //FE-Adresse Anfang Insp.
      private string m_offset_insp = null;
      //Anzahl Exp.Werte
      private string m_num_exp = null;
      //Anzahl Insp.Werte
      private string m_num_insp = null;
      //Messtyp
      private string m_type = null; 

      /// <summary>
      /// Kept apart from m_type, which holds the measurement type. TestType reads m_type, while
      /// StrTestType reads this field, so a change to one never shows up in the other.
      /// </summary>
      private string m_testType = null;
      private string m_testTitle = null;
      /// <summary>
      /// Read and written through AtsNum. It has no link to m_atsError or m_ATS_ERROR; each of the
      /// three is set on its own.
      /// </summary>
      private string m_atsNumber = null;
      private string m_accordingMeas = null;
      private string m_patNumber = null;
      /// <summary>
      /// Date and time of the record are held as separate text parts, with no parsing or range
      /// check. A month of "13" or an empty string is stored exactly as given, so any conversion to
      /// a DateTime and its checks happen wherever these values are read.
      /// </summary>
      private string m_year = null;
      private string m_month = null;
      private string m_day = null;
      private string m_hour = null;
      private string m_minute = null;
      private string m_second = null;
      /// <summary>
      /// Both flags are strings, not bools, and the class gives no meaning to any value. Whatever
      /// text the filling code uses, for example "1" or "true", is what readers must compare
      /// against.
      /// </summary>
      private string m_isBest = null;
      private string m_manualBest = null;
      /// <summary>
      /// Record length and the two curve counts are kept as text. This is separate from
      /// m_numVtlValues and m_numFvlValues further down, which are shorts. Nothing keeps the text
      /// counts and the numeric counts in step.
      /// </summary>
      private string m_recordLen = null;   
      private string m_vtlCount = null;
      private string m_fvlCount = null;
      private string m_evcLoop = null; 
      private string m_bestCriteria = null; 
      private string m_versionNum = null;
      private string m_status = null;
      /// <summary>
      /// A second set of date and time parts, set and read separately from m_year to m_second.
      /// Neither set is derived from the other.
      /// </summary>
      private string m_exam_day = null;
      private string m_exam_month = null;
      private string m_exam_year = null;
      private string m_exam_second = null;
      private string m_exam_minute = null;
      private string m_exam_hour = null;
      /// <summary>
      /// Exposed as Count and Rel_count. Both are plain strings with no numeric check.
      /// </summary>
      private string m_count = null;
      private string m_relax_count = null;
      private string m_EV = null;
      private string m_start_time = null;
      /// <summary>
      /// The blow time is split into hours and minutes as two strings. Any sum such as "1" and "30"
      /// into 90 minutes has to be done by the code that reads them.
      /// </summary>
      private string m_blow_time_hours = null;
      private string m_blow_time_minutes = null;
      private string m_sensor_type = null;

      /// <summary>
      /// The result values from here to m_TI_T_TOT, apart from m_interpretation, start as the text
      /// "0" instead of null. A fresh instance therefore reports "0" for a result that was never
      /// set. EmptyTest sets these same fields to null, so code reading after a reset must handle
      /// null as well as "0".
      /// </summary>
      private string m_VC = "0";
      private string m_FVC = "0";
      private string m_FEV05 = "0";
      private string m_FEV1 = "0";
      private string m_FEV3 = "0";
      private string m_FEV6 = "0";
      private string m_PEF = "0";
      private string m_MEF25 = "0";
      private string m_MEF50 = "0";
      private string m_MEF75 = "0";
      private string m_MMEF = "0";
      private string m_PIF = "0";
      private string m_FIV1 = "0";
      private string m_MIF50 = "0";
      private string m_FIVC = "0";
      private string m_FER = "0";
      private string m_FEV1_FEV6 = "0";
      private string m_ERV = "0";
      private string m_IC = "0";
      private string m_TV = "0";
      private string m_BF = "0";
      private string m_REX = "0";
      private string m_EXP = "0";
      /// <summary>
      /// Read through VC_MAX. It is a different field from m_VCMAX further down: this one starts as
      /// "0" and the other as null.
      /// </summary>
      private string m_VC_Max = "0";
      private string m_fev0_5 = "0"; 
      private string m_fev05_fvc = "0";
      private string m_fev05_fev3 = "0";      
      private string m_fiv05_fivc = "0";
      private string m_FEV75 = "0";
      private string m_FEV75_VC = "0";
      private string m_FEV75_FVC = "0";
      private string m_FEV1_VC = "0";
      private string m_FEV3_VC = "0";
      private string m_FEV3_FVC = "0";
      private string m_FEV75_FEV6 = "0";
      private string m_MEF50_VC = "0";
      private string m_MEF50_FVC = "0";
      private string m_MMEF_FVC = "0";
      private string m_MVV = "0";
      private string m_FIR = "0";
      private string m_MIF25 = "0";
      private string m_MIF75 = "0";
      private string m_R50 = "0";
      private string m_MET = "0";
      private string m_FET = "0";     
      private string m_IRV = "0";
      private string m_LungAge = "0";
      /// <summary>
      /// The one field in this result block that starts as null, so Interpretation on a new
      /// instance returns null, not "0".
      /// </summary>
      private string m_interpretation = null;   
      /// <summary>
      /// Starts as "0" like the results around it. EmptyTest sets it to null, so a reset instance
      /// differs from a new one here.
      /// </summary>
      private string m_warning = "0";
      private string m_EVC = "0";
      private string m_IVC = "0";
      private string m_FRC = "0";
      private string m_RV = "0";
      private string m_TLC = "0";
      private string m_RV_TLC = "0";
      private string m_FRC_TLC = "0";
      private string m_TI_T_TOT = "0";  

      //--- Rohdaten ---
      private string m_age = null;
      /// <summary>
      /// Exposed as Gender, not under a name matching the field. The text is stored as given.
      /// </summary>
      private string m_sex = null;
      private string m_ethnic = null;
      private string m_height = null;
      private string m_weight = null;
      /// <summary>
      /// Read through AtsError. C# names are case sensitive, so this AtsError and the separate
      /// ATSError property over m_ATS_ERROR both exist. Setting one leaves the other unchanged.
      /// </summary>
      private string m_atsError = null;
      private string m_calInsp = null;
      private string m_calExp = null;
      private string m_medication = null;
      private string m_concentration = null;
      private string m_calDateTime = null;
      private string m_ambDateTime = null;
      private string m_temperature = null;
      private string m_pressure = null;
      private string m_humidity = null;
      private string m_identifier = null;
      private string m_preIdentifier = null;
      private string m_predAuthor = null;     
      /// <summary>
      /// Exposed under the property name Sp02, spelled with a zero. Code that looks up members by
      /// name must use that spelling.
      /// </summary>
      private string m_SpO2 = null;
      private string m_pulse = null;
      private string m_fGestellt = null;
      private string m_fBeantwortet = null;
      private string m_cDay = null;
      private string m_ySmoked = null;
      private string m_intepreErg = null;
      private string m_iText = null;
      private string m_TI = null;
      private string m_TE = null;
      private string m_MV = null;
      private string m_TV_TI = null;
      private string m_TIPercent = null;   
      private string m_ptCode = null;
      private string m_testID = null;
      private string m_eichVol = null;
      private string m_settings = null;    
      /// <summary>
      /// Exposed as MeasurementNum.
      /// </summary>
      private string m_measureNum = null;
      private string m_ATS_ERROR = null;
      /// <summary>
      /// Unlike the block of results that start as "0", the values from here on start as null. On a
      /// fresh instance FEV1 reads "0" but FEV2 reads null, so callers must check each one for
      /// null.
      /// </summary>
      private string m_FEV2 = null;
      private string m_FIV05 = null;
      private string m_FVCIN = null;
      private string m_FEV1_FIV1 = null;
      private string m_FEV05_FIV05 = null;
      private string m_FIV1_FVCIN = null;
      /// <summary>
      /// Separate from m_VC_Max: VCMAX starts as null and VC_MAX as "0". Writing one does not
      /// update the other.
      /// </summary>
      private string m_VCMAX = null;
      private string m_FEVPEF = null;
      private string m_FETPEF = null;
      private string m_FEVPIF = null;
      private string m_FETPIF = null;
      private string m_VBEEX = null;
      private string m_VBEIN = null;
      private string m_VBE_FVC = null;
      private string m_VBEIN_FVCIN = null;
      private string m_FEV1x30 = null;
      private string m_FEV1_VCIN = null;
      private string m_FEV1_VCEX = null;
      private string m_FEV1_VCMAX = null;
      private string m_FIV1_VCMAX = null;
      private string m_T25_50 = null;
      private string m_MEF50_MIF50 = null;
      private string m_PLATEAU1s = null;
      private string m_PLATEAU05s = null;
      private string m_ERS_Error = null;
      private string m_VCEX = null;
      private string m_VCIN = null;
      private string m_TTOT = null;
      private string m_TBEEX = null;
      private string m_TBEIN = null;
      private string m_TI_TE = null;
      private string m_TE_TTOT = null;
      private string m_VT_TE = null;
      private string m_VT_TI = null;
      private string m_unit = null;
      /// <summary>
      /// Numeric point counts held as short, so they range up to 32767. They are not derived from
      /// the text values m_vtlCount and m_fvlCount.
      /// </summary>
      private short m_numVtlValues = 0;
      private short m_numFvlValues = 0;
      /// <summary>
      /// Stored as a float and reset to 0 by EmptyTest. The class does not say what unit it is in.
      /// </summary>
      private float m_totalTime = 0;
      /// <summary>
      /// Each curve's points are kept as one string. The class never splits or counts them, so
      /// matching VTLValues and FVLValues to the string is up to the code that fills it.
      /// </summary>
      private string m_vtlPoints = null;
      private string m_fvlPoints = null;

      /// <summary>
      /// Every property in this class only gets or sets its backing field, with no check, trimming
      /// or conversion. Null, empty or malformed text is stored and returned as it is.
      /// </summary>
      public string DataIdentifier
      {
          get { return this.m_data_identifier; }
          set { m_data_identifier = value; }
      }
      public string OffSetExp
      {
          get { return this.m_offset_exp; }
          set { m_offset_exp = value; }
      }
      public string OffSetInsp
      {
          get { return this.m_offset_insp; }
          set { m_offset_insp = value; }
      }
      public string NumExp
      {
          get { return this.m_num_exp; }
          set { m_num_exp = value; }
      }
      public string NumInsp
      {
          get { return this.m_num_insp; }
          set { m_num_insp = value; }
      }
      /// <summary>
      /// Returns m_type, the measurement type field, not m_testType; the text version of the test
      /// type is reached through StrTestType.
      /// </summary>
      public string TestType
      {
          get { return this.m_type; }
          set { m_type = value; }
      }
      /// <summary>
      /// Backed by m_testType. EmptyTest sets it to null twice, once in the long chain and again
      /// with the status fields, and the result is the same.
      /// </summary>
      public string StrTestType
      {
          get { return this.m_testType; }
          set { m_testType = value; }
      }
      public string TestTitle
      {
          get { return this.m_testTitle; }
          set { m_testTitle = value; }
      }
      /// <summary>
      /// Backed by m_atsNumber; unrelated to AtsError and ATSError.
      /// </summary>
      public string AtsNum
      {
          get { return this.m_atsNumber; }
          set { m_atsNumber = value; }
      }
      public string AccordingMeas
      {
          get { return this.m_accordingMeas; }
          set { m_accordingMeas = value; }
      }
      public string PatNumber
      {
          get { return this.m_patNumber; }
          set { m_patNumber = value; }
      }
      /// <summary>
      /// Year through Second hand back the separate text parts unchanged. Building a full timestamp
      /// means joining them, and nothing ensures all six were set.
      /// </summary>
      public string Year
      {
          get { return this.m_year; }
          set { m_year = value; }
      }
      public string Month
      {
          get { return this.m_month; }
          set { m_month = value; }
      }
      public string Day
      {
          get { return this.m_day; }
          set { m_day = value; }
      }
      public string Hour
      {
          get { return this.m_hour; }
          set { m_hour = value; }
      }
      public string Minute
      {
          get { return this.m_minute; }
          set { m_minute = value; }
      }
      public string Second
      {
          get { return this.m_second; }
          set { m_second = value; }
      }

      /// <summary>
      /// Text record length; a numeric form of the length is not kept anywhere here.
      /// </summary>
      public string RecordLen
      {
          get { return this.m_recordLen; }
          set { m_recordLen = value; }
      }
      /// <summary>
      /// The text count of curve points. VTLValues holds a separate short count, and the two are
      /// not kept in step.
      /// </summary>
      public string VtlCount
      {
          get { return this.m_vtlCount; }
          set { m_vtlCount = value; }
      }
      public string FvlCount
      {
          get { return this.m_fvlCount; }
          set { m_fvlCount = value; }
      }
      public string EvcLoop
      {
          get { return this.m_evcLoop; }
          set { m_evcLoop = value; }
      }
      public string BestCriteria
      {
          get { return this.m_bestCriteria; }
          set { m_bestCriteria = value; }
      }
      public string VersionNum
      {
          get { return this.m_versionNum; }
          set { m_versionNum = value; }
      }
      public string Status
      {
          get { return this.m_status; }
          set { m_status = value; }
      }
       /// <summary>
       /// Text flag, not a bool; it sits apart from IsBest, and neither changes the other.
       /// </summary>
       public string ManualBest
      {
          get { return this.m_manualBest; }
          set { m_manualBest = value; }
      }
      /// <summary>
      /// Exam_day through Exam_hour expose the second set of date parts, independent of Year
      /// through Second.
      /// </summary>
      public string Exam_day
      {
          get { return this.m_exam_day; }
          set { m_exam_day = value; }
      }
      public string Exam_month
      {
          get { return this.m_exam_month; }
          set { m_exam_month = value; }
      }
      public string Exam_year
      {
          get { return this.m_exam_year; }
          set { m_exam_year = value; }
      }
      public string Exam_second
      {
          get { return this.m_exam_second; }
          set { m_exam_second = value; }
      }
      public string Exam_minute
      {
          get { return this.m_exam_minute; }
          set { m_exam_minute = value; }
      }
      public string Exam_hour
      {
          get { return this.m_exam_hour; }
          set { m_exam_hour = value; }
      }
      public string Count
      {
          get { return this.m_count; }
          set { m_count = value; }
      }
      /// <summary>
      /// Backed by m_relax_count.
      /// </summary>
      public string Rel_count
      {
          get { return this.m_relax_count; }
          set { m_relax_count = value; }
      }
      public string EV
      {
          get { return this.m_EV; }
          set { m_EV = value; }
      }
      public string StartTime
      {
          get { return this.m_start_time; }
          set { m_start_time = value; }
      }
      public string BlowTimeHours
      {
          get { return this.m_blow_time_hours; }
          set { m_blow_time_hours = value; }
      }
      public string BlowTimeMinutes
      {
          get { return this.m_blow_time_minutes; }
          set { m_blow_time_minutes = value; }
      }
      public string SensorType
      {
          get { return this.m_sensor_type; }
          set { m_sensor_type = value; }
      }
      /// <summary>
      /// Starts as "0". After EmptyTest it returns null, so a check that only compares with "0"
      /// will miss a reset record.
      /// </summary>
      public string VC
      {
          get { return m_VC; }
          set { m_VC = value; }
      }

      public string FVC
      {
          get { return m_FVC; }
          set { m_FVC = value; }
      }
      public string FEV05
      {
          get { return m_FEV05; }
          set { m_FEV05 = value; }
      }
      public string FEV1
      {
          get { return m_FEV1; }
          set { m_FEV1 = value; }
      }
      public string FEV3
      {
          get { return m_FEV3; }
          set { m_FEV3 = value; }
      }
      public string FEV6
      {
          get { return m_FEV6; }
          set { m_FEV6 = value; }
      }
      public string PEF
      {
          get { return m_PEF; }
          set { m_PEF = value; }
      }
      public string MEF25
      {
          get { return m_MEF25; }
          set { m_MEF25 = value; }
      }
      public string MEF50
      {
          get { return m_MEF50; }
          set { m_MEF50 = value; }
      }
      public string MEF75
      {
          get { return m_MEF75; }
          set { m_MEF75 = value; }
      }
      public string MMEF
      {
          get { return m_MMEF; }
          set { m_MMEF = value; }
      }
      public string PIF
      {
          get { return m_PIF; }
          set { m_PIF = value; }
      }
      public string FIV1
      {
          get { return m_FIV1; }
          set { m_FIV1 = value; }
      }
      public string MIF50
      {
          get { return m_MIF50; }
          set { m_MIF50 = value; }
      }
      public string FIVC
      {
          get { return m_FIVC; }
          set { m_FIVC = value; }
      }
      public string FER
      {
          get { return m_FER; }
          set { m_FER = value; }
      }
      public string FEV1_FEV6
      {
          get { return m_FEV1_FEV6; }
          set { m_FEV1_FEV6 = value; }
      }
      public string ERV
      {
          get { return m_ERV; }
          set { m_ERV = value; }
      }
      public string IC
      {
          get { return m_IC; }
          set { m_IC = value; }
      }
      public string TV
      {
          get { return m_TV; }
          set { m_TV = value; }
      }
      public string BF
      {
          get { return m_BF; }
          set { m_BF = value; }
      }
      public string REX
      {
          get { return m_REX; }
          set { m_REX = value; }
      }
      public string EXP
      {
          get { return m_EXP; }
          set { m_EXP = value; }
      }
      /// <summary>
      /// Reads m_VC_Max, not m_VCMAX. VCMAX is a different property whose name differs only by an
      /// underscore.
      /// </summary>
      public string VC_MAX
      {
          get { return m_VC_Max; }
          set { m_VC_Max = value; }
      }
      /// <summary>
      /// Backed by a lowercase field, m_fev05_fvc. The naming changes, but the behaviour is the
      /// same as the other result properties.
      /// </summary>
      public string FEV05_FVC
      {
          get { return m_fev05_fvc; }
          set { m_fev05_fvc = value; }
      }
      public string FEV05_FEV3
      {
          get { return m_fev05_fev3; }
          set { m_fev05_fev3 = value; }
      }
      public string FIV05_FIVC
      {
          get { return m_fiv05_fivc; }
          set { m_fiv05_fivc = value; }
      }
      public string FEV75
      {
          get { return m_FEV75; }
          set { m_FEV75 = value; }
      }
      public string FEV75_VC
      {
          get { return m_FEV75_VC; }
          set { m_FEV75_VC = value; }
      }
      public string FEV75_FVC
      {
          get { return m_FEV75_FVC; }
          set { m_FEV75_FVC = value; }
      }
      public string FEV1_VC
      {
          get { return m_FEV1_VC; }
          set { m_FEV1_VC = value; }
      }
      public string FEV75_FEV6
      {
          get { return m_FEV75_FEV6; }
          set { m_FEV75_FEV6 = value; }
      }
      public string FEV3_VC
      {
          get { return m_FEV3_VC; }
          set { m_FEV3_VC = value; }
      }
      public string FEV3_FVC
      {
          get { return m_FEV3_FVC; }
          set { m_FEV3_FVC = value; }
      }

      public string MEF50_VC
      {
          get { return m_MEF50_VC; }
          set { m_MEF50_VC = value; }
      }
      public string MEF50_FVC
      {
          get { return m_MEF50_FVC; }
          set { m_MEF50_FVC = value; }
      }
      public string MMEF_FVC
      {
          get { return m_MMEF_FVC; }
          set { m_MMEF_FVC = value; }
      }
      public string MVV
      {
          get { return m_MVV; }
          set { m_MVV = value; }
      }
      public string FIR
      {
          get { return m_FIR; }
          set { m_FIR = value; }
      }
      public string MIF25
      {
          get { return m_MIF25; }
          set { m_MIF25 = value; }
      }
      public string MIF75
      {
          get { return m_MIF75; }
          set { m_MIF75 = value; }
      }
      public string R50
      {
          get { return m_R50; }
          set { m_R50 = value; }
      }
      public string MET
      {
          get { return m_MET; }
          set { m_MET = value; }
      }
      public string FET
      {
          get { return m_FET; }
          set { m_FET = value; }
      }      
      public string IRV
      {
          get { return m_IRV; }
          set { m_IRV = value; }
      }
      public string LungAge
      {
          get { return m_LungAge; }
          set { m_LungAge = value; }
      }
      /// <summary>
      /// Returns null until it is set, unlike most results in this group, which start as "0".
      /// </summary>
      public string Interpretation
      {
          get { return m_interpretation; }
          set { m_interpretation = value; }
      }

      /// <summary>
      /// Starts as "0" and becomes null after EmptyTest.
      /// </summary>
      public string Warning
      {
          get { return m_warning; }
          set { m_warning = value; }
      }
      public string EVC
      {
          get { return m_EVC; }
          set { m_EVC = value; }
      }
      public string IVC
      {
          get { return m_IVC; }
          set { m_IVC = value; }
      }
      public string FRC
      {
          get { return m_FRC; }
          set { m_FRC = value; }
      }
      public string RV
      {
          get { return m_RV; }
          set { m_RV = value; }
      }
      public string TLC
      {
          get { return m_TLC; }
          set { m_TLC = value; }
      }
      public string RV_TLC
      {
          get { return m_RV_TLC; }
          set { m_RV_TLC = value; }
      }
      public string FRC_TLC
      {
          get { return m_FRC_TLC; }
          set { m_FRC_TLC = value; }
      }
      public string TI_T_TOT
      {
          get { return m_TI_T_TOT; }
          set { m_TI_T_TOT = value; }
      }
      /// <summary>
      /// The properties from here take their values from the raw-data fields, which all start as
      /// null, so each getter returns null until it is assigned.
      /// </summary>
      public string Age
      {
          get { return this.m_age; }
          set { m_age = value; }
      }
      /// <summary>
      /// Backed by m_sex.
      /// </summary>
      public string Gender
      {
          get { return this.m_sex; }
          set { m_sex = value; }
      }
      public string Ethnic
      {
          get { return this.m_ethnic; }
          set { m_ethnic = value; }
      }
      public string Height
      {
          get { return this.m_height; }
          set { m_height = value; }
      }
      public string Weight
      {
          get { return this.m_weight; }
          set { m_weight = value; }
      }
      /// <summary>
      /// Backed by m_atsError; the separate ATSError below uses m_ATS_ERROR.
      /// </summary>
      public string AtsError
      {
          get { return this.m_atsError; }
          set { m_atsError = value; }
      }
      public string CalInsp
      {
          get { return this.m_calInsp; }
          set { m_calInsp = value; }
      }
      public string CalExp
      {
          get { return this.m_calExp; }
          set { m_calExp = value; }
      }
      public string Medication
      {
          get { return this.m_medication; }
          set { m_medication = value; }
      }
      public string Concentration
      {
          get { return this.m_concentration; }
          set { m_concentration = value; }
      }
      public string CalDateTime
      {
          get { return this.m_calDateTime; }
          set { m_calDateTime = value; }
      }
      public string AmbDateTime
      {
          get { return this.m_ambDateTime; }
          set { m_ambDateTime = value; }
      }
      public string Temperature
      {
          get { return this.m_temperature; }
          set { m_temperature = value; }
      }
      public string Pressure
      {
          get { return this.m_pressure; }
          set { m_pressure = value; }
      }
      public string Humidity
      {
          get { return this.m_humidity; }
          set { m_humidity = value; }
      }
      public string Identifier
      {
          get { return this.m_identifier; }
          set { m_identifier = value; }
      }
      public string PreIdentifier
      {
          get { return this.m_preIdentifier; }
          set { m_preIdentifier = value; }
      }
      public string PredAuthor
      {
          get { return this.m_predAuthor; }
          set { m_predAuthor = value; }
      }
      /// <summary>
      /// Backed by m_SpO2; the property name is spelled with a zero.
      /// </summary>
      public string Sp02
      {
          get { return this.m_SpO2; }
          set { m_SpO2 = value; }
      }
      public string Pulse
      {
          get { return this.m_pulse; }
          set { m_pulse = value; }
      }
      public string FGestellt
      {
          get { return this.m_fGestellt; }
          set { m_fGestellt = value; }
      }
      public string FBeantwortet
      {
          get { return this.m_fBeantwortet; }
          set { m_fBeantwortet = value; }
      }
      public string CDay
      {
          get { return this.m_cDay; }
          set { m_cDay = value; }
      }
      public string YSmoked
      {
          get { return this.m_ySmoked; }
          set { m_ySmoked = value; }
      }
      public string InterpreErg
      {
          get { return this.m_intepreErg; }
          set { m_intepreErg = value; }
      }
      public string IText
      {
          get { return this.m_iText; }
          set { m_iText = value; }
      }
      public string TI
      {
          get { return this.m_TI; }
          set { m_TI = value; }
      }
      public string TE
      {
          get { return this.m_TE; }
          set { m_TE = value; }
      }
      public string MV
      {
          get { return this.m_MV; }
          set { m_MV = value; }
      }
      public string TV_TI
      {
          get { return this.m_TV_TI; }
          set { m_TV_TI = value; }
      }
      public string TIPercent
      {
          get { return this.m_TIPercent; }
          set { m_TIPercent = value; }
      }
      public string PtCode
      {
          get { return this.m_ptCode; }
          set { m_ptCode = value; }
      }
      public string TestID
      {
          get { return this.m_testID; }
          set { m_testID = value; }
      }
      public string EichVol
      {
          get { return this.m_eichVol; }
          set { m_eichVol = value; }
      }
      public string Settings
      {
          get { return this.m_settings; }
          set { m_settings = value; }
      }  
      /// <summary>
      /// Backed by m_measureNum.
      /// </summary>
      public string MeasurementNum
      {
          get { return this.m_measureNum; }
          set { m_measureNum = value; }
      }
      /// <summary>
      /// Backed by m_isBest; it starts as null and is cleared to null by EmptyTest.
      /// </summary>
      public string IsBest
      {
          get { return this.m_isBest; }
          set { m_isBest = value; }
      }
      /// <summary>
      /// Backed by m_ATS_ERROR. Because names are case sensitive, this and AtsError are two
      /// independent values.
      /// </summary>
      public string ATSError
      {
          get { return this.m_ATS_ERROR; }
          set { m_ATS_ERROR = value; }
      }
      /// <summary>
      /// Starts as null, unlike FEV1 and FEV3, which start as "0".
      /// </summary>
      public string FEV2
      {
          get { return this.m_FEV2; }
          set { m_FEV2 = value; }
      }
      public string FIV05
      {
          get { return this.m_FIV05; }
          set { m_FIV05 = value; }
      }
      public string FVCIN
      {
          get { return this.m_FVCIN; }
          set { m_FVCIN = value; }
      }
      public string FEV1_FIV1
      {
          get { return this.m_FEV1_FIV1; }
          set { m_FEV1_FIV1 = value; }
      }
      public string FEV05_FIV05
      {
          get { return this.m_FEV05_FIV05; }
          set { m_FEV05_FIV05 = value; }
      }
      public string FIV1_FVCIN
      {
          get { return this.m_FIV1_FVCIN; }
          set { m_FIV1_FVCIN = value; }
      }
      /// <summary>
      /// Backed by m_VCMAX, which starts as null; compare VC_MAX, which starts as "0".
      /// </summary>
      public string VCMAX
      {
          get { return this.m_VCMAX; }
          set { m_VCMAX = value; }
      }
      public string FEVPEF
      {
          get { return this.m_FEVPEF; }
          set { m_FEVPEF = value; }
      }
      public string FETPEF
      {
          get { return this.m_FETPEF; }
          set { m_FETPEF = value; }
      }
      public string FEVPIF
      {
          get { return this.m_FEVPIF; }
          set { m_FEVPIF = value; }
      }
      public string FETPIF
      {
          get { return this.m_FETPIF; }
          set { m_FETPIF = value; }
      }
      public string VBEEX
      {
          get { return this.m_VBEEX; }
          set { m_VBEEX = value; }
      }
      public string VBEIN
      {
          get { return this.m_VBEIN; }
          set { m_VBEIN = value; }
      }
      public string VBE_FVC
      {
          get { return this.m_VBE_FVC; }
          set { m_VBE_FVC = value; }
      }
      public string VBEIN_FVCIN
      {
          get { return this.m_VBEIN_FVCIN; }
          set { m_VBEIN_FVCIN = value; }
      }
      public string FEV1X30
      {
          get { return this.m_FEV1x30; }
          set { m_FEV1x30 = value; }
      }
      public string FEV1_VCIN
      {
          get { return this.m_FEV1_VCIN; }
          set { m_FEV1_VCIN = value; }
      }
      public string FEV1_VCEX
      {
          get { return this.m_FEV1_VCEX; }
          set { m_FEV1_VCEX = value; }
      }
      public string FEV1_VCMAX
      {
          get { return this.m_FEV1_VCMAX; }
          set { m_FEV1_VCMAX = value; }
      }
      public string FIV1_VCMAX
      {
          get { return this.m_FIV1_VCMAX; }
          set { m_FIV1_VCMAX = value; }
      }
      public string MEF50_MIF50
      {
          get { return this.m_MEF50_MIF50; }
          set { m_MEF50_MIF50 = value; }
      }
      public string T25_50
      {
          get { return this.m_T25_50; }
          set { m_T25_50 = value; }
      }
      public string PLATEAU1s
      {
          get { return this.m_PLATEAU1s; }
          set { m_PLATEAU1s = value; }
      }
      public string PLATEAU05s
      {
          get { return this.m_PLATEAU05s; }
          set { m_PLATEAU05s = value; }
      }
      public string ERS_Error
      {
          get { return this.m_ERS_Error; }
          set { m_ERS_Error = value; }
      }
      public string VCEX
      {
          get { return this.m_VCEX; }
          set { m_VCEX = value; }
      }
      public string VCIN
      {
          get { return this.m_VCIN; }
          set { m_VCIN = value; }
      }
      public string TTOT
      {
          get { return this.m_TTOT; }
          set { m_TTOT = value; }
      }
      public string TBEEX
      {
          get { return this.m_TBEEX; }
          set { m_TBEEX = value; }
      }
      public string TBEIN
      {
          get { return this.m_TBEIN; }
          set { m_TBEIN = value; }
      }
      public string TI_TE
      {
          get { return this.m_TI_TE; }
          set { m_TI_TE = value; }
      }
      public string TE_TTOT
      {
          get { return this.m_TE_TTOT; }
          set { m_TE_TTOT = value; }
      }
      public string VT_TE
      {
          get { return this.m_VT_TE; }
          set { m_VT_TE = value; }
      }
      public string VT_TI
      {
          get { return this.m_VT_TI; }
          set { m_VT_TI = value; }
      }
      /// <summary>
      /// Text unit label. EmptyTest sets it to null both in the long chain and on the line after
      /// it.
      /// </summary>
      public string Unit
      {
          get { return this.m_unit; }
          set { m_unit = value; }
      }
      /// <summary>
      /// Short count of volume-time points. It starts as 0, and EmptyTest sets it to 0 again.
      /// </summary>
      public short VTLValues
      {
          get { return this.m_numVtlValues; }
          set { m_numVtlValues = value; }
      }
      public short FVLValues
      {
          get { return this.m_numFvlValues; }
          set { m_numFvlValues = value; }
      }
      /// <summary>
      /// Float value that is 0 on a new instance and after EmptyTest.
      /// </summary>
      public float TotalTime
      {
          get { return this.m_totalTime; }
          set { m_totalTime = value; }
      }
      /// <summary>
      /// Text of the volume-time points, held as one string; the count in VTLValues is set
      /// separately.
      /// </summary>
      public string VTL
      {
          get { return this.m_vtlPoints; }
          set { m_vtlPoints = value; }
      }
      public string FVL
      {
          get { return this.m_fvlPoints; }
          set { m_fvlPoints = value; }
      }        
        #endregion
        
       #region Methods

       /// <summary>
       /// setzt die Werte dieser Instanz zurück
       /// </summary>
       public void EmptyTest()
       {
          // The chained assignment runs from right to left, so each listed field ends up null. The
          // result fields that start as "0" are among them, so after this call their getters
          // return null, not "0".
          m_data_identifier = m_offset_exp = m_offset_insp = m_num_exp = m_num_insp = m_type = m_testType = m_testTitle = m_atsNumber = m_accordingMeas = m_patNumber = m_year =
          m_month = m_day = m_hour = m_minute = m_second = m_manualBest = m_VC = m_FVC = m_FEV05 = m_FEV1 = m_FEV3 = m_FEV6 = m_PEF = m_MEF25 = m_MEF50 = m_MEF75 = m_MMEF = m_PIF =
          m_FIV1 = m_MIF50 = m_FIVC = m_FER = m_FEV1_FEV6 = m_ERV = m_IC = m_TV = m_BF = m_REX = m_EXP = m_VC_Max = m_fev0_5 = m_fev05_fvc = m_fev05_fev3 = m_fiv05_fivc = m_FEV75 =
          m_FEV75_VC = m_FEV75_FVC = m_FEV1_VC = m_FEV3_VC = m_FEV3_FVC = m_FEV75_FEV6 = m_MEF50_VC = m_MEF50_FVC = m_MMEF_FVC = m_MVV = m_FIR = m_MIF25 = m_MIF75 = m_R50 = m_MET =
          m_FET = m_IRV = m_LungAge = m_interpretation = m_EVC = m_IVC = m_FRC = m_RV = m_TLC = m_RV_TLC = m_FRC_TLC = m_TI_T_TOT =
          m_measureNum = m_isBest = m_ATS_ERROR = m_FEV2 = m_FIV05 = m_FVCIN = m_FEV1_FIV1 = m_FEV05_FIV05 = m_FIV1_FVCIN = m_VCMAX = m_FEVPEF = m_FETPEF = m_FEVPIF = m_FETPIF =
          m_VBEEX = m_VBEIN = m_VBE_FVC = m_VBEIN_FVCIN = m_FEV1x30 = m_FEV1_VCIN = m_FEV1_VCEX = m_FEV1_VCMAX = m_FIV1_VCMAX = m_T25_50 = m_MEF50_MIF50 = m_PLATEAU1s = m_PLATEAU05s =
          m_ERS_Error = m_VCEX = m_VCIN = m_TTOT = m_TBEEX = m_TBEIN = m_TI_TE = m_TE_TTOT = m_VT_TE = m_VT_TI =
          m_age = m_sex = m_ethnic = m_height = m_weight = m_atsError = m_calInsp = m_calExp = m_medication = m_concentration = m_calDateTime = m_ambDateTime =
          m_temperature = m_pressure= m_humidity = m_identifier = m_preIdentifier = m_predAuthor = m_SpO2 = m_pulse = m_fGestellt = m_fBeantwortet = m_cDay = m_ySmoked =
          m_intepreErg = m_iText = m_TI = m_TE = m_MV = m_TV_TI = m_TIPercent = m_ptCode = m_testID = m_eichVol = m_settings = m_unit = m_recordLen = m_vtlCount = m_fvlCount = m_evcLoop = null;

          m_unit = null;
          // The short and float fields cannot be part of the null chain, so they are set to zero
          // here.
          m_numVtlValues = m_numFvlValues = 0;
          m_totalTime = 0;
          m_vtlPoints = m_fvlPoints = null;
          // Status, best criteria and version text are cleared here, outside the long chain.
          m_status = m_testType = m_bestCriteria = m_versionNum = null;
          // Clears the exam date and time parts, which are kept apart from Year to Second and are
          // not in the chain above.
          m_exam_hour = m_exam_day = m_exam_month = m_exam_year = m_exam_second = m_exam_minute = null;
          // m_warning becomes null here, though a new instance starts it at "0".
          m_count = m_recordLen = m_warning = null;
          m_sensor_type = m_EV = m_start_time = m_blow_time_hours = m_blow_time_minutes = null;
       }

       /// <summary>
       /// erstellt aus dieser Instanz eine neue Kopie 
       /// </summary>
       /// <returns>neue Instanz der Klasse TestData</returns>
       public object Clone()
       {
          // MemberwiseClone makes a shallow copy, and every field here is either a string or a
          // value type. Strings are immutable, so setting a property on the copy swaps that copy's
          // reference and leaves the original unchanged. The result is typed object, so callers
          // cast it to TestData.
          return MemberwiseClone();
       }

       #endregion

    }// class TestData
}// namespace Device
