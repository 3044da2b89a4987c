/*
 * Checks the text forms of the device library's event arguments, which callers split or parse. A
 * message argument gives either its enum name or the text it was built with, a connection argument
 * gives a comma-separated line, and count and unit arguments give their plain values.
 */
using Device;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The texts the Upgrade Utility parses out of the device library's events.
    /// </summary>
    public class EventArgsTests
    {
        [Fact]
        public void MessageNamesTheMessageTypeOrCarriesTheText()
        {
            Assert.Equal("E_UPGRADECOMPLETE", new MessageEventArgs(DeviceFactory.MessageType.E_UPGRADECOMPLETE).ToString());
            Assert.Equal("Compatible", new MessageEventArgs("Compatible").ToString());
        }

        [Fact]
        public void ConnectedTextSplitsIntoMessagePortNameAndType()
        {
            // The fourth field is "3" for DT_MICROLOOP, so the device type goes into the text as a
            // number rather than a name.
            string[] parts = new DevConnectedEventArgs("Device Connected", DeviceFactory.EDeviceType.DT_MICROLOOP, "USB", "MicroLoop Mk6", "V5.10").ToString().Split(',');
            Assert.Equal(new[] { "Device Connected", "USB", "MicroLoop Mk6", "3" }, new[] { parts[0], parts[1], parts[2], parts[3] });
        }

        [Fact]
        public void CountsAndUnitTextsAreTheirValues()
        {
            Assert.Equal(12, int.Parse(new NumFilesEventArgs(12).ToString()));
            // A null unit text comes back as an empty string, not null.
            Assert.Equal(string.Empty, new UnitDataEventArgs(null).ToString());
            Assert.Equal("[510MicroLoop_Mk6]", new UnitDataEventArgs("[510MicroLoop_Mk6]").ToString());
        }
    }
}
