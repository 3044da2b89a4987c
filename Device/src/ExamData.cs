////////////////////////////////////////////////////////////////////
//
// Filename		: ExamData.cs
//
// Version		: 1.0.0
//
// Description	: Provides all information about the current exam
//
/////////////////////////////////////////////////////////////////////

using System;
using System.Collections;

namespace Device
{

	/// <summary>
	/// Holds one exam's details as plain strings and its tests in a list. All values are stored
	/// exactly as set, with no parsing or checks. The two reset methods clear different parts:
	/// ExamEmpty nulls every string field, and Clear empties the test list. To reset an exam fully,
	/// call both. Clone gives a copy with its own list, so adding or removing tests on the copy
	/// leaves the original list unchanged.
	/// </summary>
	internal class ExamData : ICloneable
	{
		/// <summary>
		/// Exposed through MeasurementType rather than a property of its own name, so it is
		/// separate from m_typeOfExam below.
		/// </summary>
		private string m_ExamType;
		/// <summary>
		/// Exposed through TestType.
		/// </summary>
		private string m_BlowType;
		private string m_TestID;
		private string m_PreTestID;
		/// <summary>
		/// The correction factors are kept as raw strings. Callers must convert them before doing
		/// arithmetic.
		/// </summary>
		private string m_BTPS_Corr_IN;
		private string m_BTPS_Corr_EX;
		private string m_Corr_IN;
		private string m_Corr_EX;
		private string m_CalibrateTime;
		private string m_AmbientDateTime;
		private string m_Temperature;
		private string m_AirPressure;
		private string m_Humidity;
		private string m_CalibrationVolume;
		private string m_Comment;
		private string m_Medication;
		private string m_Med_Quantity;
		private string m_MedUnit;
		private string m_InterpretationModule;
		private string m_InterpretationText;
		private string m_ProvocationResultString;
		private string m_Weight;
		private string m_Height;
		private string m_Age;
		/// <summary>
		/// The exam timestamp is held as six separate strings rather than one date value, so
		/// nothing here checks that they form a valid date.
		/// </summary>
		private string m_year;
		private string m_month;
		private string m_day;
		private string m_hour;
		private string m_minute;
		private string m_second;
		private string m_dypsnopeaScore;
		private string m_notes;
		private string m_typeOfExam;

		public ExamData()
		{
		}

