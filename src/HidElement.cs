/*
 * Turns one HID element's property dictionary into typed accessors and builds a tree of child
 * elements from its nested "Elements" list. The constructor decides whether the element is an axis
 * or a multi-bit button usage. For those, it replaces an unusable logical range with one derived
 * from the report size, so LogicalMin and LogicalMax return the adjusted range. ToUnsignedValue
 * then turns negative raw readings into unsigned ones when that substitute range was applied. The
 * describe methods dump the whole tree as text, and CompareByUsage sorts by usage page and then
 * usage id.
 */
using System;
using System.Collections.Generic;
using Rewired.Utils;

internal sealed class HidElement {
    public const string ElementRefPtrKey = "ElementRefPtr";

    private Dictionary<string, object> _properties;
    private HidUsage _usage;
    private List<HidElement> _children;
    private IntPtr _elementRef;
    /// <summary>
    /// Together with _isPressureButton, this decides whether LogicalMin and LogicalMax read the
    /// dictionary or return _min and _max.
    /// </summary>
    private readonly bool _isAxis;
    private readonly bool _isPressureButton;
    private long _min;
    private long _max;
    /// <summary>
    /// True only when _ForceMinMax substituted a 0-based range; ToUnsignedValue shifts values only
    /// when it is set.
    /// </summary>
    private bool _rangeForced;
    /// <summary>
    /// Two to the power of the report size, e.g. 256 for an 8-bit field; stays 0 when the size is
    /// 0, or 32 or more.
    /// </summary>
    private int _unsignedMax;
    private uint _bitSize;

    public string UsageName { get { return _usage.Description; } }
    public uint Cookie {
        get {
            // A missing cookie reads as 0 instead of failing the cast.
            if (!_properties.ContainsKey("ElementCookie")) return 0u;
            return (uint)_properties["ElementCookie"];
        }
    }
    public HidUsage Usage { get { return _usage; } }
    public List<HidElement> Children { get { return _children; } }
    public string Name { get { return (string)_properties["Name"]; } }
    public bool HasNullState { get { return (bool)_properties["HasNullState"]; } }
    public bool HasPreferredState { get { return (bool)_properties["HasPreferredState"]; } }
    public bool IsArray { get { return (bool)_properties["IsArray"]; } }
    public bool IsRelative { get { return (bool)_properties["IsRelative"]; } }
    public bool IsWrapping { get { return (bool)_properties["IsWrapping"]; } }
    /// <summary>
    /// Plain elements read the dictionary directly; axes and pressure buttons use the range chosen
    /// by _ForceMinMax.
    /// </summary>
    public long LogicalMax { get { return (!_isAxis && !_isPressureButton) ? (long)_properties["Max"] : _max; } }
    public long LogicalMin { get { return (!_isAxis && !_isPressureButton) ? (long)_properties["Min"] : _min; } }
    public uint ReportSize { get { return (uint)_properties["ReportSize"]; } }
    public IntPtr ElementRef { get { return _elementRef; } }
    public bool IsAxis { get { return _isAxis; } }
    public bool IsPressureSensitive { get { return _isPressureButton; } }

    public HidElement(Dictionary<string, object> properties) {
        _properties = properties;
        uint usagePage = CollectionTools.GetDictionaryValueSafe<uint>(_properties, "UsagePage");
        uint usage = CollectionTools.GetDictionaryValueSafe<uint>(_properties, "Usage");

        // Usage page and usage id are narrowed to 16 bits here.
        _usage = new HidUsage((ushort)usagePage, (ushort)usage);

        if (properties.ContainsKey(ElementRefPtrKey)) {
            _elementRef = (IntPtr)properties[ElementRefPtrKey];
        }

        if (_properties.ContainsKey("Elements")) {
            List<object> children = (List<object>)_properties["Elements"];
            // Each nested dictionary becomes a child HidElement, so the whole subtree is built
            // recursively from this call.
            _children = CreateElements(children);
        } else {
            _children = new List<HidElement>();
        }

        // This must be set before _IsAxisOrPressureButton, because _IsPressureButton and _ForceMinMax
        // both read _bitSize.
        _bitSize = ReportSize;

        // Example: a ReportSize of 8 gives an _unsignedMax of 1 << 8 = 256.
        if (_bitSize > 0 && _bitSize < 32) {
            _unsignedMax = 1 << (int)_bitSize;
        }

        // The out parameter sets _isPressureButton before _ForceMinMax runs, while _isAxis is
        // still false. So for axes, LogicalMin/Max read the dictionary. For the other branch they
        // read _min/_max, which are still 0, and that forces the range.
        if (_IsAxisOrPressureButton((ushort)usagePage, (ushort)usage, out _isPressureButton)) {
            _ForceMinMax();
            // A usage that matched the axis check leaves _isPressureButton false and is marked as
            // an axis; a multi-bit button usage stays pressure-sensitive only.
            if (!_isPressureButton) {
                _isAxis = true;
            }
        }
    }

    public static List<HidElement> CreateElements(List<object> elements) {
        List<HidElement> newElements = new List<HidElement>();
        for (int i = 0; i < elements.Count; i++) {
            newElements.Add(new HidElement((Dictionary<string, object>)elements[i]));
        }
        return newElements;
    }

