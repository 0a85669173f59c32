// Stand-in for the outside input framework's core types (namespace Rewired): only the members the
// library calls. The real framework is the host that loads the library; it can't be had here.
using System;
using System.Collections.Generic;
using Rewired.Data;
using Rewired.Interfaces;
using Rewired.Utils.Classes.Utility;

namespace Rewired {
    [Flags]
    public enum UpdateLoopType { Update = 1, FixedUpdate = 2, OnGUI = 4 }
    public enum InputSource { Unity = 0, OSX = 3 }
    public enum ControllerType { Keyboard, Mouse, Joystick, Custom }
    public enum ControlDeviceType { Joystick }
    public enum InputPlatform { Unknown, OSX, InternalDriver }
    public enum Pole { Positive, Negative }
    public enum AxisRange { Full, Positive, Negative }

    public sealed class CustomObfuscationAttribute : Attribute { public bool rename; }
    public sealed class CustomClassObfuscationAttribute : Attribute { public bool renamePrivateMembers; public bool renamePubIntMembers; }

    public static class Logger {
        public static void Log(object message, bool requiredThisFrame = false) { Console.WriteLine("[Log] " + message); }
        public static void LogWarning(object message, bool requiredThisFrame = false) { Console.WriteLine("[Warning] " + message); }
        public static void LogError(object message, bool requiredThisFrame = false) { Console.WriteLine("[Error] " + message); }
    }

    /// <summary>Global state the framework keeps; the host advances the frame and the clock.</summary>
    public static class ReInput {
        public static ConfigVars configVars = new ConfigVars();
        public static uint absFrame;
        public static UpdateLoopType currentUpdateLoop = UpdateLoopType.Update;
        public static InputPlatform currentPlatform = InputPlatform.OSX;
        public static bool applicationRunInBackground;
        public static readonly ControllerHelper controllers = new ControllerHelper();
        public static event Action<bool> ApplicationFocusChangedEvent;
        private static bool hasFocus = true;

        public static double realTime { get { return Stopwatch.Global.elapsedSeconds; } }
        public static double unscaledTime { get { return Stopwatch.Global.elapsedSeconds; } }

        /// <summary>Joystick input counts only while the application has focus.</summary>
        public static bool IsInputAllowed(ControllerType controllerType) { return hasFocus; }

        public static void SetApplicationFocus(bool focus) {
            hasFocus = focus;
            if (ApplicationFocusChangedEvent != null) ApplicationFocusChangedEvent(focus);
        }

        public sealed class ControllerHelper {
            public readonly KeyboardState Keyboard = new KeyboardState();
        }

        /// <summary>A key is down in the frame the host pressed it in, and only that frame.</summary>
        public sealed class KeyboardState {
            private readonly Dictionary<UnityEngine.KeyCode, uint> downFrames = new Dictionary<UnityEngine.KeyCode, uint>();
            public void PressKey(UnityEngine.KeyCode key) { downFrames[key] = absFrame; }
            public bool GetKeyDown(UnityEngine.KeyCode key) {
                uint frame;
                return downFrames.TryGetValue(key, out frame) && frame == absFrame;
            }
        }
    }

    public class Controller {
        public class Extension { }
    }

    public abstract class PlatformInputManager {
        protected Action<BridgedController> _DeviceConnectedEvent;
        protected Action<ControllerDisconnectedEventArgs> _DeviceDisconnectedEvent;
        protected Action<UpdateControllerInfoEventArgs> _UpdateControllerInfoEvent;
        protected Action _SystemDeviceConnectedEvent;
        protected Action _SystemDeviceDisconnectedEvent;

        public event Action<BridgedController> DeviceConnectedEvent { add { _DeviceConnectedEvent += value; } remove { _DeviceConnectedEvent -= value; } }
        public event Action<ControllerDisconnectedEventArgs> DeviceDisconnectedEvent { add { _DeviceDisconnectedEvent += value; } remove { _DeviceDisconnectedEvent -= value; } }
        public event Action<UpdateControllerInfoEventArgs> UpdateControllerInfoEvent { add { _UpdateControllerInfoEvent += value; } remove { _UpdateControllerInfoEvent -= value; } }
        public event Action SystemDeviceConnectedEvent { add { _SystemDeviceConnectedEvent += value; } remove { _SystemDeviceConnectedEvent -= value; } }
        public event Action SystemDeviceDisconnectedEvent { add { _SystemDeviceDisconnectedEvent += value; } remove { _SystemDeviceDisconnectedEvent -= value; } }

        public abstract int deviceCount { get; }
        public abstract PlatformInputManager primaryInputManager { get; }
        public abstract IInputSource inputSource { get; }
        public abstract InputSource inputSourceType { get; }
        public abstract void Initialize();
        public abstract void Update(UpdateLoopType updateLoop);
        public abstract void OnDestroy();
        public abstract Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate();
        public abstract void UpdateControllerData(int inputManagerId, ControllerDataUpdater data);
        public abstract void SystemDeviceConnected();
        public abstract void SystemDeviceDisconnected();
        public abstract void SetUnityJoystickId(int joystickId, int unityJoystickId);
        public abstract IUnifiedMouseSource GetUnifiedMouseSource();
        public abstract IUnifiedKeyboardSource GetUnifiedKeyboardSource();
    }

