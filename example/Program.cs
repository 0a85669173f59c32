// The host's part, and no more: plug stand-in devices in, build the input manager, run frames and
// print what the host receives; then run the element inspector and print its screen.
using System;
using System.Collections.Generic;
using System.Linq;
using OsxInput.StandIn;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.HID.Drivers;
using Rewired.Platforms;
using Mapping = Rewired.Data.Mapping.HardwareJoystickMap;

internal static class Program {
    /// <summary>
    /// Shared by Main and Frame. The connect handler adds to it and the disconnect handler removes
    /// from it by rewiredId. Frame reads every controller that is in it at that moment.
    /// </summary>
    private static readonly List<BridgedController> controllers = new List<BridgedController>();
    /// <summary>
    /// Set once in Main, before the first call to Frame. Frame relies on it being set.
    /// </summary>
    private static JoystickInputManager manager;

    private static void Main() {
        // Install runs before any device is added. Both devices are then added and attached, all
        // before the input manager is built.
        MacFrameworks.Install();
        int pad = MacFrameworks.AddGamepad("Xbox360ControllerClass", "Stand-in 360 Pad", 0x045E, 0x028E, "A1B2", 0x14100000, 2);
        int driverPad = MacFrameworks.AddDevice("IOHIDDevice", "Stand-in Driver Pad", "Stand-in Maker", "D1", "Bluetooth",
            HIDDeviceDriver.StandInVendorId, HIDDeviceDriver.StandInProductId, 1, 0x22000000, 1, 5, 7, 3, 0);
        // Gives the driver pad one element of the Collection type, in addition to what AddDevice
        // set up.
        MacFrameworks.AddElement(driverPad, 0, 1, MacFrameworks.Collection, 1, 5, 0, 0, 0, false, null);
        MacFrameworks.Attach(pad);
        MacFrameworks.Attach(driverPad);

        // The same ConfigVars object is stored globally and handed to the manager's constructor.
        ReInput.configVars = new Rewired.Data.ConfigVars { useEnhancedDeviceSupport = true };
        int nextId = 0;
        // The id source is a closure over nextId, which is never reset. Calls yield 0, 1, 2 and so
        // on in call order, so no value repeats for the rest of the run.
        manager = new JoystickInputManager(ReInput.configVars, FindMap, () => nextId++);
        manager.DeviceConnectedEvent += c => {
            controllers.Add(c);
            Console.WriteLine("Connected: " + c.productName + " (" + c.hw_manufacturer + ", vendor 0x" + c.hw_vendorId.ToString("X4") + ", product 0x" + c.hw_productId.ToString("X4") +
                ", serial " + c.hw_serialNumber + ") id " + c.sourceJoystick.rewiredId + ", " + c.hardwareAxisCount + " axes, " + c.hardwareButtonCount + " buttons, " +
                c.hardwareHatCount + " hats, vibration " + c.hw_supportsVibration + ", mapped as '" + c.gameHardwareMap.controllerName + "'");
        };
        // Handlers are subscribed before Initialize, so any event raised during Initialize reaches
        // the list.
        manager.DeviceDisconnectedEvent += e => {
            controllers.RemoveAll(c => c.sourceJoystick.rewiredId == e.joystickId);
            Console.WriteLine("Disconnected: id " + e.joystickId);
        };
        manager.Initialize();
        Frame("Start");

        // These writes happen between frames. Frame runs the run loop and then updates the
        // manager, so the next Frame prints them under its label.
        MacFrameworks.SetValue(pad, 2, 255);
        MacFrameworks.SetValue(pad, 3, 0);
        MacFrameworks.SetValue(pad, 11, 1);
        MacFrameworks.SetValue(pad, 22, 128);
        MacFrameworks.SetValue(pad, 6, 2);
        Frame("Stick right and up, button 0, pressure button 11 half way, hat right");

        // The button byte 0b00000101 sets bits 0 and 2, which matches "buttons 0 and 2" in the
        // label.
        MacFrameworks.SendReport(driverPad, 1, 0b00000101, 255, 128, 128, 128, 4);
        Frame("Driver pad: buttons 0 and 2, X full right, hat down");

        // First throws InvalidOperationException if no connected controller has vendor 0x045E.
        BridgedController gamepad = controllers.First(c => c.hw_vendorId == 0x045E);
        gamepad.sourceJoystick.SetVibration(1f, 0);
        gamepad.sourceJoystick.SetVibration(0.5f, 1);
        Frame("Vibrate the 360 pad");
        // Waits 100 ms before reading the escape commands sent to the pad.
        System.Threading.Thread.Sleep(100);
        foreach (var escape in MacFrameworks.Escapes(pad)) Console.WriteLine("  escape command " + escape.command + " [" + string.Join(", ", escape.bytes) + "]");
        controllers.First(c => c.hw_vendorId == HIDDeviceDriver.StandInVendorId).sourceJoystick.SetVibration(0.25f, 0);
        foreach (var report in MacFrameworks.OutputReports(driverPad)) Console.WriteLine("  driver pad output report [" + string.Join(", ", report) + "]");

        // Remove and Attach each get their own Frame, so the disconnect and the reconnect are
        // printed separately.
        MacFrameworks.Remove(pad);
        Frame("Unplug the 360 pad");
        MacFrameworks.Attach(pad);
        Frame("Plug the 360 pad back");
        manager.OnDestroy();

        var inspector = new JoystickElementInspector();
        var text = new Rewired.Internal.GUIText();
        inspector.Initialize(text);
        inspector.Start();
        // Each pass runs the run loop and advances absFrame before inspector.Update. The
        // inspector's screen is printed only on passes 2 and 3.
        for (int frame = 0; frame < 4; frame++) {
            MacFrameworks.RunLoop();
            ReInput.absFrame++;
            if (frame == 1) MacFrameworks.SetValue(pad, 14, 1);
            if (frame == 3) {
                // On pass 3 the report gets an extra RunLoop of its own before the key press and
                // the inspector update.
                MacFrameworks.SendReport(driverPad, 1, 0b00000010, 0, 200, 128, 128, 6);
                MacFrameworks.RunLoop();
                ReInput.controllers.Keyboard.PressKey(UnityEngine.KeyCode.Plus);
            }
            inspector.Update();
            if (frame == 2 || frame == 3) Console.WriteLine("\n--- Inspector, frame " + frame + " ---\n" + text.text);
        }
        inspector.OnDestroy();
    }

