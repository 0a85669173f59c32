using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Rewired;

internal static class ControllerDeviceFilter
{
    private const string _libName = "libsteam_api";
    private const ushort _valveVendorId = 0x28DE;

    private static bool _useFix;
    private static bool _cachedUseFix;

    private static readonly List<PidVid> _ignoreDevicesPidVids = new List<PidVid>();
    private static readonly List<PidVid> _ignoreDevicesExceptPidVids = new List<PidVid>();

    private static bool UseFix
    {
        get
        {
            // The lists are loaded once per process, so later changes to the environment variables
            // are not seen.
            if(_cachedUseFix) return _useFix;
            _cachedUseFix = true;
            _useFix = true;
            if(_useFix) LoadIgnoreLists();
            return _useFix;
        }
    }

    ////////////////////////////////////////////////////

    internal static bool IsDeviceIgnored(ushort vendorId, ushort productId) {
        // Reading UseFix on first use also loads the ignore lists from the environment, so this
        // check must come before either list is read.
        if(!UseFix) return false; // fix not enabled
        int count1 = _ignoreDevicesExceptPidVids.Count;
        // An allow list overrides the deny list: when one is set, every device not listed is
        // ignored.
        if(count1 > 0) {
            // Ignore all device match except pid/vids listed
            if(vendorId == (ushort)_valveVendorId) return false; // safety check - never ignore Valve devices
            for(int i = 0; i < count1; i++) {
                var pidVid = _ignoreDevicesExceptPidVids[i];
                if(pidVid.productId == productId && pidVid.vendorId == vendorId) {
                    return false;
                }
            }
            return true;
        }
        // Only ignore pid/vids that match
        int count2 = _ignoreDevicesPidVids.Count;
        for(int i = 0; i < count2; i++) {
            var pidVid = _ignoreDevicesPidVids[i];
            if(pidVid.productId == productId && pidVid.vendorId == vendorId) {
                return true;
            }
        }
        return false;
    }

    ////////////////////////////////////////////////////

    internal static void EnsureInitialized() {
        // This forces the ignore lists to load now instead of on the first device check.
        _ = UseFix;
    }

