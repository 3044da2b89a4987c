/*
 * Holds one patient's personal details and predicted values as plain strings, plus two untyped
 * ArrayLists of exam and device configuration records. Properties only read and write their
 * backing fields, with no validation or conversion, so any value including null is stored as
 * given. AddExam appends to the exam list. Clear empties only the exam list, while EmptyPatient
 * nulls the strings and empties only the configuration list, so a full reset needs both calls.
 * Clone is shallow, so a copy shares both lists with its source.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace Device
{
	class PatientData : System.ICloneable
	{
		#region members
		/// <summary>
		/// Public and mutable, so callers can change it without going through AddExam or Clear.
		/// </summary>
		public ArrayList m_examArray = new ArrayList();
		/// <summary>
		/// No method here adds to this list; EmptyPatient is the only one that clears it.
		/// </summary>
		public ArrayList m_deviceConfigData = new ArrayList();
		/// <summary>
		/// Every string field is null until set, and EmptyPatient returns each of them to null.
		/// </summary>
		private string m_number, m_id, m_lastName, m_firstName;
		private string m_year, m_month, m_day, m_last_test_day, m_last_test_month, m_last_test_year;
		private string m_shortName, m_age, m_sex, m_height, m_weight, m_ethnic;
		private string m_predVC, m_predFVC, m_predFEV1, m_predFev1_FVC, m_predPEF, m_predMEF, m_predMEF50;
		private string m_predMEF75, m_predMMEF,  m_predFEV6, m_predFEV1_FEV6, m_predAuthor, m_numMeasurement, m_predERV, m_predIC, m_predVT, m_predMV;
		private string m_dysnopeaScore, m_smoking,  m_occupation, m_referredBy, m_factor;
		#endregion

		public string Number	{get{return m_number;} set{m_number = value;}}
		public string ID{get{return m_id;} set{m_id = value;}}
		public string LastName{get{return m_lastName;} set{m_lastName = value;}}
		public string FirstName{get{return m_firstName;} set{m_firstName = value;}}
		public string Year{get{return m_year;} set{m_year = value;}}
		public string Month{get{return m_month;} set{m_month = value;}}
		public string Day{get{return m_day;} set{m_day = value;}}
		public string LastTestDay{get{return m_last_test_day;} set{m_last_test_day = value;}}
		public string LastTestMonth{get{return m_last_test_month;} set{m_last_test_month = value;}}
		public string LastTestYear{get{return m_last_test_year;} set{m_last_test_year = value;}}
		public string ShortName{get{return m_shortName;} set{m_shortName = value;}}
		public string Age{get{return m_age;} set{m_age = value;}}
		public string Gender{get{return m_sex;} set{m_sex = value;}}
		public string Height{get{return m_height;} set{m_height = value;}}
		public string Weight{get{return m_weight;} set{m_weight = value;}}
		public string Ethnic{get{return m_ethnic;} set{m_ethnic = value;}}
		public string PredVC{get{return m_predVC;} set{m_predVC = value;}}
		public string PredFVC{get{return m_predFVC;} set{m_predFVC = value;}}
		public string PredFEV1{get{return m_predFEV1;} set{m_predFEV1 = value;}}
		public string PredFev1_FVC{get{return m_predFev1_FVC;} set{m_predFev1_FVC = value;}}
		public string PredPEF{get{return m_predPEF;} set{m_predPEF = value;}}
		public string PredMEF{get{return m_predMEF;} set{m_predMEF = value;}}
		public string PredMEF50{get{return m_predMEF50;} set{m_predMEF50 = value;}}
		public string PredMEF75{get{return m_predMEF75;} set{m_predMEF75 = value;}}
		public string PredMMEF{get{return m_predMMEF;} set{m_predMMEF = value;}}
		public string PredFEV6{get{return m_predFEV6;} set{m_predFEV6 = value;}}
		public string PredFEV1_FEV6{get{return m_predFEV1_FEV6;} set{m_predFEV1_FEV6 = value;}}
		public string PredAuthor{get{return m_predAuthor;} set{m_predAuthor = value;}}
		public string NumMeasurement{get{return m_numMeasurement;} set{m_numMeasurement = value;}}
		public string PredERV{get{return m_predERV;} set{m_predERV = value;}}
		public string PredIC{get{return m_predIC;} set{m_predIC = value;}}
		public string PredVT{get{return m_predVT;} set{m_predVT = value;}}
		public string PredMV{get{return m_predMV;} set{m_predMV = value;}}
		public string DysnopeaScore{get{return m_dysnopeaScore;} set{m_dysnopeaScore = value;}}
		public string Smoking{get{return m_smoking;} set{m_smoking = value;}}
		public string Occupation{get{return m_occupation;} set{m_occupation = value;}}
		public string ReferredBy{get{return m_referredBy;} set{m_referredBy = value;}}
		public string Factor{get{return m_factor;} set{m_factor = value;}}

		// methods
		public void AddExam(ExamData exam)
		{
			// ArrayList accepts null and the same exam more than once, and nothing here checks for
			// either.
			m_examArray.Add(exam);
		}
		public void Clear()
		{
			m_examArray.Clear();
			// Called on an empty list, TrimToSize shrinks its capacity to zero and frees the old
			// backing array.
			m_examArray.TrimToSize();
		}
		public void EmptyPatient()
		{
			// The exam list is not touched here, so exams added before this call stay attached to
			// the emptied patient.
			m_number = m_id = m_lastName = m_firstName = null;
			m_day = m_year = m_month = null;
			m_last_test_day = m_last_test_month = m_last_test_year = null;
			m_shortName = m_age = m_sex = m_height = m_weight = m_ethnic = null;
			m_predFEV1 = m_predVC = m_predFVC = null;
			m_predFev1_FVC = m_predPEF = m_predMEF = m_predMEF50 = m_predMEF75 = m_predMMEF = m_predFEV6 = null;
			m_predMV = m_predFEV1_FEV6 = null;
			m_predAuthor = m_numMeasurement = m_predERV = m_predIC = m_predVT = null;
			m_dysnopeaScore = m_smoking = m_occupation = m_referredBy = m_factor = null;
			// Clearing and trimming the configuration list affects any clone as well, because
			// clones hold the same list instance.
			m_deviceConfigData.Clear();
			m_deviceConfigData.TrimToSize();
		}
		public object Clone ()
		{
			// The strings are immutable, so sharing them is harmless, but both ArrayLists are
			// shared references: adding to or clearing a list through the clone also changes the
			// original.
			return MemberwiseClone();		
		} //Clone

	}
}
