using System;
using System.Collections.Generic;
using Device;
using Xunit;

namespace Tests
{
    [Collection("Device")]
    public class DeviceFactoryTests
    {
        [Fact]
        public void SearchUsbFindsTheMicroLoop()
        {
            using (new DeviceStandIn("MicroLoop V5.10"))
            {
                DeviceFactory factory = new DeviceFactory();
                List<string> connected = new List<string>();
                factory.OnDevConEvent += (s, e) => connected.Add(e.ToString());
                DeviceInterface device = factory.SearchUSB();
                Assert.NotNull(device);
                Assert.StartsWith("Device Connected,USB,MicroLoop Mk6,3", connected[0]);
            }
        }
    }
}