    internal static void LoadIgnoreLists() {
        ParseVidPidsFromEnvironmentVar(Environment.GetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES"), _ignoreDevicesPidVids);
        ParseVidPidsFromEnvironmentVar(Environment.GetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT"), _ignoreDevicesExceptPidVids);
    }

    private static void ParseVidPidsFromEnvironmentVar(string envVar, List<PidVid> pidVidList) {
        // This reads UseFix again while UseFix may still be loading. _cachedUseFix and _useFix are
        // already set by then, so the read returns at once instead of recursing.
        if(!UseFix) return;
        // The list is cleared first so a reload never keeps stale entries, and an unset variable
        // leaves the list empty.
        pidVidList.Clear();

        if(string.IsNullOrEmpty(envVar)) return;
        // Split device string, which will be in format of: 0xVID/0xPID,0xVID/0xPID,...
        string[] split = envVar.Split(',');
        if(split.Length == 0) return;

        // Loop through each numeric pair and convert to ushort
        for(int i = 0; i < split.Length; i++) {
            // Remove VID/PID identifiers
            string s = split[i];
            // Every "0x" is removed before non-hex characters are stripped, so "0x045e/0x028e"
            // becomes "045e028e". Without this step the 'x' would be dropped but the '0' would
            // stay.
            s = System.Text.RegularExpressions.Regex.Replace(s, "0x", ""); // remove 0x
            s = System.Text.RegularExpressions.Regex.Replace(s, "[^a-fA-F0-9]", ""); // strip non-hex characters

            if(string.IsNullOrEmpty(s)) continue;

            // Must be 8 characters (two sets of four hex digits, vendor/product)
            if(s.Length != 8) continue;

            try {
                // Convert hex-to-ushort
                var pidVid = new PidVid(
                    ushort.Parse(s.Substring(4, 4), System.Globalization.NumberStyles.AllowHexSpecifier), // productId
                    ushort.Parse(s.Substring(0, 4), System.Globalization.NumberStyles.AllowHexSpecifier) // vendorId
                );
                pidVidList.Add(pidVid);
            }
            catch(Exception) {
                continue;
            }
        }
    }

    /// <summary>
    /// The call and its argument are compiled out unless DEBUG_THIS is defined.
    /// </summary>
    [Conditional("DEBUG_THIS")]
    private static void DebugLog(object o)
    {
        Logger.Log(o, true);
    }
}

internal abstract class HidElementBase
{
    public readonly ushort UsagePage;
    public readonly ushort Usage;
    public readonly int DataIndex;
    public readonly int BitSize;
    public readonly byte ReportId;

    public HidElementBase(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
        ReportId = reportId;
        UsagePage = usagePage;
        Usage = usage;
        DataIndex = dataIndex;
        BitSize = bitSize;
    }

    public abstract void Clear();
}

internal class HidAxisElement : HidElementBase
{
    // Override Fields With Settings
    public readonly bool IsSigned;

    // Calculated
    private int _wrapThreshold;
    private int _wrapOffset;
    private bool _wrapEnabled;

    // Initial Values
    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int CenterValue;
    public readonly int MinOutput;
    public readonly int MaxOutput;
    public readonly int CenterOutput;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;

    // State
    public uint CurrentValue;

    public virtual int Value {
        get {
            int value = (int)CurrentValue;

            // Wrap if needed
            if(IsSigned) {
                while(_wrapEnabled && value > _wrapThreshold) value += _wrapOffset;
            }

            // If value is neutral, return the center output
            if(value == CenterValue) return CenterOutput; // center position

            return (int)ScaleValue((float)value, (float)LogicalMin, (float)LogicalMax, (float)MinOutput, (float)MaxOutput);
        }
    }

    public HidAxisElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton)
        : base(reportId, usagePage, usage, dataIndex, bitSize) {

        LogicalMin = logicalMin;
        LogicalMax = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;


        // Wrapping
        IsSigned = (logicalMin < 0 || logicalMax < 0);


        // Not exact logical
        if(logicalMin > logicalMax || (logicalMax - logicalMin) < 2) {

            // A 0..negative range on both the logical and physical bounds is read as an unsigned
            // field whose maximum overflowed, so it is not treated as signed.
            if(logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) {
                IsSigned = false;
            }

            if(bitSize > 1 && bitSize < 32) {

                int range = 1 << bitSize;

                if(IsSigned) {
                    CenterValue = 0;
                    LogicalMin = range / -2;
                    LogicalMax = range / 2 - 1;
                }
                else {
                    CenterValue = range / 2;
                    LogicalMin = 0;
                    LogicalMax = range - 1;
                }

            }
            else {

                if(IsSigned) {
                    CenterValue = 0;
                    LogicalMin = -32768;
                    LogicalMax = 32767;
                }
                else {
                    CenterValue = 32768;
                    LogicalMin = 0;
                    LogicalMax = 65535;
                }

            }

        }
        else {
            // Exact Logical Range
            CenterValue = (LogicalMax - LogicalMin) / 2;
        }


        CenterOutput = 0;

        MinOutput = -65535;
        MaxOutput = 65535;


        if(IsSigned) {
            ConfigureWrapping();

            // This uses the constructor arguments, not the adjusted fields, so for signed ranges
            // the neutral value comes from the reported logical bounds even when those were
            // replaced above. For -128..127 this gives 0.
            CenterValue = logicalMax + 1 + logicalMin;
        }


        // Axis buttons rest at the bottom of the range and scale from 0 up to MaxOutput instead of
        // being centred.
        if(isAxisButton) {
            LogicalMin = 0;
            CenterValue = 0;
            MinOutput = 0;
        }


        Clear();
    }

    /// <summary>
    /// Resets the raw value to the neutral value so an idle element reads as centred.
    /// </summary>
    public override void Clear() {
        // Set to neutral
        CurrentValue = (uint)CenterValue;
    }

    private static float ScaleValue(float val, float valMin, float valMax, float sclMin, float sclMax) {
        float scaled;
        float valRange = valMax - valMin;

        // A zero-width input range would divide by zero, so the output falls back to the scale
        // minimum.
        if(Rewired.Utils.MathTools.Approximately(valRange, 0.0f)) {
            scaled = sclMin;
        }
        else {
            float sclRange = sclMax - sclMin;
            scaled = ((val - valMin) * sclRange / valRange + sclMin);
        }

        return scaled;
    }

    private static int ScaleValue(int val, int valMin, int valMax, int sclMin, int sclMax) {
        int valRange = valMax - valMin;

        long scaled;
        if(valRange == 0) {
            scaled = sclMin;
        }
        else {
            int sclRange = sclMax - sclMin;
            // The multiply is done in long because a raw offset times an output span of 131070 can
            // exceed int.
            scaled = ((long)(val - valMin) * sclRange / valRange + sclMin);
        }

        return (int)scaled;
    }

    private void ConfigureWrapping() {

        if(BitSize <= 0 || BitSize >= 32) {
            return;
        }


        int range = 1 << BitSize;
        int halfRange = range >> 1;
        _wrapThreshold = halfRange - 1;
        _wrapOffset = range * -1;
        _wrapEnabled = true;
    }
}

internal class HidRawElement : HidAxisElement
{
    public override int Value
    {
        get
        {
            int value = (int)CurrentValue;

            // Returns the raw value without wrapping, centring or scaling.
            return value;
        }
    }

