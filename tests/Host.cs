/*
 * Plays the host application's part around a JoystickInputManager. A module initializer installs
 * MacFrameworks before any test code runs. The constructor builds the manager and records its
 * connect and disconnect events, and Frame runs one run-loop pass, moves the frame counter on,
 * then updates the manager. Tests add devices with Plug, call Frame so the manager sees the
 * change, read mapped values through Data, and Dispose removes the plugged devices and destroys
 * the manager. Parallel runs are off because ReInput's config and frame counter and the
 * MacFrameworks device set are static and shared.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using OsxInput.StandIn;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Platforms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Does the host's part for the tests: builds the manager, runs frames, keeps what it heard.</summary>
internal sealed class Host : IDisposable {
    public readonly JoystickInputManager Manager;
    /// <summary>
    /// Holds each connect event in order; entries are never removed, so a device plugged again adds
    /// a second entry.
    /// </summary>
    public readonly List<BridgedController> Connected = new List<BridgedController>();
    public readonly List<int> Disconnected = new List<int>();
    private readonly List<int> plugged = new List<int>();
    private int nextId;

    /// <summary>
    /// Runs once as the assembly loads, so the framework DllImports resolve to the MacFrameworks
    /// library before any manager is built.
    /// </summary>
    [ModuleInitializer]
    internal static void InstallStandIn() { MacFrameworks.Install(); }

    public Host(bool enhanced = false, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> maps = null) {
        ReInput.configVars = new Rewired.Data.ConfigVars { useEnhancedDeviceSupport = enhanced };
        // Without a lookup, every device gets GamepadMap's default layout. The id source is a
        // post-increment, so this Host hands out 0, 1, 2 in turn.
        Manager = new JoystickInputManager(ReInput.configVars, maps ?? (info => GamepadMap(info, null, null)), () => nextId++);
        Manager.DeviceConnectedEvent += c => Connected.Add(c);
        Manager.DeviceDisconnectedEvent += e => Disconnected.Add(e.joystickId);
        Manager.Initialize();
    }

    /// <summary>Attaches a stand-in device; Dispose unplugs it again.</summary>
    public int Plug(int device) {
        MacFrameworks.Attach(device);
        // A device plugged again after a Remove stays listed once, so Dispose removes it once.
        if (!plugged.Contains(device)) plugged.Add(device);
        return device;
    }

    public void Frame() {
        // The run-loop pass delivers pending device callbacks before the frame counter moves and
        // the manager updates.
        MacFrameworks.RunLoop();
        ReInput.absFrame++;
        Manager.Update(UpdateLoopType.Update);
    }

    public ControllerDataUpdater Data(BridgedController controller) {
        // Sized by the mapped counts, not the hardware counts, and filled by the manager under the
        // controller's input manager id.
        var data = new ControllerDataUpdater(controller.axisCount, controller.buttonCount);
        Manager.UpdateControllerData(controller.sourceJoystick.inputManagerId, data);
        return data;
    }

    public void Dispose() {
        foreach (int device in plugged) MacFrameworks.Remove(device);
        Manager.OnDestroy();
    }

    public static int Gamepad(string serial = "A1B2", string className = "IOHIDDevice", int motors = 0, int vendorId = 0x045E) {
        return MacFrameworks.AddGamepad(className, "Test Pad", vendorId, 0x028E, serial, 0x14100000, motors);
    }

    /// <summary>
    /// An OSX map for the stand-in gamepad: axes 0-3 from stick 0 (X, Y, other 0, other 1), buttons
    /// 0-11 from the hardware buttons, then the hat's up and right as buttons 12 and 13.
    /// </summary>
    public static HardwareJoystickMap_InputManager GamepadMap(BridgedControllerHWInfo info, HardwareJoystickMap.Platform_OSX_Base.Axis[] axes, HardwareJoystickMap.Platform_OSX_Base.Button[] buttons) {
        // A null axes or buttons array picks the default for that half only, so a caller can
        // replace just one.
        if (axes == null) {
            axes = new[] { OsxAxis(OSXAxis.X, 0), OsxAxis(OSXAxis.Y, 0), OsxAxis(OSXAxis.Other, 0), OsxAxis(OSXAxis.Other, 1) };
        }
        if (buttons == null) {
            buttons = new HardwareJoystickMap.Platform_OSX_Base.Button[14];
            // Hardware buttons 0-11 are the pad's cookies 11-22; the hat's up and right become
            // mapped buttons 12 and 13.
            for (int i = 0; i < 12; i++) buttons[i] = new HardwareJoystickMap.Platform_OSX_Base.Button { sourceType = HardwareElementSourceTypeWithHat.Button, sourceButton = i };
            buttons[12] = HatButton(HatDirection.Up, HatType.EightWay);
            buttons[13] = HatButton(HatDirection.Right, HatType.EightWay);
        }
        var map = new HardwareJoystickMap.Platform_OSX_Base { Axes_orig = axes, Buttons_orig = buttons };
        return new HardwareJoystickMap_InputManager {
            hardwareMapIdentifier = new HardwareMapIdentifier { guid = new Guid(1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11) },
            controllerName = "Stand-in Gamepad", axisCount = axes.Length, buttonCount = buttons.Length, map = map
        };
    }

    public static HardwareJoystickMap.Platform_OSX_Base.Axis OsxAxis(OSXAxis axis, int otherAxis) {
        return new HardwareJoystickMap.Platform_OSX_Base.Axis { sourceType = HardwareElementSourceTypeWithHat.Axis, sourceAxis = axis, sourceOtherAxis = otherAxis };
    }

    public static HardwareJoystickMap.Platform_OSX_Base.Button HatButton(HatDirection direction, HatType type) {
        return new HardwareJoystickMap.Platform_OSX_Base.Button { sourceType = HardwareElementSourceTypeWithHat.Hat, sourceHatDirection = direction, sourceHatType = type };
    }
}
