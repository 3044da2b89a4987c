/*
 * Reads an XML document of patient details and test results into a PatientData object supplied at
 * construction. ParsePatientInfo walks the top-level elements and hands each patient, best_test or
 * patient_predicted_values element to a helper. Each helper reads forward with the shared
 * XmlTextReader until that element's end tag. Predicted-value results are added as new entries to
 * the patient's m_deviceConfigData list. Best_test results only fill in entries already in that
 * list with a matching title, so predicted values must come earlier in the document for best-test
 * values to be kept.
 */
using System;
using System.IO;
using System.Xml;

namespace Device
{
	internal class MicroDLReader
	{
		private const string FENVORO = "fenvoro";
		private const string SETTINGS = "settings";
		private const string PATIENT  = "patient";
		private const string BEST_TEST = "best_test";
		private const string ID  = "id";
		private const string NAME = "name";
		private const string FIRSTNAME = "first";
		private const string LASTNAME = "last";
		private const string GENDER = "gender";
		private const string DOB = "dob";
		private const string YEAR = "year";
		private const string MONTH = "month";
		private const string DAY = "day";
		private const string AGE = "age";
		private const string HEIGHT = "height";
		private const string WEIGHT = "weight";
		private const string OCCUPATION  = "occupation";
		private const string FACTOR = "factor";
		private const string SMOKER = "smoker";
		private const string DYSPNOEA_SCORE = "dyspnoea_score";
		private const string REFERRED_BY = "referred_by";
		private const string HISTORY = "history";
		private const string MEDICATION = "medication";
		private const string ORIGIN = "origin";
		private const string FRC = "frc";
		private const string BMI = "bmi";

		private const string RESULT = "result";
		private const string RESULT_VALUE = "value";
		private const string RESULT_TITLE = "title";
		private const string RESULT_PRED_VAL = "predicted_value";
		private const string RESULT_PRED_VAL_MIN = "predicted_value_min";
		private const string RESULT_PRED_VAL_MAX = "predicted_value_max";
		private const string RESULT_PERCENT_PRED = "percent_predicted";
		private const string RESULT_UNIT_SYMBOL = "unit_symbol";
		private const string PATIENT_PRED_VALUES = "patient_predicted_values";
		private const string BESTCRITERIA = "best_criteria";
		private const string MissingDataException = "Missing Data";


		private PatientData m_patient;
		private XmlTextReader m_reader;
		private string m_best_criteria;
		public string BestCriteria
		{
			get
			{
				return m_best_criteria;
			}
		}
		/// <summary>
		/// Scratch object reused for every predicted-value result. ParsePredResult fills it and
		/// returns a clone, and Emtpy is called on it afterwards.
		/// </summary>
		private DeviceConfigData m_device_config_data = new DeviceConfigData();
		public MicroDLReader(PatientData patient)
		{
			m_patient = patient;
		}

		public bool ParsePatientInfo(TextReader xmlData)
		{
			// One reader is shared by all helper methods, and each of them advances it in place.
			m_reader = new XmlTextReader(xmlData);
			// With no resolver, external entities and DTDs referenced by the document are not
			// fetched.
			m_reader.XmlResolver = null;
			string node_name;

			try
			{
				string value = m_reader.Value;
				node_name = null;
					
				while (m_reader.Read())
				{
					// Empty elements such as <patient/> are skipped because the helpers stop only
					// at a matching end tag, and an empty element has none.
					if (m_reader.NodeType == XmlNodeType.Element && !m_reader.IsEmptyElement)
					{
						node_name = m_reader.Name;

						switch (node_name)
						{
							case FENVORO:
								break;
							case PATIENT:
								ParsePatient();
								break;
							case BEST_TEST:
								ParseBestTest();
								break;
							case PATIENT_PRED_VALUES:
								ParsePredValues();
								break;
						}
					}
				}
			}
			catch (XmlException)
			{
				// Only malformed XML lands here. The patient is cleared and the caller gets false,
				// while other exception types are not caught.
				m_patient.EmptyPatient();
				return false;
			}

			return true;
		}

		private void ParsePatient()
		{
			// Holds the most recent element name so that the text node after it can be assigned to
			// the matching field.
			string node_name = String.Empty;
			string start_tag = m_reader.Name;

			// Loops until the end tag of the element it started on. For example, on <patient> it
			// stops at </patient>, not at an inner </first>.
			while (m_reader.NodeType != XmlNodeType.EndElement || start_tag != m_reader.Name)
			{
				m_reader.Read();
				XmlNodeType node_type = m_reader.NodeType;

				switch (node_type)
				{
					case XmlNodeType.Element:
						node_name = m_reader.Name;
						break;
					case XmlNodeType.Text:
						// Wrapper elements such as name and dob carry no text of their own, so
						// only leaf names like first, last, year, month and day set fields.
						switch (node_name)
						{
							case ID:
								m_patient.ID = m_reader.Value;
								break;
							case FIRSTNAME:
								m_patient.FirstName = m_reader.Value;
								break;
							case LASTNAME:
								m_patient.LastName = m_reader.Value;
								break;
							case GENDER:
								m_patient.Gender = m_reader.Value;
								break;
							case YEAR:
								m_patient.Year = m_reader.Value;;
								break;
							case MONTH:
								m_patient.Month = m_reader.Value;
								break;
							case DAY:
								m_patient.Day = m_reader.Value;
								break;
							case AGE:
								m_patient.Age = m_reader.Value;
								break;
							case HEIGHT:
								m_patient.Height = m_reader.Value;
								break;
							case WEIGHT:
								m_patient.Weight = m_reader.Value;
								break;
							case OCCUPATION:
								m_patient.Occupation = m_reader.Value;
								break;
							case FACTOR:
								m_patient.Factor = m_reader.Value;
								break;
							case SMOKER:
								m_patient.Smoking = m_reader.Value;
								break;
							case DYSPNOEA_SCORE:
								m_patient.DysnopeaScore = m_reader.Value;
								break;
							case REFERRED_BY:
								m_patient.ReferredBy = m_reader.Value;
								break;
							// These elements are recognised, but their text is not stored.
							case HISTORY:
							case MEDICATION:
							case ORIGIN:
							case FRC:
							case BMI:
								break;

						}
						break;
					case XmlNodeType.EndElement:
						// Clearing the name after a closing tag stops text outside any leaf
						// element from being stored under the previous field.
						node_name = String.Empty;
						break;
					case XmlNodeType.Attribute:
						break;
				}

			}

		}

