/// <summary>
/// Models input elements read from HID reports. Each element keeps its report id, usage page,
/// usage, data index and bit size. Each subclass holds a raw CurrentValue that Clear resets to a
/// neutral value. HidAxisElement sign-extends signed fields, maps the exact neutral value to 0 and
/// scales the rest linearly into -65535..65535 (0..65535 for axis buttons). HidRawElement returns
/// CurrentValue unchanged, and HidHatSwitchElement turns its value into an angle in hundredths of a
/// degree, or -1 when the value is out of range.
/// </summary>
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
    /// <summary>
    /// Set only by ConfigureWrapping. Otherwise they stay zero and false, and the wrap loop in
    /// Value never runs.
    /// </summary>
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
            // The uint is cast to int, so raw values of 2^31 or more are already negative before
            // any wrapping.
            int value = (int)CurrentValue;

            // Wrap if needed
            if(IsSigned) {
                while(_wrapEnabled && value > _wrapThreshold) value += _wrapOffset;
            }

            // If value is neutral, return the center output
            if(value == CenterValue) return CenterOutput; // center position

            // Scales in float and truncates toward zero. For 0..255, raw 0 gives -65535 and raw
            // 255 gives 65535.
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

            // A minimum of 0 with negative maximums, both logical and physical, is treated as
            // unsigned.
            if(logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) {
                IsSigned = false;
            }

            // For 10 bits the range is 1024: unsigned gives 0..1023 with center 512, and signed
            // gives -512..511 with center 0. Sizes of 1 bit, or 0, or 32 and above fall back to
            // the 16-bit defaults below.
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
            // BitSize was already set by the base constructor, which runs before this body.
            ConfigureWrapping();

            // Uses the constructor's own arguments, not the fields that may have been replaced
            // above. -127..127 gives 1, and -128..127 gives 0.
            CenterValue = logicalMax + 1 + logicalMin;
        }


        // For an axis button, raw 0 maps to output 0 and the top of the range maps to 65535.
        if(isAxisButton) {
            LogicalMin = 0;
            CenterValue = 0;
            MinOutput = 0;
        }


        // Clear runs last, so CurrentValue starts at the final CenterValue.
        Clear();
    }

    public override void Clear() {
        // Set to neutral
        CurrentValue = (uint)CenterValue;
    }

    private static float ScaleValue(float val, float valMin, float valMax, float sclMin, float sclMax) {
        float scaled;
        float valRange = valMax - valMin;

        // A zero-width input range returns the lower output bound instead of dividing by zero.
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
            scaled = ((long)(val - valMin) * sclRange / valRange + sclMin);
        }

        return (int)scaled;
    }

    private void ConfigureWrapping() {

        // Bit sizes outside 1..31 leave wrapping off.
        if(BitSize <= 0 || BitSize >= 32) {
            return;
        }


        // For 8 bits, the range is 256, the threshold 127 and the offset -256, so raw 200 reads as
        // -56.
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

            // No wrapping, centering or scaling is applied.
            return value;
        }
    }

    /// <summary>
    /// All-zero arguments take the 16-bit unsigned fallback in the base constructor: logical range
    /// 0..0 and bit size 0. CenterValue becomes 32768, and Clear starts CurrentValue there.
    /// </summary>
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

            // The uint and the int are compared as long, so a negative LogicalMin still compares
            // correctly.
            if(CurrentValue < LogicalMin) {
                return -1;
            }
            if(CurrentValue > LogicalMax) {
                return -1;
            }

            // Each step is 4500 hundredths of a degree. With a range of 0..7 the step size is 1,
            // so raw 2 gives 9000, which is 90 degrees.
            angle = (int)(((long)CurrentValue - LogicalMin) / _stepSize * 4500);
            // A ninth position wraps around. With 0..8, raw 8 gives 36000, which becomes 0.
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

        // Neutral is just below the minimum, or just above the maximum when below would be
        // negative. 0..7 gives 8 and 1..8 gives 0, and both lie outside the range, so Value reads
        // -1.
        NeutralValue = logicalMin - 1;
        InvalidValue = -1;

        // Center value for discrete is bigger than the max
        if(NeutralValue < 0) {
            NeutralValue = logicalMax + 1;
        }

        // The step is the value count divided by 8, and never less than 1. 0..7 gives 1, 0..15
        // gives 2, and 0..3 gives 0, which is raised to 1.
        _stepSize = Rewired.Utils.MathTools.Clamp(valueCount / 8, 1, int.MaxValue);

        // Starting at the neutral value means Value reads -1 until a value arrives.
        Clear();
    }

    public override void Clear() {
        // Set to neutral
        CurrentValue = (uint)NeutralValue;
    }
}