    public Dictionary<string, object> Properties { get { return _properties; } }

    public string Normalize(string value) {
        return value;
    }

    /// <summary>
    /// Only values from a forced range are shifted: with an 8-bit field, -1 becomes -1 + 256 = 255
    /// and -128 becomes 128. Non-negative values and elements that kept their own range pass
    /// through unchanged.
    /// </summary>
    public int ToUnsignedValue(int value) {
        if (_rangeForced && value < 0) {
            value += _unsignedMax;
        }
        return value;
    }

    public string DescribeWithIndent(string label, string indent) {
        string str = label + ":\n" +
        indent + "DDHidElement:\n" +
        indent + "usagePage = " + Usage.UsagePage + "\n" +
        indent + "usage = " + Usage.UsageName + "\n" +
        indent + "cookie = " + Cookie + "\n" +
        indent + "name = " + Name + "\n" +
        indent + "hasNullState = " + HasNullState + "\n" +
        indent + "hasPreferredState = " + HasPreferredState + "\n" +
        indent + "isArray = " + IsArray + "\n" +
        indent + "isRelative = " + IsRelative + "\n" +
        indent + "isWrapping = " + IsWrapping + "\n" +
        indent + "maxValue = " + LogicalMax + "\n" +
        indent + "minValue = " + LogicalMin + "\n" +
        indent + "elementRef = " + ElementRef + "\n" +
        indent + "bitSize = " + ReportSize + "\n" +
        indent + "unsignedMax = " + _unsignedMax + "\n";
        // Each child is labelled with its position and indented four spaces more than this
        // element, recursing to any depth.
        int index = 0;
        foreach (HidElement child in _children) {
            str += child.DescribeWithIndent(indent + "Child element [" + index + "]", indent + "    ");
            ++index;
        }
        return str;
    }

    public override string ToString() {
        string str = "DDHidElement:\n" +
        "usagePage = " + Usage.UsagePage + "\n" +
        "usage = " + Usage.UsageName + "\n" +
        "cookie = " + Cookie + "\n" +
        "name = " + Name + "\n" +
        "hasNullState = " + HasNullState + "\n" +
        "hasPreferredState = " + HasPreferredState + "\n" +
        "isArray = " + IsArray + "\n" +
        "isRelative = " + IsRelative + "\n" +
        "isWrapping = " + IsWrapping + "\n" +
        "maxValue = " + LogicalMax + "\n" +
        "minValue = " + LogicalMin + "\n" +
        "elementRef = " + ElementRef + "\n" +
        "bitSize = " + ReportSize + "\n" +
        "unsignedMax = " + _unsignedMax + "\n";
        // Children follow on their own lines without extra indentation, so nesting depth does not
        // show in this output.
        foreach (HidElement child in _children) {
            str += "\n";
            str += child.ToString();
        }
        return str;
    }

    private bool _IsAxisOrPressureButton(ushort usagePage, ushort usage, out bool isPressureButton) {
        isPressureButton = false;
        // Axis usages are checked first, so an element matching both checks is treated as an axis,
        // not as a pressure button.
        if (HidUsageMapper.IsAxisUsage(usagePage, usage)) {
            return true;
        }
        return _IsPressureButton(usagePage, usage, out isPressureButton);
    }

    private bool _IsPressureButton(ushort usagePage, ushort usage, out bool isButton) {
        isButton = false;
        // A field of zero or one bit holds at most on or off, so it never counts as a pressure
        // button.
        if (_bitSize <= 1u) {
            return false;
        }
        // Reads the usage stored on the instance; the parameters passed in are not used.
        isButton = HidUsageMapper.IsButtonUsage(Usage.UsagePage, Usage.UsageId);
        return isButton;
    }

    private void _ForceMinMax() {
        // The logical range is rejected when it is inverted or spans fewer than three values, e.g.
        // Min 0 and Max 1.
        if (LogicalMin > LogicalMax || LogicalMax - LogicalMin < 2L) {
            // Example: a 10-bit field gets 0..1023; sizes of 0 or 1, or of 32 and more, fall back
            // to 0..65535.
            if (_bitSize > 1u && _bitSize < 32u) {
                int num = 1 << (int)_bitSize;
                _min = 0L;
                _max = num - 1;
                _rangeForced = true;
            } else {
                _min = 0L;
                _max = 65535L;
                _rangeForced = true;
            }
        } else {
            // A usable range is copied so LogicalMin and LogicalMax keep returning it once the
            // element is flagged as an axis.
            _min = LogicalMin;
            _max = LogicalMax;
        }
    }

    /// <summary>
    /// Returns -1, 0 or 1, ordering by usage page and then usage id, so it can be passed to
    /// List.Sort as a Comparison.
    /// </summary>
    public static int CompareByUsage(HidElement a, HidElement b) {
        uint a_usagePage = a.Usage.UsagePage;
        uint a_usage = a.Usage.UsageId;
        uint b_usagePage = b.Usage.UsagePage;
        uint b_usage = b.Usage.UsageId;

        if (a_usagePage < b_usagePage) return -1;
        if (a_usagePage > b_usagePage) return 1;
        if (a_usage < b_usage) return -1;
        if (a_usage > b_usage) return 1;
        return 0;
    }
}
