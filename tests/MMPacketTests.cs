using System;
using System.Text;
using System.Threading;
using Device;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The FenvoRo family's packet layer against the device stand-in on the USB link.
    /// </summary>
    [Collection("Device")]
    public class MMPacketTests
    {
        private readonly MMPacket _packet = new MMPacket();
        private readonly AutoResetEvent _done = new AutoResetEvent(false);
        /// <summary>
        /// Written on the event's thread and read after the wait. The AutoResetEvent resets itself,
        /// so each Await consumes exactly one event.
        /// </summary>
        private Comms.CommsMessageType _result;

        public MMPacketTests()
        {
            _packet.MMPacketEvent += (s, e) => { _result = e.CommsMsg; _done.Set(); };
        }

        private Comms.CommsMessageType Await()
        {
            Assert.True(_done.WaitOne(10000));
            return _result;
        }

        private Comms.CommsMessageType AskUnitInfo(byte[] buf)
        {
            Assert.True(_packet.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_INFO, 300));
            Assert.Equal(Comms.CommsMessageType.COMMS_TX_DONE, Await());
            Assert.True(_packet.GetPacket(buf, 1000));
            return Await();
        }

        [Fact]
        public void AcknowledgedRequestGetsItsFramedAnswer()
        {
            using (new DeviceStandIn("MicroLoop V5.10"))
            {
                Assert.True(_packet.OpenCommsPort("USB", 38400));
                byte[] buf = Encoding.ASCII.GetBytes(new string('x', 64));
                Assert.Equal(Comms.CommsMessageType.COMMS_RX_DONE, AskUnitInfo(buf));
                Assert.Equal(MMPacket.PacketType.PT_ACK_UNIT_INFO, _packet.PktType);
                // "MicroLoop V5.10\0" is 16 characters, so PacketLength must be 17: the text, its
                // terminating zero, and one byte more.
                Assert.Equal("MicroLoop V5.10\0".Length + 1, MMPacket.PacketLength);
                Assert.Equal("MicroLoop V5.10", CommsUtilities.ConvertToString(buf, 0, buf.Length));
                // Byte 40 lies beyond the 16 answer bytes and was first filled with 'x'. Reading 0
                // there shows the receive also overwrites bytes past the answer itself.
                Assert.Equal(0, buf[40]);
                _packet.CloseCommsPort();
            }
        }

        [Fact]
        public void CorruptFrameIsRefusedAndReadAgain()
        {
            using (new DeviceStandIn("MicroLoop V5.10", "--corrupt 1"))
            {
                Assert.True(_packet.OpenCommsPort("USB", 38400));
                byte[] buf = new byte[64];
                Assert.Equal(Comms.CommsMessageType.COMMS_RX_DONE, AskUnitInfo(buf));
                Assert.Equal("MicroLoop V5.10", CommsUtilities.ConvertToString(buf, 0, buf.Length));
                _packet.CloseCommsPort();
            }
        }

        [Fact]
        public void SilentDeviceTimesOutAndClosedPortRefuses()
        {
            using (new DeviceStandIn("MicroLoop V5.10", "--stop-after 1"))
            {
                Assert.True(_packet.OpenCommsPort("USB", 38400));
                Assert.Equal(Comms.CommsMessageType.COMMS_RX_DONE, AskUnitInfo(new byte[64]));
                Assert.True(_packet.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_INFO, 300));
                Assert.Equal(Comms.CommsMessageType.COMMS_TX_TIMEOUT, Await());
                _packet.CloseCommsPort();
                Assert.False(_packet.SendPacket(null, 0, MMPacket.PacketType.PT_UNIT_INFO, 300));
            }
        }
    }
}
