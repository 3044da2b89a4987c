using System;

namespace Device
{
    /// <summary>
    /// A results module of the FenvoRo family: decodes a result record of one exam type into a
    /// TestData and adds it to the exam.
    /// </summary>
    interface IFenvoRoResults
    {
        String TestStage { get; set; }

        bool PopulateResults(byte[] results, int typeTest, bool isLive, DeviceFactory.EDeviceType devType, TestData test, ExamData exam);

        bool PopulateResults(byte[] results, DeviceFactory.EDeviceType devType, TestData test, ExamData exam);

        bool PopulateResults(byte[] results, int test_request, TestData test, ExamData exam);

        bool PopulateExtendedResults(byte[] results, DeviceFactory.EDeviceType devType, TestData test, ExamData exam);

        bool PopulateExtendedResults(byte[] results, int test_request, TestData test, ExamData exam);
    }
}
