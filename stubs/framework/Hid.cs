// Stand-in for the outside input framework's HID types and its controller-driver registry
// (namespaces Rewired.HID, Rewired.HID.Drivers). The framework's real drivers are not rebuilt: this
// registry knows one device, described below, and drives it for real.
using System;
using System.Runtime.InteropServices;
using Rewired.Utils.Classes.Data;

namespace Rewired.HID {
    public enum DeviceConnectionType { Unknown, USB, Bluetooth }

    public class HIDControllerElement {
        public byte reportId;
        public HIDInfo hidInfo;

        public struct HIDInfo {
            public ushort usagePage;
            public ushort usage;
            public int dataIndex;
            public int bitSize;
            public int logicalMin;
            public int logicalMax;
            public int physicalMin;
            public int physicalMax;
            public uint units;
            public uint unitsExp;
        }
    }

    public class HIDAxis : HIDControllerElement { public int rawValue; }
    public class HIDHat : HIDControllerElement { public int rawValue; }
    public class HIDButton : HIDControllerElement { public bool rawValue; public double timestamp; }
    public class HIDAccelerometer : HIDControllerElement { }
    public class HIDGyroscope : HIDControllerElement { public void Update(UpdateLoopType updateLoop) { } }
    public class HIDTouchpad : HIDControllerElement { }

    public struct OutputReport {
        public byte reportId;
        public IntPtr buffer;
        public int reportLength;
        public bool IsValid { get { return buffer != IntPtr.Zero && reportLength > 0; } }
    }
}

namespace Rewired.HID.Drivers {
    /// <summary>
    /// Drives the one device this stand-in registry knows (vendor 0x1209, product 0x5A01). Its input
    /// report is 7 bytes: [0] report id 1, [1] buttons 0-7 as bits, [2..5] four axes X, Y, Rx, Ry
    /// (0..255, 128 centred), [6] hat (0..7 clockwise from up, 8 centred). Vibration goes out as
    /// output report 5: [0] 5, [1] motor 0 level, [2] motor 1 level (0..255).
    /// </summary>
    public class HIDDeviceDriver : IDisposable {
        public const int StandInVendorId = 0x1209;
        public const int StandInProductId = 0x5A01;
        public const byte InputReportId = 1;
        public const byte VibrationReportId = 5;
        private const int InputReportLength = 7;

        public readonly HIDButton[] buttons = new HIDButton[8];
        public readonly HIDAxis[] axes = new HIDAxis[4];
        public readonly HIDHat[] hats = new HIDHat[1];
        public readonly HIDAccelerometer[] accelerometers = new HIDAccelerometer[0];
        public readonly HIDGyroscope[] gyroscopes = new HIDGyroscope[0];
        public readonly HIDTouchpad[] touchpads = new HIDTouchpad[0];
        private readonly InitArgs args;
        private readonly float[] motorLevels = new float[2];
        private NativeBuffer outputBuffer = new NativeBuffer(3);

        public int ButtonCount { get { return buttons.Length; } }
        public int AxisCount { get { return axes.Length; } }
        public int HatCount { get { return hats.Length; } }
        public int AccelerometerCount { get { return accelerometers.Length; } }
        public int GyroscopeCount { get { return gyroscopes.Length; } }
        public int TouchpadCount { get { return touchpads.Length; } }
        public int VibrationMotorCount { get { return motorLevels.Length; } }

        private HIDDeviceDriver(InitArgs args) {
            this.args = args;
            for (int i = 0; i < buttons.Length; i++) buttons[i] = new HIDButton { reportId = InputReportId, hidInfo = Info(9, (ushort)(i + 1), 1, 1, 0, 1) };
            for (int i = 0; i < axes.Length; i++) axes[i] = new HIDAxis { reportId = InputReportId, hidInfo = Info(1, (ushort)(i < 2 ? 0x30 + i : 0x31 + i), 2 + i, 8, 0, 255), rawValue = 128 };
            hats[0] = new HIDHat { reportId = InputReportId, hidInfo = Info(1, 0x39, 6, 4, 0, 7), rawValue = 8 };
        }

        private static HIDControllerElement.HIDInfo Info(ushort page, ushort usage, int dataIndex, int bitSize, int min, int max) {
            return new HIDControllerElement.HIDInfo { usagePage = page, usage = usage, dataIndex = dataIndex, bitSize = bitSize, logicalMin = min, logicalMax = max, physicalMin = min, physicalMax = max };
        }

        /// <summary>Returns the driver id for a device, or -1 when no driver handles it.</summary>
        public static int FindDriverId(int vendorId, int productId) {
            return vendorId == StandInVendorId && productId == StandInProductId ? 0 : -1;
        }

        public static HIDDeviceDriver GetDriver(int driverId, InitArgs args) {
            return driverId == 0 ? new HIDDeviceDriver(args) : null;
        }

        public Controller.Extension CreateControllerExtension() { return new Controller.Extension(); }

        public void Update(UpdateLoopType updateLoop) { }

        public void ParseInputReport(IntPtr report, int length, double timestamp) {
            if (length < InputReportLength || Marshal.ReadByte(report) != InputReportId) return;
            byte buttonBits = Marshal.ReadByte(report, 1);
            for (int i = 0; i < buttons.Length; i++) {
                buttons[i].rawValue = (buttonBits & (1 << i)) != 0;
                buttons[i].timestamp = timestamp;
            }
            for (int i = 0; i < axes.Length; i++) axes[i].rawValue = Marshal.ReadByte(report, 2 + i);
            hats[0].rawValue = Marshal.ReadByte(report, 6);
        }

        public void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors) {
            if (motorIndex < 0 || motorIndex >= motorLevels.Length) return;
            if (stopOtherMotors) Array.Clear(motorLevels, 0, motorLevels.Length);
            motorLevels[motorIndex] = Utils.MathTools.Clamp01(motorLevel);
            SendVibration();
        }

        public void StopVibration() {
            Array.Clear(motorLevels, 0, motorLevels.Length);
            SendVibration();
        }

        private void SendVibration() {
            if (outputBuffer == null) return;
            outputBuffer[0] = VibrationReportId;
            for (int i = 0; i < motorLevels.Length; i++) outputBuffer[1 + i] = (byte)(motorLevels[i] * 255f);
            args.writeOutputReport(new OutputReport { reportId = VibrationReportId, buffer = outputBuffer, reportLength = outputBuffer.Length });
        }

        public void Dispose() {
            if (outputBuffer == null) return;
            outputBuffer.Dispose();
            outputBuffer = null;
        }

        public class InitArgs {
            public UpdateLoopType updateLoop;
            public DeviceConnectionType connectionType;
            public int axisMax;
            public int axisMin;
            public int hatNeutral;
            public int hatStep;
            public int inputReportSize;
            public int outputReportSize;
            public Func<OutputReport, bool> sendOutputReport;
            public Func<OutputReport, bool> writeOutputReport;

            public InitArgs(UpdateLoopType updateLoop, DeviceConnectionType connectionType, int axisMax, int axisMin, int hatNeutral, int hatStep, int inputReportSize, int outputReportSize, Func<OutputReport, bool> sendOutputReport, Func<OutputReport, bool> writeOutputReport) {
                this.updateLoop = updateLoop;
                this.connectionType = connectionType;
                this.axisMax = axisMax;
                this.axisMin = axisMin;
                this.hatNeutral = hatNeutral;
                this.hatStep = hatStep;
                this.inputReportSize = inputReportSize;
                this.outputReportSize = outputReportSize;
                this.sendOutputReport = sendOutputReport;
                this.writeOutputReport = writeOutputReport;
            }
        }
    }
}
