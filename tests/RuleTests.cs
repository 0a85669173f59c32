/*
 * Unit tests pin down the input layer's rules: HID axis and hat scaling, usage classification and
 * naming, which elements a stick keeps, how a hardware map turns buttons, axes and hats into each
 * other, how joystick ids are reused, how slot pads are relabelled and sorted, and when output
 * reports go out. Most tests build fake devices through MacFrameworks, plug them in, set element
 * values and advance frames through Host, then read back the mapped data. Tests that create
 * devices themselves dispose them and remove the fake device in finally blocks.
 */
using System;
using System.Collections.Generic;
using OsxInput.StandIn;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.HID;
using Rewired.Platforms;
using Rewired.Utils.Classes.Data;
using Xunit;
using Osx = Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests {
    [Fact]
    public void AxisElementsScaleTheirLogicalRangeOntoPlusMinus65535() {
        // Range 0..255 spans ±65535: 255 reads 65535 and an explicit 0 reads -65535. A fresh
        // element reads 0 before any value is written.
        var unsigned = new HidAxisElement(1, 1, 0x30, 2, 8, 0, 255, 0, 255, 0, 0, 0, false);
        Assert.Equal(0, unsigned.Value);
        unsigned.CurrentValue = 255;
        Assert.Equal(65535, unsigned.Value);
        unsigned.CurrentValue = 0;
        Assert.Equal(-65535, unsigned.Value);

        var signed = new HidAxisElement(1, 1, 0x30, 2, 8, -128, 127, -128, 127, 0, 0, 0, false);
        // Raw values are 8-bit report bits. 0x80 is -128 in two's complement, the range minimum,
        // so it reads -65535, and 0x7F is 127, the maximum.
        signed.CurrentValue = 0x80;
        Assert.Equal(-65535, signed.Value);
        signed.CurrentValue = 0x7F;
        Assert.Equal(65535, signed.Value);

        // With a 0..0 logical range the test expects the full 10-bit span to be used, so 1023, the
        // largest 10-bit value, reads 65535.
        var inexact = new HidAxisElement(1, 1, 0x30, 2, 10, 0, 0, 0, 0, 0, 0, 0, false);
        Assert.Equal(0, inexact.Value);
        inexact.CurrentValue = 1023;
        Assert.Equal(65535, inexact.Value);

        // Even with the degenerate -1..0 range, 0x7F is expected to read full positive.
        var degenerateSigned = new HidAxisElement(1, 1, 0x30, 2, 8, -1, 0, -1, 0, 0, 0, 0, false);
        degenerateSigned.CurrentValue = 0x7F;
        Assert.Equal(65535, degenerateSigned.Value);

        // Page 9 is the HID Button page. With the final flag set, the element still scales like an
        // axis, so 255 gives 65535.
        var axisButton = new HidAxisElement(1, 9, 1, 2, 8, 0, 255, 0, 255, 0, 0, 0, true);
        Assert.Equal(0, axisButton.Value);
        axisButton.CurrentValue = 255;
        Assert.Equal(65535, axisButton.Value);
    }

    [Fact]
    public void HatElementsGiveAnglesAndReadOutOfRangeValuesAsCentred() {
        // Hat angles are in hundredths of a degree. On 0..7 over 0..315 each step is 45 degrees,
        // so 3 gives 13500 and 7 gives 31500. -1 means centred.
        var hat = new HidHatSwitchElement(1, 1, 0x39, 6, 4, 0, 7, 0, 315, 0, 0, 0);
        Assert.Equal(-1, hat.Value);
        hat.CurrentValue = 3;
        Assert.Equal(13500, hat.Value);
        hat.CurrentValue = 7;
        Assert.Equal(31500, hat.Value);

        var sixteen = new HidHatSwitchElement(1, 1, 0x39, 6, 4, 0, 15, 0, 315, 0, 0, 0);
        sixteen.CurrentValue = 5;
        Assert.Equal(9000, sixteen.Value);

        // With range 1..8 the neutral value 0 lies outside the range and reads as centred, while
        // 1, the lowest value, is the 0-degree direction.
        var fromOne = new HidHatSwitchElement(1, 1, 0x39, 6, 4, 1, 8, 0, 315, 0, 0, 0);
        Assert.Equal(0, fromOne.NeutralValue);
        Assert.Equal(-1, fromOne.Value);
        fromOne.CurrentValue = 1;
        Assert.Equal(0, fromOne.Value);
    }

    [Fact]
    public void UsagesAreClassifiedByPageAndUsage() {
        // Page 1 is Generic Desktop (0x30 X, 0x39 Hat Switch), page 2 is Simulation (0xBB
        // Throttle), page 9 is Button and page 12 is Consumer. The hat switch counts as a hat
        // rather than an axis, and page 9 usages count as buttons, usage 0 included.
        Assert.True(HidUsageMapper.IsAxisUsage(1, 0x30));
        Assert.True(HidUsageMapper.IsAxisUsage(1, 0x46));
        Assert.False(HidUsageMapper.IsAxisUsage(1, 0x39));
        Assert.True(HidUsageMapper.IsAxisUsage(2, 0xBB));
        Assert.False(HidUsageMapper.IsAxisUsage(12, 0xE9));
        Assert.False(HidUsageMapper.IsAxisUsage(9, 1));
        Assert.True(HidUsageMapper.IsButtonUsage(9, 0));
        Assert.True(HidUsageMapper.IsButtonUsage(1, 0x3D));
        Assert.True(HidUsageMapper.IsButtonUsage(1, 0x93));
        Assert.False(HidUsageMapper.IsButtonUsage(1, 0x80));
        Assert.True(HidUsageMapper.IsButtonUsage(2, 0xC0));
        Assert.False(HidUsageMapper.IsButtonUsage(2, 0xBB));
        Assert.True(HidUsageMapper.IsHatSwitchUsage(1, 57));
        Assert.False(HidUsageMapper.IsHatSwitchUsage(2, 57));
        Assert.True(HidUsageMapper.IsMappablePage(5));
        Assert.False(HidUsageMapper.IsMappablePage(9));
        // Generic Desktop usage 8 is a multi-axis controller and counts as a joystick. Usage 6, a
        // keyboard, does not.
        Assert.True(HidUsageMapper.GenericDesktop.IsJoystick(8));
        Assert.False(HidUsageMapper.GenericDesktop.IsJoystick(6));
    }

    [Fact]
    public void UsageNamesComeFromTheGenericDesktopTable() {
        Assert.Equal("X", UsageTable.Instance.GetUsageName(1, 48));
        Assert.Equal("Hat Switch", UsageTable.Instance.GetUsageName(1, 57));
        // A usage with no name in the table comes back as its decimal number. A usage on a page
        // the table lacks gives the usage in hex.
        Assert.Equal("9", UsageTable.Instance.GetUsageName(1, 9));
        Assert.Equal("Unknown usage: 0x30", UsageTable.Instance.GetUsageName(9, 48));
        Assert.Equal("X (0x1 : 0x30)", new HidUsage(1, 0x30).Description);
    }

    /// <summary>
    /// Builds an element from the same property keys a device reports, so tests can set page,
    /// usage, size and logical range without hardware.
    /// </summary>
    private static HidElement Element(uint page, uint usage, uint reportSize, long min, long max) {
        return new HidElement(new Dictionary<string, object> { { "UsagePage", page }, { "Usage", usage }, { "ReportSize", reportSize }, { "Min", min }, { "Max", max } });
    }

    [Fact]
    public void StickElementsTakeTheFirstXAndYThenOtherAxesAndHatsButNoButtons() {
        var stick = new HidDeviceElements();
        HidElement x = Element(1, 0x30, 8, 0, 255), y = Element(1, 0x31, 8, 0, 255), secondX = Element(1, 0x30, 8, 0, 255), throttle = Element(2, 0xBB, 8, 0, 255), hat = Element(1, 0x39, 4, 0, 7);
        // The second X is added first, so it becomes XAxis. The later X is still accepted, but
        // only as another axis.
        foreach (var element in new[] { secondX, y, throttle, hat }) Assert.True(stick.TryAddElement(element));
        Assert.True(stick.TryAddElement(x));
        // A page 9 button and a Consumer usage are refused, since the stick keeps no buttons.
        Assert.False(stick.TryAddElement(Element(9, 1, 1, 0, 1)));
        Assert.False(stick.TryAddElement(Element(12, 0xCD, 1, 0, 1)));
        Assert.Same(secondX, stick.XAxis);
        // Elements come back with axes first in the order added, then hats. That is why x precedes
        // hat here, though hat was added earlier. The count comes to four axes and one hat.
        Assert.Equal(new[] { secondX, y, throttle, x, hat }, stick.GetAllElements());
        Assert.Equal((4, 1), (stick.AxisCount, stick.PovCount));
        // An 8-bit button counts as pressure sensitive. With a 0..0 range its logical maximum
        // falls back to the 8-bit top, 255.
        Assert.True(Element(9, 1, 8, 0, 0).IsPressureSensitive);
        Assert.Equal(255, Element(9, 1, 8, 0, 0).LogicalMax);
    }

    /// <summary>
    /// Each option flag is set exactly when its array is given, so a null array turns that rule
    /// off.
    /// </summary>
    private static Osx.Button SourceButton(int button, int[] ignoreIfActive = null, int[] required = null) {
        return new Osx.Button { sourceType = HardwareElementSourceTypeWithHat.Button, sourceButton = button, ignoreIfButtonsActive = ignoreIfActive != null, ignoreIfButtonsActiveButtons = ignoreIfActive, requireMultipleButtons = required != null, requiredButtons = required };
    }

    private static Osx.Button AxisButton(Pole pole) {
        return new Osx.Button { sourceType = HardwareElementSourceTypeWithHat.Axis, sourceAxis = OSXAxis.X, axisDeadZone = 0.5f, sourceAxisPole = pole };
    }

    /// <summary>
    /// Axes: button 0 as a negative axis, the hat's horizontal. Buttons: X as button (positive and
    /// negative pole, dead zone 0.5), buttons 1+2 together, button 1 unless 2 is held, then hat
    /// up-right 8-way, up 4-way, up 8-way.
    /// </summary>
    [Fact]
    public void HardwareMapTurnsButtonsAxesAndHatsIntoEachOther() {
        var axes = new[] {
            new Osx.Axis { sourceType = HardwareElementSourceTypeWithHat.Button, sourceButton = 0, buttonAxisContribution = Pole.Negative },
            new Osx.Axis { sourceType = HardwareElementSourceTypeWithHat.Hat, sourceHatDirection = AxisDirection.Horizontal, sourceHatRange = AxisRange.Full },
        };
        var buttons = new[] { AxisButton(Pole.Positive), AxisButton(Pole.Negative), SourceButton(0, required: new[] { 1, 2 }), SourceButton(1, ignoreIfActive: new[] { 2 }),
            Host.HatButton(HatDirection.UpRight, HatType.EightWay), Host.HatButton(HatDirection.Up, HatType.FourWay), Host.HatButton(HatDirection.Up, HatType.EightWay) };
        using (var host = new Host(false, info => Host.GamepadMap(info, axes, buttons))) {
            int pad = host.Plug(Host.Gamepad());
            // A first frame connects the pad before Connected[0] is read and any values are set.
            host.Frame();
            var c = host.Connected[0];
            // In the expected results, element 2 drives X, elements 11, 12 and 13 act as buttons
            // 0, 1 and 2, and element 6 is the hat.
            MacFrameworks.SetValue(pad, 2, 255);
            MacFrameworks.SetValue(pad, 11, 1);
            MacFrameworks.SetValue(pad, 12, 1);
            MacFrameworks.SetValue(pad, 6, 1);
            host.Frame();
            var data = host.Data(c);
            // Button 0 held gives -1 on the negative axis, and hat value 1 (up-right) gives full
            // right on the horizontal axis. A value of 255 trips X's positive pole, and button 1
            // without button 2 lights the exclusion button. Up-right also counts as up on a 4-way
            // hat but not on an 8-way one.
            Assert.Equal(new[] { -1f, 1f }, data.axisValues);
            Assert.Equal(new[] { true, false, false, true, true, true, false }, data.buttonValues);

            // 166 sits about 0.3 of the way from centre to full on 0..255, inside the 0.5 dead
            // zone, so neither X pole fires. Hat value 8 is outside 0..7 and reads centred, which
            // zeroes the hat axis and all hat buttons.
            MacFrameworks.SetValue(pad, 2, 166);
            MacFrameworks.SetValue(pad, 13, 1);
            MacFrameworks.SetValue(pad, 6, 8);
            host.Frame();
            data = host.Data(c);
            Assert.Equal(new[] { -1f, 0f }, data.axisValues);
            // With buttons 1 and 2 both held, the combination fires and the exclusion button
            // drops.
            Assert.Equal(new[] { false, false, true, false, false, false, false }, data.buttonValues);

            MacFrameworks.SetValue(pad, 2, 0);
            MacFrameworks.SetValue(pad, 11, 0);
            MacFrameworks.SetValue(pad, 6, 0);
            host.Frame();
            data = host.Data(c);
            // X at 0 trips the negative pole, and hat value 0 is straight up for both hat types.
            // The combination stays on with element 11 released, because 12 and 13 are still held.
            Assert.Equal(new[] { false, true, true, false, false, true, true }, data.buttonValues);
        }
    }

    [Fact]
    public void RegistryGivesOldIdsToTheSameModelAndNewIdsWhileTheyAreTaken() {
        using (var host = new Host()) {
            int first = host.Plug(Host.Gamepad("S1"));
            host.Frame();
            MacFrameworks.Remove(first);
            host.Frame();
            // S2 is the same model as the removed S1, so it takes S1's free id 0.
            host.Plug(Host.Gamepad("S2"));
            host.Frame();
            Assert.Equal("S2", host.Connected[1].hw_serialNumber);
            Assert.Equal(0, host.Connected[1].sourceJoystick.rewiredId);
            // Re-plugging S1 while S2 holds id 0 gives it the next id, 1, for both ids. Connected
            // keeps earlier entries, so S1 is now the third entry.
            host.Plug(first);
            host.Frame();
            Assert.Equal("S1", host.Connected[2].hw_serialNumber);
            Assert.Equal((1, 1), (host.Connected[2].sourceJoystick.rewiredId, host.Connected[2].sourceJoystick.inputManagerId));
        }
    }

    /// <summary>
    /// Creates a bare device with the vendor and product ids that relabelling looks for, holding
    /// only a top collection element.
    /// </summary>
    private static int SteamPad(string product, int locationId) {
        int device = MacFrameworks.AddDevice("IOHIDDevice", product, "Microsoft", "", "USB", 1118, 654, 1, locationId, 1, 5, 64, 64, 0);
        MacFrameworks.AddElement(device, 0, 1, MacFrameworks.Collection, 1, 5, 0, 0, 0, false, null);
        return device;
    }

    [Fact]
    public void SteamVirtualPadsAreRelabelledAndOrderedByLocationThenSlot() {
        var stand = new[] { SteamPad("GamePad-2", 0), SteamPad("GamePad-1", 0), SteamPad("GamePad-x", 0), SteamPad("GamePad-3", 7) };
        var devices = new List<HidDevice>();
        try {
            foreach (int pad in stand) devices.Add(HidDevice.Create(MacFrameworks.Attach(pad), 0));
            // A numbered pad name is relabelled with new vendor, controller and manufacturer
            // values, and its number becomes SteamSlot. A non-numeric name keeps its values and
            // gets slot -1.
            Assert.Equal("Steam Controller 2", devices[0].ProductName);
            Assert.Equal((10462, 4604, "Valve Corporation", 2), (devices[0].HidVendorId, devices[0].ControllerId, devices[0].ManufacturerName, devices[0].SteamSlot));
            Assert.Equal(("GamePad-x", 1118, -1), (devices[2].ProductName, devices[2].HidVendorId, devices[2].SteamSlot));
            // The pad at location 7 keeps its name and gets no slot.
            Assert.Equal(("GamePad-3", -1), (devices[3].ProductName, devices[3].SteamSlot));
            Assert.NotEqual(devices[0].ClassGuid, devices[1].ClassGuid);
            var sorted = new List<HidDevice> { devices[3], devices[0], devices[1] };
            // Sorting puts location 0 before location 7, and within location 0 puts slot 1 before
            // slot 2.
            sorted.Sort(HidDevice.CompareDevices);
            Assert.Equal(new[] { devices[1], devices[0], devices[3] }, sorted);
            // Against an unslotted pad at the same location, the slotted one sorts first whichever
            // side it is on.
            Assert.Equal((-1, 1), (HidDevice.CompareDevices(devices[1], devices[2]), HidDevice.CompareDevices(devices[2], devices[1])));
        } finally {
            // Devices are disposed before their fake sources are removed.
            foreach (var device in devices) device.Dispose();
            foreach (int pad in stand) MacFrameworks.Remove(pad);
        }
    }

    [Fact]
    public void OutputReportsAreRefusedOutsideCustomModeAndModeIsFrozenWhileOpen() {
        int pad = Host.Gamepad();
        var device = HidDevice.Create(MacFrameworks.Attach(pad), 0);
        using (var buffer = new NativeBuffer(3)) {
            try {
                var report = new OutputReport { reportId = 5, buffer = buffer, reportLength = 3 };
                // In the default Standard mode the report is refused and nothing reaches the
                // device.
                Assert.False(device.SendOutputReport(report));
                Assert.Empty(MacFrameworks.OutputReports(pad));
                device.StartListening();
                // While the device is listening the mode change is ignored; it takes effect only
                // after StopListening.
                device.Mode = HidDevice.OperatingMode.Custom;
                Assert.Equal(HidDevice.OperatingMode.Standard, device.Mode);
                device.StopListening();
                device.Mode = HidDevice.OperatingMode.Custom;
                // In Custom mode the same report goes out, and the fake device records exactly
                // one.
                Assert.True(device.SendOutputReport(report));
                Assert.Single(MacFrameworks.OutputReports(pad));
            } finally {
                device.Dispose();
                MacFrameworks.Remove(pad);
            }
        }
    }
}