    public HidRawElement(Rewired.HID.HIDControllerElement.HIDInfo hidInfo)
        : base(0, hidInfo.usagePage, hidInfo.usage, 0, 0, 0, 0, 0, 0, 0, 0, 0, false) {
    }
}

internal class HidHatSwitchElement : HidElementBase
{
    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int NeutralValue;
    public readonly int PhysicalMinimum;
    public readonly int PhysicalMaximum;
    public readonly int InvalidValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    private readonly int _stepSize;
    public uint CurrentValue;

    public int Value
    {
        get
        {
            int angle;

            // Values outside the logical range, including the neutral value set in Clear, read as
            // -1 (no direction).
            if(CurrentValue < LogicalMin) {
                return -1;
            }
            if(CurrentValue > LogicalMax) {
                return -1;
            }

            // Integer division by _stepSize happens before multiplying by 4500, so each group of
            // step-size raw values maps to one eighth-turn in hundredths of a degree. With logical
            // 0..7 and step 1, a raw 3 gives 13500. Any result at or past 36000 folds to 0.
            angle = (int)(((long)CurrentValue - LogicalMin) / _stepSize * 4500);
            if(angle >= 36000) {
                angle = 0;
            }
            return angle;
        }
    }

    public HidHatSwitchElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex)
        : base(reportId, usagePage, usage, dataIndex, bitSize) {

        int valueCount = logicalMax - logicalMin + 1;

        LogicalMin = logicalMin;
        LogicalMax = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;

        // Neutral sits just outside the logical range so it is never mistaken for a direction. It
        // is one below the minimum unless that would be negative, in which case it is one above
        // the maximum. For logical 0..7 neutral becomes 8.
        NeutralValue = logicalMin - 1;
        InvalidValue = -1;

        // Center value for discrete is bigger than the max
        if(NeutralValue < 0) {
            NeutralValue = logicalMax + 1;
        }

        // Eight directions share the logical range. The step is clamped to at least 1 so a range
        // narrower than eight values never divides by zero.
        _stepSize = Rewired.Utils.MathTools.Clamp(valueCount / 8, 1, int.MaxValue);

        Clear();
    }

    public override void Clear() {
        // Set to neutral
        CurrentValue = (uint)NeutralValue;
    }
}

internal struct ObjectHolder
{
    public object Reference;
}


internal interface IUpdatableResource : IDisposable
{
    int Order { get; }

    void Update();
}

internal enum DeviceCapabilityFlags : uint
{
    FlagOne = 1U << 0,

    FlagTwo = 1U << 1,

    FlagFour = 1U << 2,

    FlagEight = 1U << 3,

    FlagSixteen = 1U << 4,

    FlagThirtyTwo = 1U << 5,

    FlagSixtyFour = 1U << 6,

    FlagOneTwentyEight = 1U << 7,

    FlagTwoFiftySix = 1U << 8,

    FlagFiveTwelve = 1U << 9,

    FlagOneThousandTwentyFour = 1U << 10,

