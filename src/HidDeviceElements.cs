/// <summary>
/// Sorts a device's elements into one X axis, one Y axis, further axes and hat switches. A
/// finalizer or Reset nulls the lists, so any member that reads them afterwards throws.
/// </summary>
internal sealed class HidDeviceElements {
    private HidElement xAxis; // X Axis

    private HidElement yAxis; // Y Axis

    private System.Collections.Generic.List<HidElement> otherAxes; // Other axes (non XY axis elements)

    private System.Collections.Generic.List<HidElement> povs; // POV Hats

    public HidDeviceElements() {
        xAxis = null;
        yAxis = null;
        otherAxes = new System.Collections.Generic.List<HidElement>();
        povs = new System.Collections.Generic.List<HidElement>();
    }

    ~HidDeviceElements() {
        Reset();
    }

    public void Reset() {
        xAxis = null;
        yAxis = null;
        otherAxes = null;
        povs = null;
    }

    public bool TryAddElement(HidElement element) {
        bool added = false;
        HidUsage usage = element.Usage;

        // Elements on pages that HidUsageMapper does not accept are turned away before any
        // sorting.
        ushort usagePage = usage.UsagePage; // Get usage page
        if (!HidUsageMapper.IsMappablePage(usagePage)) return false; // Unsupported usage page

        ushort usageId = usage.UsageId;
        added = false;
        // Axis elements always end up as axes and other elements only as hats, so a hat usage that
        // was classed as an axis is stored among the other axes.
        if (element.IsAxis) {
            if (usagePage == HidUsageMapper.GenericDesktopPage) {
                switch (usageId) {
                    case (ushort)HidUsageMapper.GenericDesktop.GenericDesktopUsage.X:
                        // Only the first X and first Y take these slots. A second X or Y, like any
                        // other axis, falls through to otherAxes.
                        if (xAxis == null) {
                            xAxis = element;
                            added = true;
                        }
                        break;
                    case (ushort)HidUsageMapper.GenericDesktop.GenericDesktopUsage.Y:
                        if (yAxis == null) {
                            yAxis = element;
                            added = true;
                        }
                        break;
                }
            }

            // Any axis not taken as X or Y lands here, so an axis element on a mappable page is
            // always accepted.
            if (!added) {
                otherAxes.Add(element);
                added = true;
            }

        } else {
            // An element that is neither an axis nor a hat switch is rejected and TryAddElement
            // returns false.
            if (HidUsageMapper.IsHatSwitchUsage(usagePage, usageId)) {
                // POV hat
                povs.Add(element);
                added = true;
            }
        }

        return added;
    }

    /// <summary>
    /// Builds a fresh list in a fixed order: X, then Y, then the other axes, then hats. Callers may
    /// rely on this order, for example to match the Describe output.
    /// </summary>
    public System.Collections.Generic.List<HidElement> GetAllElements() {
        int i;
        System.Collections.Generic.List<HidElement> elements = new System.Collections.Generic.List<HidElement>();

        // X Axis element
        if (xAxis != null) {
            elements.Add(xAxis);
        }

        // Y Axis element
        if (yAxis != null) {
            elements.Add(yAxis);
        }

        // Other axis elements
        for (i = 0; i < otherAxes.Count; ++i) {
            elements.Add(otherAxes[i]);
        }

        // POV Hats
        for (i = 0; i < povs.Count; ++i) {
            elements.Add(povs[i]);
        }

        return elements;
    }

    /// <summary>
    /// XAxis
    /// </summary>
    public HidElement XAxis {
        get {
            return xAxis;
        }
    }

    /// <summary>
    /// YAxis
    /// </summary>
    public HidElement YAxis {
        get {
            return yAxis;
        }
    }

    public int OtherAxisCount {
        get {
            return otherAxes.Count;
        }
    }

    /// <summary>
    /// No bounds check is done here, so the index must lie in 0 to OtherAxisCount - 1 or the list
    /// throws.
    /// </summary>
    public HidElement GetOtherAxis(int index) {
        return otherAxes[index];
    }

    /// <summary>
    /// Count of all axes (XAxis, YAxis, and OtherAxes).
    /// </summary>
    public int AxisCount {
        get {
            return otherAxes.Count + (xAxis == null ? 0 : 1) + (yAxis == null ? 0 : 1);
        }
    }

    public int PovCount {
        get {
            return povs.Count;
        }
    }

    /// <summary>
    /// The index must lie in 0 to PovCount - 1.
    /// </summary>
    public HidElement GetPov(int index) {
        return povs[index];
    }

    public bool HasElements {
        get {
            if (xAxis != null || yAxis != null || otherAxes.Count > 0 || povs.Count > 0) return true;
            return false;  // Nothing valid
        }
    }

    public string Describe() {
        string result = "";

        if (xAxis != null) {
            result = result + "    X Axis:\n        usagePage = " + xAxis.Usage.UsagePage + " (0x" + xAxis.Usage.UsagePage.ToString("x") + ")\n        usage = " + xAxis.Usage.UsageId + " (0x" + xAxis.Usage.UsageId.ToString("x") + ")\n";
        }
        if (yAxis != null) {
            result = result + "    Y Axis:\n        usagePage = " + yAxis.Usage.UsagePage + " (0x" + yAxis.Usage.UsagePage.ToString("x") + ")\n        usage = " + yAxis.Usage.UsageId + " (0x" + yAxis.Usage.UsageId.ToString("x") + ")\n";
        }
        for (int i = 0; i < otherAxes.Count; i++) {
            HidElement element = otherAxes[i];
            if (element == null) continue;
            result = result + "    Other Axis " + i + ":\n        usagePage = " + element.Usage.UsagePage + " (0x" + element.Usage.UsagePage.ToString("x") + ")\n        usage = " + element.Usage.UsageId + " (0x" + element.Usage.UsageId.ToString("x") + ")\n";
        }
        for (int i = 0; i < povs.Count; i++) {
            HidElement element = povs[i];
            if (element == null) continue;
            result = result + "    POV " + i + ":\n        usagePage = " + element.Usage.UsagePage + " (0x" + element.Usage.UsagePage.ToString("x") + ")\n        usage = " + element.Usage.UsageId + " (0x" + element.Usage.UsageId.ToString("x") + ")\n";
        }
        return result;
    }
}