		/// <summary>
		/// Reads and writes m_ExamType. It is independent of TypeOfExam, and setting one does not
		/// change the other.
		/// </summary>
		public string MeasurementType
		{
			get{return m_ExamType;}
			set{m_ExamType = value;}
		}
		/// <summary>
		/// Reads and writes m_BlowType.
		/// </summary>
		public string TestType
		{
			get{return m_BlowType;}
			set{m_BlowType = value;}
		}
		public string TestID
		{
			get{return m_TestID;}
			set{m_TestID = value;}
		}
		public string PreTestID
		{
			get{return m_PreTestID;}
			set{m_PreTestID = value;}
		}
		public string BTPS_Corr_IN
		{
			get{return m_BTPS_Corr_IN;}
			set{m_BTPS_Corr_IN = value;}
		}
		public string BTPS_Corr_EX
		{
			get{return m_BTPS_Corr_EX;}
			set{m_BTPS_Corr_EX = value;}
		}
		public string Corr_IN
		{
			get{return m_Corr_IN;}
			set{m_Corr_IN = value;}
		}
		public string Corr_EX
		{
			get{return m_Corr_EX;}
			set{m_Corr_EX = value;}
		}
		public string CalibrateTime
		{
			get{return m_CalibrateTime;}
			set{m_CalibrateTime = value;}
		}
		public string AmbientDateTime
		{
			get{return m_AmbientDateTime;}
			set{m_AmbientDateTime = value;}
		}
		public string Temperature
		{
			get{return m_Temperature;}
			set{m_Temperature = value;}
		}
		public string AirPressure
		{
			get{return m_AirPressure;}
			set{m_AirPressure = value;}
		}
		public string Humidity
		{
			get{return m_Humidity;}
			set{m_Humidity = value;}
		}
		public string CalibrationVolume
		{
			get{return m_CalibrationVolume;}
			set{m_CalibrationVolume = value;}
		}
		public string Comment
		{
			get{return m_Comment;}
			set{m_Comment = value;}
		}
		public string Medication
		{
			get{return m_Medication;}
			set{m_Medication = value;}
		}
		public string Med_Quantity
		{
			get{return m_Med_Quantity;}
			set{m_Med_Quantity = value;}
		}
		public string MedUnit
		{
			get{return m_MedUnit;}
			set{m_MedUnit = value;}
		}
		public string InterpretationModule
		{
			get{return m_InterpretationModule;}
			set{m_InterpretationModule = value;}
		}
		public string InterpretationText
		{
			get{return m_InterpretationText;}
			set{m_InterpretationText = value;}
		}
		public string ProvocationResultString
		{
			get{return m_ProvocationResultString;}
			set{m_ProvocationResultString = value;}
		}
		public string Weight
		{
			get{return m_Weight;}
			set{m_Weight = value;}
		}
		public string Height
		{
			get{return m_Height;}
			set{m_Height = value;}
		}
		public string Age
		{
			get{return m_Age;}
			set{m_Age = value;}
		}
		public string Year
		{
			get{return m_year;}
			set{m_year = value;}
		}
		public string Month
		{
			get{return m_month;}
			set{m_month = value;}
		}
		public string Day
		{
			get{return m_day;}
			set{m_day = value;}
		}
		public string Hour
		{
			get{return m_hour;}
			set{m_hour = value;}
		}
		public string Minute
		{
			get{return m_minute;}
			set{m_minute = value;}
		}
		public string Second
		{
			get{return m_second;}
			set{m_second = value;}
		}
		public string DypsnopeaScore
		{
			get{return m_dypsnopeaScore;}
			set{m_dypsnopeaScore = value;}
		}
		public string Notes
		{
			get{return m_notes;}
			set{m_notes = value;}
		}
		/// <summary>
		/// Backed by m_typeOfExam, which is a different field from the one behind MeasurementType.
		/// </summary>
		public string TypeOfExam
		{
			get{return m_typeOfExam;}
			set{m_typeOfExam = value;}
		}

		/// <summary>
		/// Appends to the end of the list, so tests keep the order in which they were added.
		/// Duplicates and null are stored as given.
		/// </summary>
		public void AddTest(TestData test)
		{
			m_testsArray.Add(test);
		}

		/// <summary>
		/// Removes every test but leaves all the string fields set. TrimToSize after Clear shrinks
		/// the list's backing storage, which may have grown while earlier tests were added.
		/// </summary>
		public void Clear()
		{
			m_testsArray.Clear();
			m_testsArray.TrimToSize();
		}

		/// <summary>
		/// Sets every string field to null but does not touch m_testsArray, so tests added earlier
		/// stay in place.
		/// </summary>
		public void ExamEmpty()
		{
			m_ExamType = m_BlowType = m_TestID = m_PreTestID = m_BTPS_Corr_IN = m_BTPS_Corr_EX = m_Corr_IN = m_Corr_EX = null;
			m_CalibrateTime = m_AmbientDateTime = m_Temperature = m_AirPressure = m_Humidity = m_CalibrationVolume = m_Comment = null;
			m_Medication = m_Med_Quantity = m_MedUnit = m_InterpretationModule = m_InterpretationText = m_ProvocationResultString = null;
			m_Weight = m_Height = m_Age = null;
			m_year = m_month = m_day = m_hour = m_minute = m_second = null;
			m_dypsnopeaScore = m_notes = m_typeOfExam = null;
		}

		/// <summary>
		/// MemberwiseClone copies every field, including the reference to the list. Replacing that
		/// reference with a cloned ArrayList stops the copy and the original from sharing one list.
		/// </summary>
		public object Clone()
		{
			ExamData data = (ExamData) this.MemberwiseClone(); 
			// The list clone is shallow: both lists hold the same test items, so a change made to
			// an item through either exam is seen by both.
			data.m_testsArray = (ArrayList)this.m_testsArray.Clone();
			return data;
		}

		/// <summary>
		/// Created along with the object, so AddTest, Clear and Clone can use it straight away.
		/// </summary>
		public ArrayList m_testsArray = new ArrayList();
	}
}
