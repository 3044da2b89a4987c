using System;
using System.Globalization;

namespace Device
{
    /// <summary>
    /// This class handles MVV results from a FenvoRo device. The record starts, like the
    /// spirometry records, with two-byte high-byte-first words divided by 100: word 0 is the MVV
    /// in l/min. The test is written as "forced spirometry", which is where the XML writer puts
    /// MVV.
    /// </summary>
    class FenvoRoMVVResults : IFenvoRoResults
    {
        private String m_testStage;

        public String TestStage
        {
            get { return m_testStage; }
            set { m_testStage = value; }
        }

        public bool PopulateResults(byte[] results, int typeTest, bool isLive, DeviceFactory.EDeviceType devType, TestData test, ExamData exam)
        {
            return AddMvv(results, test, exam);
        }

        public bool PopulateResults(byte[] results, DeviceFactory.EDeviceType devType, TestData test, ExamData exam)
        {
            return AddMvv(results, test, exam);
        }

        public bool PopulateResults(byte[] results, int test_request, TestData test, ExamData exam)
        {
            return AddMvv(results, test, exam);
        }

        public bool PopulateExtendedResults(byte[] results, DeviceFactory.EDeviceType devType, TestData test, ExamData exam)
        {
            return AddMvv(results, test, exam);
        }

        public bool PopulateExtendedResults(byte[] results, int test_request, TestData test, ExamData exam)
        {
            return AddMvv(results, test, exam);
        }

        private bool AddMvv(byte[] results, TestData test, ExamData exam)
        {
            if (results == null || results.Length < 2)
            {
                return false;
            }
            test.TestTitle = "forced spirometry";
            test.MVV = Convert.ToString((results[0] << 8 | results[1]) / 100.0f, CultureInfo.InvariantCulture);
            if (m_testStage != null)
            {
                test.StrTestType = m_testStage;
            }
            exam.AddTest((TestData)test.Clone());
            test.EmptyTest();
            return true;
        }
    }
}