    FlagTwoThousandFortyEight = 1U << 11
}

internal interface IControllerDeviceInfo
{
    uint DeviceId { get; }
    Rewired.HID.DeviceConnectionType ConnectionType { get; }
    string ProductName { get; }
    string ManufacturerName { get; }
    int DeviceIndex { get; }
    int ControllerId { get; }
    Guid InstanceGuid { get; }
    Guid ClassGuid { get; }
    Rewired.HID.Drivers.HIDDeviceDriver Driver { get; }
    Rewired.Controller.Extension Extension { get; }
    string HardwareName { get; }
    string SerialNumber { get; }
    long LastSeenTime { get; }
    ushort ProductId { get; }
    ushort VendorId { get; }
    long InternalId { get; }

    void Update();
    void Update(Rewired.UpdateLoopType updateLoop);
    void UpdateFinished();
    void StartListening();
    void StopListening();
    void Dispose();
}

internal enum AccessFlags : uint
{
    FlagOne = 1 << 0,

    FlagTwo = 1 << 1,

    FlagFour = 1 << 2,

    FlagEight = 1 << 3,

    FlagSixteen = 1 << 4,

    FlagThirtyTwo = 1 << 5,

    FlagSixtyFour = 1 << 6,

    FlagOneTwentyEight = 1 << 7,

    FlagTwoFiftySix = 1 << 8,

    FlagFiveTwelve = 1 << 9,

    LowTenBits = FlagOne | FlagTwo | FlagFour | FlagEight | FlagSixteen | FlagThirtyTwo | FlagSixtyFour | FlagOneTwentyEight | FlagTwoFiftySix | FlagFiveTwelve,

    FlagBit29 = 0x20000000,
    FlagBit30 = 0x40000000,
    FlagBit31 = 0x80000000,
    AllBits = 0xFFFFFFFF,
}

internal enum HidReportFlags : uint
{
    FlagOne = 1U << 0,

    FlagTwo = 1U << 1,

    FlagFour = 1U << 2,

    FlagEight = 1 << 3,

    FlagSixteen = 1U << 4,

    FlagThirtyTwo = 1U << 5,
}

internal struct HidDeviceDetails
{
    public uint FirstValue;

    public uint SecondValue;
    public uint ThirdValue;
    public uint FourthValue;
    public uint FifthValue;
}

internal struct HidHandleDetails
{
    public uint Status;
    public uint Size;
    public uint Reserved;
    public IntPtr Handle;
}


internal enum StateFlags : uint
{
    Basic = 1,

    /// <summary>
    /// Extended is bit 0 plus bit 1, so it includes Basic.
    /// </summary>
    Extended = 3,
}

internal enum ErrorCode : int
{
    CodeZero = 0,
    CodeOne = 1,

    CodeUnexpected = unchecked((int)0x8000FFFF),
    CodeBase = unchecked((int)0x80000001),
    CodeBasePlusOne = unchecked((int)0x80000002),
    CodeBasePlusTwo = unchecked((int)0x80000003),
    CodeBasePlusThree = unchecked((int)0x80000004),
    CodeBasePlusFour = unchecked((int)0x80000005),
    CodeBasePlusFive = unchecked((int)0x80000006),
    CodeBasePlusSix = unchecked((int)0x80000007),
    CodeBasePlusSeven = unchecked((int)0x80000008),
    CodeBasePlusEight = unchecked((int)0x80000009),
}


internal static class CoreFoundationNative2
{
    /// <summary>
    /// CFRelease and CFRetain are a matched pair: each retain must be balanced by exactly one
    /// release, and releasing a handle that is not owned over-releases the native object.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
    internal static extern void CFRelease(IntPtr handle);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRetain")]
    internal static extern IntPtr CFRetain(IntPtr handle);

    internal const string LibraryPath = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    internal const int kCFNumberSInt32Type = 3;
    internal const int kCFNumberSInt64Type = 4;