		private void ParsePredValues()
		{
			string start_tag = m_reader.Name; 
	
			while (m_reader.NodeType != XmlNodeType.EndElement || start_tag != m_reader.Name)
			{
				m_reader.Read();
				if (m_reader.NodeType == XmlNodeType.Element && !m_reader.IsEmptyElement)
				{
					string node_name = m_reader.Name;

					switch (node_name)
					{
						case RESULT:
							// Each result element becomes one new list entry, stored as the clone
							// that ParsePredResult returns.
							m_patient.m_deviceConfigData.Add((DeviceConfigData) ParsePredResult());
							m_device_config_data.Emtpy();
							break;
						case BESTCRITERIA:
							// best_criteria may appear in either section, and whichever is read
							// last sets BestCriteria.
							m_best_criteria = ReadString();
							break;
					}
				}
			}
		}

		private void ParseBestTest()
		{
			string start_tag = m_reader.Name; 
	
			while (m_reader.NodeType != XmlNodeType.EndElement || start_tag != m_reader.Name)
			{
				m_reader.Read();
				if (m_reader.NodeType == XmlNodeType.Element && !m_reader.IsEmptyElement)
				{
					string node_name = m_reader.Name;

					switch (node_name)
					{
						case RESULT:
							ParseResult();
							break;
						case BESTCRITERIA:
							m_best_criteria = ReadString();
							break;
					}
				}
			}
		}

		private void ParseResult()
		{
			string start_tag = m_reader.Name; 
			// Refers to an existing list entry, so values written through it change the patient's
			// stored data directly.
			DeviceConfigData result = null;
	
			while (m_reader.NodeType != XmlNodeType.EndElement || start_tag != m_reader.Name)
			{
				m_reader.Read();
				if (m_reader.NodeType == XmlNodeType.Element && !m_reader.IsEmptyElement)
				{
					string node_name = m_reader.Name;

					switch (node_name)
					{
						case RESULT_TITLE:
							string title = ReadString();
							// If no title matches, result is null and the unit and value of this
							// result are dropped.
							result = null;
							for (int i=0; i < m_patient.m_deviceConfigData.Count; ++i)
							{
								DeviceConfigData entry = (DeviceConfigData) m_patient.m_deviceConfigData[i];
								// Titles are compared exactly, case included, and the first match
								// wins.
								if (entry.Title.Equals(title)) { result = entry; break; }
							}
							break;
						case RESULT_UNIT_SYMBOL:
							if (result == null) break;
							result.UnitSymbol = ReadString();
							break;
						case RESULT_VALUE:
							if (result != null) result.Value = ReadDecimal();
							break;
                        case RESULT_PRED_VAL:
                        case RESULT_PRED_VAL_MAX:
                        case RESULT_PRED_VAL_MIN:
                            // Predicted values inside best_test are ignored; only the unit and the
                            // value are taken from it.
                            break;
					}
				}
			}
		}

		private DeviceConfigData ParsePredResult()
		{
			string start_tag = m_reader.Name; 
	
			while (m_reader.NodeType != XmlNodeType.EndElement || start_tag != m_reader.Name)
			{
				m_reader.Read();
				if (m_reader.NodeType == XmlNodeType.Element && !m_reader.IsEmptyElement)
				{
					string node_name = m_reader.Name;

					switch (node_name)
					{
						case RESULT_TITLE:
							m_device_config_data.Title = ReadString();
							break;

						case RESULT_UNIT_SYMBOL:
							m_device_config_data.UnitSymbol = ReadString();
							break;
						case RESULT_VALUE:
							m_device_config_data.Value = ReadDecimal();
							break;
						case RESULT_PRED_VAL:
							m_device_config_data.PredVal = ReadDecimal();
							break;
						case RESULT_PRED_VAL_MAX:
							m_device_config_data.PredMax = ReadDecimal();
							break;
						case RESULT_PRED_VAL_MIN:
							m_device_config_data.PredMin = ReadDecimal();
							break;
					}
				}
			}

			// Returns a copy, so the caller's list entry and the scratch object are separate
			// objects.
			return (DeviceConfigData) m_device_config_data.Clone();
		}

		private string ReadString()
		{
			// Steps from the element start onto its content, such as the text node of
			// <title>abc</title>, before reading it.
			m_reader.Read();
			try
			{
				return m_reader.ReadContentAsString();
			}
			catch (Exception)
			{
			}

			// Any read failure yields null rather than an exception.
			return null;
		}

		private decimal ReadDecimal()
		{
			m_reader.Read();
			try
			{
				return m_reader.ReadContentAsDecimal();
			}
			catch (Exception) {}

			// Non-numeric content, such as <value>abc</value>, fails to convert and gives 0, so a
			// bad number can't be told apart from a real zero.
			return new decimal(0);
		}
	}
}
