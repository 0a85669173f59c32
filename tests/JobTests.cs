/*
 * Runs the joystick input manager end to end against MacFrameworks devices: discovery, mapped
 * values, reconnects, vibration, filtering, power and the element inspector. Most tests build a
 * Host, plug devices and call Frame, then check what Host recorded, the values Host.Data fills, or
 * what the device layer recorded. Work that finishes on another thread is polled for with WaitFor.
 * The global Stopwatch is only ever advanced, so later tests start with a clock already moved
 * forward.
 */
using System;
using System.Linq;
using System.Threading;
using OsxInput.StandIn;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.HID.Drivers;
using Rewired.Utils.Classes.Utility;
using Xunit;
using Mapping = Rewired.Data.Mapping.HardwareJoystickMap;

/// <summary>One test a job, through the manager and the inspector as the host calls them.</summary>
public class JobTests {
    /// <summary>
    /// Compares both the command code and the exact input bytes of one recorded escape.
    /// </summary>
    private static void AssertEscape(uint command, byte[] bytes, (uint command, byte[] bytes) escape) {
        Assert.Equal(command, escape.command);
        Assert.Equal(bytes, escape.bytes);
    }

    /// <summary>
    /// Polls up to 200 times, 10 ms apart (about 2 s), and returns quietly on timeout, leaving the
    /// next assertion to fail.
    /// </summary>
    internal static void WaitFor(Func<bool> condition) {
        for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(10);
    }

    [Fact]
    public void AttachedGamepadIsReportedConnectedWithItsNamesIdsAndMappedCounts() {
        using (var host = new Host()) {
            host.Plug(Host.Gamepad());
            host.Frame();
            var c = Assert.Single(host.Connected);
            Assert.Equal("Test Pad", c.productName);
            Assert.Equal("Stand-in Maker", c.hw_manufacturer);
            Assert.Equal(0x045E, c.hw_vendorId);
            Assert.Equal(0x028E, c.hw_productId);
            Assert.Equal("A1B2", c.hw_serialNumber);
            Assert.Equal(InputSource.OSX, c.inputSource);
            // Hardware counts come from the pad's elements: 4 axes, 12 buttons, 1 hat. The mapped
            // 4 and 14 come from GamepadMap, whose two extra buttons are hat directions.
            Assert.Equal((4, 12, 1), (c.hardwareAxisCount, c.hardwareButtonCount, c.hardwareHatCount));
            Assert.Equal((4, 14), (c.axisCount, c.buttonCount));
            Assert.Equal("Stand-in Gamepad", c.gameHardwareMap.controllerName);
            // Both ids are 0 for the first device of a fresh Host.
            Assert.Equal((0, 0), (c.sourceJoystick.rewiredId, c.sourceJoystick.inputManagerId));
            Assert.Equal(1, host.Manager.deviceCount);
        }
    }

    [Fact]
    public void ElementChangesComeOutMappedThroughTheOsxHardwareMap() {
        using (var host = new Host()) {
            int pad = host.Plug(Host.Gamepad());
            host.Frame();
            var c = host.Connected[0];
            // On the 0..255 axes, X at 255 and Y at 0 read as the ends, 1 and -1, and Rz (cookie
            // 5) at 255 gives mapped axis 3 = 1. Z is never set, so axis 2 stays 0.
            MacFrameworks.SetValue(pad, 2, 255);
            MacFrameworks.SetValue(pad, 3, 0);
            MacFrameworks.SetValue(pad, 5, 255);
            // Hat value 2 on the 0..7 hat is right under the 8-way reading, so mapped button 13
            // (hat right) is on and 12 (hat up) is off.
            MacFrameworks.SetValue(pad, 6, 2);
            // Cookie 12 is hardware button 1, since button cookies start at 11, so mapped button 1
            // is pressed and button 0 is not.
            MacFrameworks.SetValue(pad, 12, 1);
            // Cookie 22 is the last, 8-bit pressure button: 64 of 255 gives about 0.251 in
            // pressure slot 11, checked to 3 decimals.
            MacFrameworks.SetValue(pad, 22, 64);
            host.Frame();
            var data = host.Data(c);
            Assert.Equal(new[] { 1f, -1f, 0f, 1f }, data.axisValues);
            Assert.True(data.buttonValues[1]);
            Assert.False(data.buttonValues[0]);
            Assert.Equal(64 / 255f, data.buttonPressureValues[11], 3);
            Assert.True(c.isButtonPressureSensitive[11]);
            Assert.False(data.buttonValues[12]);
            Assert.True(data.buttonValues[13]);
            Assert.True(data.hasReceivedInput);
        }
    }