    public class BridgedControllerHWInfo {
        public InputSource inputManagerSource;
        public InputSource inputSource;
        public ControlDeviceType deviceType;
        public string hardwareIdentifier;
        public int hardwareAxisCount;
        public int hardwareButtonCount;
        public int hardwareHatCount;
        public string hw_productName;
        public int hw_productId;
        public string hw_manufacturer;
        public string hw_serialNumber;
        public int hw_vendorId;
        public int hw_version;
        public bool hw_supportsVibration;
        public int hw_localVibrationMotorCount;
    }

    public class BridgedController : BridgedControllerHWInfo {
        public IInputManagerJoystick sourceJoystick;
        public HardwareControllerMap_Game gameHardwareMap;
        public string instanceName;
        public string productName;
        public bool isXInputDevice;
        public int axisCount;
        public int buttonCount;
        public bool[] isButtonPressureSensitive;
        public UnknownControllerHat[] unknownControllerHats;
        public Guid controllerTypeGuid;
        public Controller.Extension controllerExtension;
    }

    public struct HardwareMapIdentifier {
        public Guid guid;
    }

    /// <summary>The input manager's view of one controller definition, looked up by the host.</summary>
    public class HardwareJoystickMap_InputManager {
        public HardwareMapIdentifier hardwareMapIdentifier;
        public string controllerName;
        public int axisCount;
        public int buttonCount;
        public Data.Mapping.HardwareJoystickMap.Platform map;
        public bool isUnknownController;

        public HardwareControllerMap_Game ToGameHardwareControllerMap() {
            return new HardwareControllerMap_Game { controllerName = controllerName, guid = hardwareMapIdentifier.guid, axisCount = axisCount, buttonCount = buttonCount };
        }
    }

    public class HardwareControllerMap_Game {
        public string controllerName;
        public Guid guid;
        public int axisCount;
        public int buttonCount;
    }

    public class ControllerDataUpdater {
        public int axisCount;
        public int buttonCount;
        public float[] axisValues;
        public bool[] axisHasBeenPressedOSXLinux;
        public float[] buttonPressureValues;
        public bool[] buttonValues;
        public bool hasReceivedInput;

        public ControllerDataUpdater(int axisCount, int buttonCount) {
            this.axisCount = axisCount;
            this.buttonCount = buttonCount;
            axisValues = new float[axisCount];
            axisHasBeenPressedOSXLinux = new bool[axisCount];
            buttonPressureValues = new float[buttonCount];
            buttonValues = new bool[buttonCount];
        }
    }

    public class UpdateControllerInfoEventArgs {
        public readonly IInputManagerJoystickPublic joystick;
        public UpdateControllerInfoEventArgs(IInputManagerJoystickPublic joystick) { this.joystick = joystick; }
    }

    public class ControllerDisconnectedEventArgs {
        public readonly int joystickId;
        public ControllerDisconnectedEventArgs(int joystickId) { this.joystickId = joystickId; }
    }

    public class UnknownControllerHat {
        public readonly HatButtons hatButtons;
        public UnknownControllerHat(HatButtons hatButtons) { this.hatButtons = hatButtons; }
        public class HatButtons {
            public readonly int[] buttons;
            public HatButtons(int[] buttons) { this.buttons = buttons; }
        }
    }

    /// <summary>
    /// One button state set per update loop. A value set with a timestamp reaches every loop, so a
    /// press is seen by each loop; a press that ends within a frame still reads as pressed until
    /// that loop clears its was-true-this-frame flags.
    /// </summary>
    public class ButtonLoopSet {
        private readonly UpdateLoopType[] loops;
        private readonly ButtonStateSet[] sets;
        private int current;

        public ButtonLoopSet(UpdateLoopType updateLoops, int buttonCount) {
            var list = new List<UpdateLoopType>();
            foreach (UpdateLoopType loop in Enum.GetValues(typeof(UpdateLoopType))) {
                if ((updateLoops & loop) != 0) list.Add(loop);
            }
            if (list.Count == 0) list.Add(UpdateLoopType.Update);
            loops = list.ToArray();
            sets = new ButtonStateSet[loops.Length];
            for (int i = 0; i < sets.Length; i++) sets[i] = new ButtonStateSet(buttonCount);
        }

        public ButtonStateSet Current { get { return sets[current]; } }
        public int Count { get { return sets.Length; } }
        public ButtonStateSet this[int index] { get { return sets[index]; } }

        public void SetUpdateLoop(UpdateLoopType updateLoop) {
            int index = Array.IndexOf(loops, updateLoop);
            if (index >= 0) current = index;
        }

        public void SetValue(int index, bool value, double timestamp) {
            for (int i = 0; i < sets.Length; i++) sets[i].SetValue(index, value);
        }

        public class ButtonStateSet {
            public readonly bool[] effectiveValue;
            private readonly bool[] value;
            private readonly bool[] wasTrueThisFrame;

            public ButtonStateSet(int count) {
                effectiveValue = new bool[count];
                value = new bool[count];
                wasTrueThisFrame = new bool[count];
            }

            public void SetValue(int index, bool isTrue) {
                value[index] = isTrue;
                if (isTrue) wasTrueThisFrame[index] = true;
                effectiveValue[index] = isTrue || wasTrueThisFrame[index];
            }

            public void ClearWasTrueThisFrame() {
                for (int i = 0; i < value.Length; i++) {
                    wasTrueThisFrame[i] = false;
                    effectiveValue[i] = value[i];
                }
            }
        }
    }
}

namespace UnityEngine {
    /// <summary>
    /// Only these five keys exist in this stub, with the same numbers as Unity's KeyCode, which
    /// also defines every other key.
    /// </summary>
    public enum KeyCode { Plus = 43, Minus = 45, Equals = 61, KeypadMinus = 269, KeypadPlus = 270 }
}