    /// <summary>
    /// The framework's exported constants: the allocator and the run loop mode are pointer
    /// variables, read once; the callback tables are passed by address.
    /// </summary>
    private static readonly IntPtr library = NativeLibrary.Load(LibraryPath, typeof(CoreFoundationNative2).Assembly, null);
    internal static readonly IntPtr kCFAllocatorDefault = Marshal.ReadIntPtr(NativeLibrary.GetExport(library, "kCFAllocatorDefault"));
    internal static readonly IntPtr kCFRunLoopDefaultMode = Marshal.ReadIntPtr(NativeLibrary.GetExport(library, "kCFRunLoopDefaultMode"));
    internal static readonly IntPtr kCFTypeArrayCallBacks = NativeLibrary.GetExport(library, "kCFTypeArrayCallBacks");
    internal static readonly IntPtr kCFTypeDictionaryKeyCallBacks = NativeLibrary.GetExport(library, "kCFTypeDictionaryKeyCallBacks");
    internal static readonly IntPtr kCFTypeDictionaryValueCallBacks = NativeLibrary.GetExport(library, "kCFTypeDictionaryValueCallBacks");

    [DllImport(LibraryPath)]
    internal static extern NativeIndex CFGetTypeID(IntPtr cf);
    [DllImport(LibraryPath)]
    internal static extern NativeIndex CFArrayGetTypeID();
    [DllImport(LibraryPath)]
    internal static extern NativeIndex CFBooleanGetTypeID();
    [DllImport(LibraryPath)]
    internal static extern NativeIndex CFNumberGetTypeID();
    [DllImport(LibraryPath)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool CFBooleanGetValue(IntPtr boolean);
    [DllImport(LibraryPath)]
    internal static extern IntPtr CFArrayCreateMutable(IntPtr allocator, NativeIndex capacity, IntPtr callBacks);
    [DllImport(LibraryPath)]
    internal static extern void CFArrayAppendValue(IntPtr array, IntPtr value);
    [DllImport(LibraryPath)]
    internal static extern NativeIndex CFArrayGetCount(IntPtr array);
    [DllImport(LibraryPath)]
    internal static extern IntPtr CFArrayGetValueAtIndex(IntPtr array, NativeIndex index);
    [DllImport(LibraryPath)]
    internal static extern IntPtr CFDictionaryCreateMutable(IntPtr allocator, NativeIndex capacity, IntPtr keyCallBacks, IntPtr valueCallBacks);
    [DllImport(LibraryPath)]
    internal static extern void CFDictionarySetValue(IntPtr dictionary, IntPtr key, IntPtr value);
    [DllImport(LibraryPath)]
    internal static extern IntPtr CFDictionaryGetValue(IntPtr dictionary, IntPtr key);
    [DllImport(LibraryPath)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool CFDictionaryContainsKey(IntPtr dictionary, IntPtr key);
    [DllImport(LibraryPath)]
    internal static extern IntPtr CFNumberCreate(IntPtr allocator, IntPtr theType, IntPtr valuePtr);
    [DllImport(LibraryPath)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool CFNumberGetValue(IntPtr number, IntPtr theType, IntPtr valuePtr);
    [DllImport(LibraryPath)]
    internal static extern NativeIndex CFNumberGetByteSize(IntPtr number);
    [DllImport(LibraryPath)]
    internal static extern IntPtr CFRunLoopGetCurrent();

    internal static int GetInt32FromCFNumber(IntPtr number) {
        return (int)GetInt64FromCFNumber(number, kCFNumberSInt32Type);
    }

    internal static uint GetUInt32FromCFNumber(IntPtr number) {
        return unchecked((uint)GetInt32FromCFNumber(number));
    }

    internal static long GetInt64FromCFNumber(IntPtr number) {
        return GetInt64FromCFNumber(number, kCFNumberSInt64Type);
    }

    /// <summary>
    /// A zero or unreadable number gives 0.
    /// </summary>
    private static long GetInt64FromCFNumber(IntPtr number, int numberType) {
        if (number == IntPtr.Zero) return 0;
        IntPtr buffer = Marshal.AllocHGlobal(8);
        try {
            Marshal.WriteInt64(buffer, 0);
            if (!CFNumberGetValue(number, (IntPtr)numberType, buffer)) return 0;
            return numberType == kCFNumberSInt32Type ? Marshal.ReadInt32(buffer) : Marshal.ReadInt64(buffer);
        } finally {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