    [Fact]
    public void RemovedDeviceIsReportedDisconnectedAndGetsItsIdsBackWhenPluggedAgain() {
        using (var host = new Host()) {
            // Three pads: one of another vendor, and two that share vendor, product and serial and
            // differ only in location id.
            int other = host.Plug(Host.Gamepad("OTHER", vendorId: 0x0001));
            int pad = host.Plug(Host.Gamepad());
            int twin = host.Plug(MacFrameworks.AddGamepad("IOHIDDevice", "Test Pad", 0x045E, 0x028E, "A1B2", 0x14200000, 0));
            host.Frame();
            var first = host.Connected.First(c => c.hw_vendorId == 0x045E);
            var twinController = host.Connected.Last();
            // Only the removed pad's rewiredId is reported; the twin with the same serial stays
            // connected.
            MacFrameworks.Remove(pad);
            host.Frame();
            Assert.Equal(new[] { first.sourceJoystick.rewiredId }, host.Disconnected);
            // A new device is plugged ahead of the returning pad, yet the pad must get back its
            // old rewiredId and inputManagerId rather than the next free ones.
            host.Plug(MacFrameworks.AddGamepad("IOHIDDevice", "Early Pad", 0x0002, 0x028E, "E1", 0x10000000, 0));
            host.Plug(pad);
            host.Frame();
            var again = host.Connected.Single(c => c.hw_vendorId == 0x045E && c != first && c != twinController);
            Assert.Equal(first.sourceJoystick.rewiredId, again.sourceJoystick.rewiredId);
            Assert.Equal(first.sourceJoystick.inputManagerId, again.sourceJoystick.inputManagerId);
            // Five connections in all: the first three, the new device and the returning pad.
            Assert.Equal(5, host.Connected.Count);
            // The twin still reads its own input after the other pad left and came back.
            MacFrameworks.SetValue(twin, 2, 255);
            host.Frame();
            Assert.Equal(1f, host.Data(twinController).axisValues[0]);
        }
    }

    /// <summary>
    /// Has the driver's vendor and product ids and only a top collection, with no input elements,
    /// so the (4, 8, 1) counts the test expects come from the driver.
    /// </summary>
    internal static int DriverPad() {
        int device = MacFrameworks.AddDevice("IOHIDDevice", "Driver Pad", "Stand-in Maker", "D1", "Bluetooth", HIDDeviceDriver.StandInVendorId, HIDDeviceDriver.StandInProductId, 1, 0x22000000, 1, 5, 7, 3, 0);
        MacFrameworks.AddElement(device, 0, 1, MacFrameworks.Collection, 1, 5, 0, 0, 0, false, null);
        return device;
    }

    [Fact]
    public void EnhancedSupportReadsTheDriversReportsAndSendsItsVibrationAsOutputReports() {
        // Source types as this map uses them: 1 reads a driver axis, 0 a driver button, 2 the hat.
        // Mapped axis 1 is driver button 3 on the negative pole.
        var axes = new[] { new Mapping.Platform_InternalDriver_Base.Axis { sourceType = 1, sourceAxis = 1 }, new Mapping.Platform_InternalDriver_Base.Axis { sourceType = 0, sourceButton = 3, buttonAxisContribution = Pole.Negative } };
        var buttons = new[] { new Mapping.Platform_InternalDriver_Base.Button { sourceType = 0, sourceButton = 2 }, new Mapping.Platform_InternalDriver_Base.Button { sourceType = 2, sourceHatDirection = HatDirection.Down, sourceHatType = HatType.FourWay },
            new Mapping.Platform_InternalDriver_Base.Button { sourceType = 1, sourceAxis = 0, axisDeadZone = 0.5f, sourceAxisPole = Pole.Negative } };
        var map = new HardwareJoystickMap_InputManager { controllerName = "Driver Pad", axisCount = 2, buttonCount = 3, map = new Mapping.Platform_InternalDriver_Base { Axes_orig = axes, Buttons_orig = buttons } };
        using (var host = new Host(true, info => map)) {
            int pad = host.Plug(DriverPad());
            host.Frame();
            var c = Assert.Single(host.Connected);
            Assert.Equal((4, 8, 1), (c.hardwareAxisCount, c.hardwareButtonCount, c.hardwareHatCount));
            // Expected outcome: axis 0 is driver axis 1 at 1, and axis 1 is -1 from button 3.
            // Button 0 comes from driver button 2, button 1 from the hat pointing down, and button
            // 2 from driver axis 0 beyond its 0.5 dead zone on the negative side.
            MacFrameworks.SendReport(pad, 1, 0b00001100, 0, 255, 128, 128, 4);
            host.Frame();
            var data = host.Data(c);
            Assert.Equal(new[] { 1f, -1f }, data.axisValues);
            Assert.Equal(new[] { true, true, true }, data.buttonValues);
            // The output report goes out at once, with no Frame: 0.5 × 255 = 127.5 comes out as
            // 127.
            c.sourceJoystick.SetVibration(0.5f, 1);
            Assert.Equal(new byte[] { 5, 0, 127 }, MacFrameworks.OutputReports(pad).Last());
        }
    }

