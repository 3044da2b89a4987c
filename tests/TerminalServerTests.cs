/*
 * Checks that opening the "TS" port and sending a unit-info packet both fail when no session is
 * open.
 */
using Device;
using Xunit;

namespace Tests
{
    public class TerminalServerTests
    {
        [Fact]
        public void TerminalServerLinkRefusesOutsideASession()
        {
            MMPacket packet = new MMPacket();
            Assert.False(packet.OpenCommsPort("TS", 115200));
            Assert.False(packet.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_INFO, 300));
        }
    }
}
