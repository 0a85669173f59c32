// Stand-in for the outside input framework's settings and controller-definition types
// (namespaces Rewired.Data, Rewired.Data.Mapping, Rewired.Platforms): plain data, filled by the host.
using System;

namespace Rewired.Data {
    public class ConfigVars {
        public UpdateLoopType updateLoop = UpdateLoopType.Update;
        public bool useEnhancedDeviceSupport;
        public bool GetPlatformVar_useEnhancedDeviceSupport() { return useEnhancedDeviceSupport; }
    }
}

namespace Rewired.Platforms {
    public enum OSXAxis { None, X, Y, Other }
}

namespace Rewired.Data.Mapping {
    public enum AxisDirection { Horizontal, Vertical }
    public enum HardwareElementSourceTypeWithHat { Axis, Button, Hat }
    public enum HatDirection { Up, UpRight, Right, DownRight, Down, DownLeft, Left, UpLeft }
    public enum HatType { EightWay, FourWay }

    public class HardwareJoystickMap {
        public abstract class Platform {
            public InputPlatform platform;
        }

        public class Platform_OSX_Base : Platform {
            public Axis[] Axes_orig;
            public Button[] Buttons_orig;
            public Platform_OSX_Base() { platform = InputPlatform.OSX; }

            public class Axis {
                public HardwareElementSourceTypeWithHat sourceType;
                public Platforms.OSXAxis sourceAxis;
                public int sourceStick;
                public int sourceOtherAxis;
                public int sourceButton;
                public Pole buttonAxisContribution;
                public int sourceHat;
                public AxisDirection sourceHatDirection;
                public AxisRange sourceHatRange;
                public bool invert;
                public bool calibrateAxis;
                public float axisZero;
            }

            public class Button {
                public HardwareElementSourceTypeWithHat sourceType;
                public bool ignoreIfButtonsActive;
                public int[] ignoreIfButtonsActiveButtons;
                public bool requireMultipleButtons;
                public int[] requiredButtons;
                public int sourceButton;
                public Platforms.OSXAxis sourceAxis;
                public int sourceStick;
                public int sourceOtherAxis;
                public float axisDeadZone;
                public Pole sourceAxisPole;
                public int sourceHat;
                public HatDirection sourceHatDirection;
                public HatType sourceHatType;
            }
        }

        public class Platform_Custom {
            /// <summary>sourceType: 0 button, 1 axis, 2 hat.</summary>
            public class Element {
                public int sourceType;
                public int sourceAxis;
                public int sourceButton;
                public float axisDeadZone;
                public int sourceHat;
            }

            public class Axis : Element {
                public Pole buttonAxisContribution;
                public bool invert;
                public AxisDirection sourceHatDirection;
                public AxisRange sourceHatRange;
            }

            public class Button : Element {
                public Pole sourceAxisPole;
                public HatDirection sourceHatDirection;
                public HatType sourceHatType;
            }
        }

        public class Platform_InternalDriver_Base : Platform {
            public Axis[] Axes_orig;
            public Button[] Buttons_orig;
            public Platform_InternalDriver_Base() { platform = InputPlatform.InternalDriver; }

            public class Axis : Platform_Custom.Axis { }
            public class Button : Platform_Custom.Button { }
        }
    }
}

// The library names these namespaces in using lines without calling anything in them.
namespace Rewired.Config { public static class NamespaceAnchor { } }
namespace Rewired.Platforms.Custom { public static class NamespaceAnchor { } }
namespace Rewired.ComponentControls.Effects { public static class NamespaceAnchor { } }
namespace Rewired.ComponentControls.Data { public static class NamespaceAnchor { } }