    [Fact]
    public void Xbox360PadVibratesThroughEscapesRefreshesWhileActiveAndStopsOnShutdown() {
        // Created before the Host, and its escape records stay readable after Dispose has removed
        // it.
        int pad = Host.Gamepad(className: "Xbox360ControllerClass", motors: 2);
        using (var host = new Host()) {
            host.Plug(pad);
            host.Frame();
            var c = host.Connected[0];
            Assert.True(c.hw_supportsVibration);
            Assert.Equal(2, c.hw_localVibrationMotorCount);
            // The first Frame alone sends escape command 0 with byte 1, before any vibration is
            // asked for.
            AssertEscape(0, new byte[] { 1 }, MacFrameworks.Escapes(pad)[0]);
            // Levels go out only after a Frame and asynchronously, hence WaitFor: motor 0 at 1
            // gives 255, motor 1 at 0.5 gives 127.
            c.sourceJoystick.SetVibration(1f, 0);
            c.sourceJoystick.SetVibration(0.5f, 1);
            host.Frame();
            WaitFor(() => MacFrameworks.Escapes(pad).Count >= 2);
            AssertEscape(1, new byte[] { 255, 127 }, MacFrameworks.Escapes(pad).Last());
            int before = MacFrameworks.Escapes(pad).Count;
            // With the clock 2 s ahead and levels unchanged, the next Frame sends the same levels
            // again as a refresh.
            Stopwatch.Global.Advance(2);
            host.Frame();
            WaitFor(() => MacFrameworks.Escapes(pad).Count > before);
            AssertEscape(1, new byte[] { 255, 127 }, MacFrameworks.Escapes(pad).Last());
        }
        // Disposing the Host leaves a last escape that sets both motors to 0.
        AssertEscape(1, new byte[] { 0, 0 }, MacFrameworks.Escapes(pad).Last());
    }

    [Fact]
    public void ForceFeedbackDeviceStartsAConstantForceThatFollowsMotorZeroAndStopsIt() {
        int wheel = Host.Gamepad("W1", motors: 1);
        // Used without a Host: the service value from Attach opens the force-feedback device
        // directly.
        uint service = MacFrameworks.Attach(wheel);
        try {
            IntPtr ffRef = IntPtr.Zero;
            Assert.Equal(ErrorCode.CodeZero, ForceFeedbackNative.FFCreateDevice(service, ref ffRef));
            FFDeviceCapabilities capabilities;
            ForceFeedbackNative.FFDeviceGetForceFeedbackCapabilities(ffRef, out capabilities);
            using (var device = new ForceFeedbackDevice(ffRef, capabilities)) {
                // SetVibration only stores the level; the effect appears on Update, so it is not
                // live yet.
                device.SetVibration(0, 0.5f, false);
                Assert.False(MacFrameworks.Effect(wheel).live);
                device.Update();
                // Motor 0 at 0.5 gives magnitude 5000, so the full range is 0..10000.
                Assert.Equal((true, 5000, true, 1), MacFrameworks.Effect(wheel));
                // A level of 2 is above range and comes out as 10000; created goes to 2, so the
                // change made a new effect.
                device.SetVibration(0, 2f, false);
                device.Update();
                Assert.Equal((true, 10000, true, 2), MacFrameworks.Effect(wheel));
                // Stopping leaves no live effect, without needing an Update.
                device.StopVibration();
                Assert.False(MacFrameworks.Effect(wheel).live);
            }
        } finally {
            MacFrameworks.Remove(wheel);
        }
    }

    [Theory]
    [InlineData("SDL_GAMECONTROLLER_IGNORE_DEVICES", "0x045e/0x028e", false)]
    [InlineData("SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT", "0x0001/0x028E,0x045E/0x028E", true)]
    [InlineData("SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT", "0x0001/0x028E", false)]
    public void IgnoreListsKeepDevicesOutOfDiscovery(string variable, string value, bool expectConnected) {
        // The lists are reloaded after setting the variable, and the finally block clears and
        // reloads them so later tests see no list. Pairs match regardless of hex case: lowercase
        // 0x045e/0x028e excludes the pad, and an EXCEPT list keeps only the pairs it names.
        Environment.SetEnvironmentVariable(variable, value);
        ControllerDeviceFilter.LoadIgnoreLists();
        try {
            using (var host = new Host()) {
                host.Plug(Host.Gamepad());
                host.Frame();
                Assert.Equal(expectConnected, host.Connected.Count == 1);
            }
        } finally {
            Environment.SetEnvironmentVariable(variable, null);
            ControllerDeviceFilter.LoadIgnoreLists();
        }
    }

