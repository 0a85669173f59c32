using System;
using OsxInput.StandIn;
using Xunit;

public class JobTests {
    [Fact]
    public void AttachedGamepadIsReportedConnectedWithItsIdsAndCounts() {
        int pad = MacFrameworks.AddGamepad("IOHIDDevice", "Test Pad", 0x045E, 0x028E, "A1B2", 0x14100000, 0);
        MacFrameworks.Attach(pad);
        using (var host = new Host()) {
            host.Frame();
            var c = Assert.Single(host.Connected);
            Assert.Equal(0x045E, c.hw_vendorId);
            Assert.Equal(0x028E, c.hw_productId);
            Assert.Equal("A1B2", c.hw_serialNumber);
            Assert.Equal(4, c.hardwareAxisCount);
            Assert.Equal(12, c.hardwareButtonCount);
            MacFrameworks.SetValue(pad, 2, 255);
            MacFrameworks.SetValue(pad, 22, 255);
            host.Frame();
            var data = host.Data(c);
            Assert.Equal(1f, data.axisValues[0], 3);
            Assert.Equal(1f, data.buttonPressureValues[11], 3);
        }
        MacFrameworks.Remove(pad);
    }
}
