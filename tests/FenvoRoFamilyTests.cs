using System;
using System.Collections.Generic;
using Device;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Identification of the FenvoRo family models and the unit data they report.
    /// </summary>
    [Collection("Device")]
    public class FenvoRoFamilyTests
    {
        [Theory]
        [InlineData("MicroLab mk8 V2.40", "USB,MicroLab Mk8,9")]
        [InlineData("MicroDL V1.00", "USB,MicroDL,5")]
        [InlineData("Gadget V1.00", null)]
        public void IdentificationTextChoosesTheModel(string ident, string expected)
        {
            // The lowercase "mk8" still gives "MicroLab Mk8", while the unknown "Gadget" gives no
            // device and a "Device Not Connected" event.
            using (new DeviceStandIn(ident))
            {
                DeviceFactory factory = new DeviceFactory();
                List<string> connected = new List<string>();
                factory.OnDevConEvent += (s, e) => connected.Add(e.ToString());
                DeviceInterface device = factory.SearchUSB();
                if (expected == null)
                {
                    Assert.Null(device);
                    Assert.StartsWith("Device Not Connected", connected[0]);
                }
                else
                {
                    Assert.NotNull(device);
                    Assert.StartsWith("Device Connected," + expected, connected[0]);
                }
            }
        }

        [Fact]
        public void HistoryRecordsBecomeOneLineEach()
        {
            // Each history record is 38 bytes, starting at offset 1. The keyword sits at 0 and the
            // version text at 21, and bytes 32 to 37 hold two date fields, a two-byte year, hour
            // and minute. The date fields 2 and 1 show as "2/1", 0x07 0xDA reads high byte first
            // as 2010, and minute 5 is printed unpadded as "12:5".
            byte[] buf = new byte[520];
            int offset = 1;
            foreach (string keyword in new[] { "V5_10", "V5_20" })
            {
                System.Text.Encoding.ASCII.GetBytes(keyword).CopyTo(buf, offset);
                System.Text.Encoding.ASCII.GetBytes(keyword.Substring(1).Replace('_', '.')).CopyTo(buf, offset + 21);
                buf[offset + 32] = 2; buf[offset + 33] = 1; buf[offset + 34] = 0x07; buf[offset + 35] = 0xDA; buf[offset + 36] = 12; buf[offset + 37] = 5;
                offset += 38;
            }
            string text = new FenvoRoFormatData().ConstructHistoryString(buf);
            Assert.Equal("V5_10 5.10 2/1/2010 12:5\r\nV5_20 5.20 2/1/2010 12:5\r\n", text);
        }

        [Fact]
        public void PatientTheResultsDocumentCannotHoldGivesNoDocument()
        {
            PatientData patient = new PatientData();
            patient.ID = "P0001";
            // U+0001 is a control character that XML 1.0 cannot hold, so XMLResults returns null
            // instead of a document.
            patient.LastName = "B\u0001";
            Assert.Null(new XmlResultsWriter().XMLResults(patient, false));
        }
    }
}