    /// <summary>
    /// On this machine the helper reports user activity (the path for systems before 10.7): input
    /// is reported once 30 s have passed since the last report, and nothing without new input.
    /// </summary>
    [Fact]
    public void ControllerInputKeepsTheMachineAwake() {
        using (var host = new Host()) {
            int pad = host.Plug(Host.Gamepad());
            host.Frame();
            // Putting 31 s between now and any earlier report lets the first input be reported at
            // once.
            Stopwatch.Global.Advance(31);
            int start = MacFrameworks.Power().activityReports;
            MacFrameworks.SetValue(pad, 2, 255);
            host.Frame();
            Assert.Equal(start + 1, MacFrameworks.Power().activityReports);
            // Input inside the same 30 s window adds no report at once.
            MacFrameworks.SetValue(pad, 11, 1);
            host.Frame();
            Assert.Equal(start + 1, MacFrameworks.Power().activityReports);
            // That held-back input is not lost: once 31 s more pass, the next Frame reports it
            // with no new input.
            Stopwatch.Global.Advance(31);
            host.Frame();
            Assert.Equal(start + 2, MacFrameworks.Power().activityReports);
            // With no input since the last report, time passing alone adds nothing.
            Stopwatch.Global.Advance(31);
            host.Frame();
            Assert.Equal(start + 2, MacFrameworks.Power().activityReports);
        }
    }

    [Fact]
    public void InspectorShowsTheDevicesAndLiveValuesAndPlusChangesTheDeviceShown() {
        int pad = Host.Gamepad(), other = MacFrameworks.AddDevice("IOHIDDevice", "Other Pad", "Stand-in Maker", "B2", "USB", 0x0001, 0x028E, 1, 0x24100000, 1, 5, 64, 64, 0);
        MacFrameworks.AddElement(other, 0, 1, MacFrameworks.Collection, 1, 5, 0, 0, 0, false, null);
        MacFrameworks.AddElement(other, 1, 2, MacFrameworks.InputButton, 9, 1, 1, 0, 1, false, null);
        // Attached before the inspector starts; the first Update shows only the title, and the
        // devices appear once a run-loop pass has delivered them.
        MacFrameworks.Attach(pad);
        MacFrameworks.Attach(other);
        var inspector = new JoystickElementInspector();
        var label = new Rewired.Internal.GUIText();
        try {
            inspector.Initialize(label);
            inspector.Start();
            inspector.Update();
            Assert.Equal("OSX Joystick Element Identifier\n\n", label.text);
            MacFrameworks.RunLoop();
            inspector.Update();
            // X at 255 shows as 65536, and hat value 4 as 18000 (4 × 4500). Cookie 13 is hardware
            // button 2, listed by its number.
            MacFrameworks.SetValue(pad, 2, 255);
            MacFrameworks.SetValue(pad, 6, 4);
            MacFrameworks.SetValue(pad, 13, 1);
            MacFrameworks.SetValue(other, 2, 1);
            MacFrameworks.RunLoop();
            ReInput.absFrame++;
            inspector.Update();
            Assert.Contains("2 connected devices:\nTest Pad\nOther Pad\n", label.text);
            Assert.Contains("Current OSX device 0: Test Pad\n", label.text);
            Assert.Contains("Vendor Id = 1118\nProduct Id = 654\nSerial Number = A1B2\n", label.text);
            Assert.Contains("Stick 0 Axis X: = 65536\n", label.text);
            Assert.Contains("Stick 0Hat 0 = 18000\n", label.text);
            Assert.Contains("Buttons  = 2\n", label.text);
            ReInput.absFrame++;
            // Plus moves the shown device from 0 to 1. The other pad's only button, set earlier,
            // is listed as button 0, and its vendor id 1 shows in decimal as the first pad's 1118
            // (0x045E) did.
            ReInput.controllers.Keyboard.PressKey(UnityEngine.KeyCode.Plus);
            inspector.Update();
            Assert.Contains("Current OSX device 1: Other Pad\n", label.text);
            Assert.Contains("Vendor Id = 1\n", label.text);
            Assert.Contains("Buttons  = 0\n", label.text);
        } finally {
            // Stops the inspector before removing the devices it watches.
            inspector.OnDestroy();
            MacFrameworks.Remove(pad);
            MacFrameworks.Remove(other);
        }
    }
}