    /// <summary>
    /// Runs in a fixed order: run loop, frame counter, manager update, then a readout of each
    /// listed controller.
    /// </summary>
    private static void Frame(string what) {
        Console.WriteLine("\n== " + what);
        MacFrameworks.RunLoop();
        ReInput.absFrame++;
        manager.Update(UpdateLoopType.Update);
        foreach (BridgedController c in controllers) {
            // A new updater sized to the controller's axis and button counts is made for every
            // controller on every frame.
            var data = new ControllerDataUpdater(c.axisCount, c.buttonCount);
            manager.UpdateControllerData(c.sourceJoystick.inputManagerId, data);
            // A button is listed if its digital value is set or its pressure is above zero.
            // Pressure prints as "index:value", so a pressure of 0.5 on button 11 shows as
            // "11:0.50". Otherwise only the index prints.
            var pressed = Enumerable.Range(0, c.buttonCount).Where(b => data.buttonValues[b] || data.buttonPressureValues[b] > 0f)
                .Select(b => data.buttonPressureValues[b] > 0f ? b + ":" + data.buttonPressureValues[b].ToString("0.00") : b.ToString());
            Console.WriteLine("  " + c.productName + " id " + c.sourceJoystick.rewiredId + ": axes [" + string.Join(", ", data.axisValues.Select(v => v.ToString("0.00"))) +
                "] pressed [" + string.Join(", ", pressed) + "]");
        }
    }

    /// <summary>The host's hardware maps, looked up by vendor and product.</summary>
    private static HardwareJoystickMap_InputManager FindMap(BridgedControllerHWInfo info) {
        // Only the vendor id is checked. Every other device, whatever its vendor or product, falls
        // through to the OSX map.
        if (info.hw_vendorId == HIDDeviceDriver.StandInVendorId) {
            var axes = Enumerable.Range(0, 4).Select(i => new Mapping.Platform_InternalDriver_Base.Axis { sourceType = 1, sourceAxis = i }).ToArray();
            // Eight plain buttons are followed by the four directions of a four-way hat, giving 12
            // buttons in all.
            var buttons = Enumerable.Range(0, 8).Select(i => new Mapping.Platform_InternalDriver_Base.Button { sourceType = 0, sourceButton = i })
                .Concat(new[] { HatDirection.Up, HatDirection.Right, HatDirection.Down, HatDirection.Left }.Select(d => new Mapping.Platform_InternalDriver_Base.Button { sourceType = 2, sourceHatDirection = d, sourceHatType = HatType.FourWay })).ToArray();
            return Map("Stand-in Driver Pad", 2, new Mapping.Platform_InternalDriver_Base { Axes_orig = axes, Buttons_orig = buttons }, axes.Length, buttons.Length);
        }
        // The Select index gives sourceOtherAxis values of -2 and -1 for X and Y, and 0 and 1 for
        // the two Other axes.
        var osxAxes = new[] { OSXAxis.X, OSXAxis.Y, OSXAxis.Other, OSXAxis.Other }
            .Select((a, i) => new Mapping.Platform_OSX_Base.Axis { sourceType = HardwareElementSourceTypeWithHat.Axis, sourceAxis = a, sourceOtherAxis = i - 2 }).ToArray();
        // Twelve plain buttons are followed by Up, Right, Down and Left of an eight-way hat,
        // giving 16 buttons.
        var osxButtons = Enumerable.Range(0, 12).Select(i => new Mapping.Platform_OSX_Base.Button { sourceType = HardwareElementSourceTypeWithHat.Button, sourceButton = i })
            .Concat(new[] { HatDirection.Up, HatDirection.Right, HatDirection.Down, HatDirection.Left }.Select(d => new Mapping.Platform_OSX_Base.Button { sourceType = HardwareElementSourceTypeWithHat.Hat, sourceHatDirection = d, sourceHatType = HatType.EightWay })).ToArray();
        return Map("Stand-in Gamepad", 1, new Mapping.Platform_OSX_Base { Axes_orig = osxAxes, Buttons_orig = osxButtons }, osxAxes.Length, osxButtons.Length);
    }

    private static HardwareJoystickMap_InputManager Map(string name, int id, Mapping.Platform map, int axisCount, int buttonCount) {
        // The guid carries only the id, with every other part zero. Ids 1 and 2 therefore give two
        // distinct map identifiers.
        return new HardwareJoystickMap_InputManager {
            hardwareMapIdentifier = new HardwareMapIdentifier { guid = new Guid(id, 0, 0, new byte[8]) },
            controllerName = name, map = map, axisCount = axisCount, buttonCount = buttonCount
        };
    }
}
