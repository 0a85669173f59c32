/// <summary>
/// Wraps a macOS HID device as a stick-based joystick. It groups the device's elements into sticks
/// (axes and POV hats) and a button list, and turns raw HID values into scaled axis, POV and button
/// values for an element-change listener. Construction goes through TryCreate: it builds the
/// top-level joystick collections, processes the one chosen by the logical device index, sorts the
/// buttons and registers every kept element with the device. Values arrive either in bulk through
/// UpdateValueOfAllElements or per cookie through the SessionChanged queue handler. Force feedback
/// is set up once, after the elements, and only Xbox 360 driver classes get a vibration controller.
/// </summary>
internal sealed class OsxJoystick : HidDevice2, System.IDisposable, IControllerDeviceInfo, JoystickEventSource {
    private System.Collections.Generic.List<HidDeviceElements> sticks;
    private System.Collections.Generic.List<HidElement> buttons;
    private System.Collections.Generic.List<System.Collections.Generic.List<HidElement>> collections;
    private IElementChangeListener elementChangeListener;
    private IUpdatableResource vibrationDevice;
    private bool isDisposed;
    private OsxJoystick(HidDevice hidDevice) : base(hidDevice) {
        // Any failure in the element setup is logged, and the partly built object is disposed so
        // that the SessionChanged subscription is removed before the exception is rethrown;
        // TryCreate turns the rethrow into a null result.
        try {
            buttons = new System.Collections.Generic.List<HidElement>();
            sticks = new System.Collections.Generic.List<HidDeviceElements>();
            collections = new System.Collections.Generic.List<System.Collections.Generic.List<HidElement>>();
            BuildCollections();
            var collectionCount = collections.Count;
            if (collectionCount == 0) throw new System.Exception();
            // The logical device index selects one top-level joystick collection, so index 1 needs
            // at least two such collections.
            if (HidDevice.LogicalDeviceIndex >= collectionCount) throw new System.ArgumentOutOfRangeException("logicalDeviceNumber");
            ProcessElements(collections[HidDevice.LogicalDeviceIndex]);
            // Buttons are sorted by usage before the override list is built, so the button indices
            // reported to the listener follow usage order, not descriptor order.
            buttons.Sort(HidElement.CompareByUsage);
            HidDevice.SetElementOverride(CollectAllElements());
            HidDevice.SessionChanged += OnSessionChanged;
        } catch {
            Rewired.Logger.LogWarning("Error creating HID joystick!");
            Dispose();
            throw;
        }
        // No listener is attached yet; one must be set through SetElementChangedDelegate before
        // values are pushed, because every update path calls it without checking.
        elementChangeListener = null;
        InitializeForceFeedback();
    }
    public int CollectionCount { get { return collections.Count; } }
    public System.Collections.Generic.List<HidElement> Buttons { get { return buttons; } }
    public int StickCount { get { return sticks.Count; } }
    public HidDeviceElements GetStick(int index) {
        if (index < 0 || index >= sticks.Count) return null;
        return sticks[index];
    }
    public void OnRawInput(HidValueQueue queue) { }
    /// <summary>
    /// Each top-level element whose Generic Desktop usage counts as a joystick becomes its own
    /// single-element collection, and ProcessElements later walks its children. A device with no
    /// elements still gets one empty collection, so the constructor passes its count check,
    /// IsEnabled ends up false and TryCreate disposes the object.
    /// </summary>
    private void BuildCollections() {
        var elements = HidDevice.Elements;
        if (elements.Count == 0) {
            collections.Add(elements);
            return;
        }
        for (int i = 0; i < elements.Count; i++) {
            var element = elements[i];
            uint usagePage = element.Usage.UsagePage;
            uint usage = element.Usage.UsageId;
            if (usagePage == HidUsageMapper.GenericDesktopPage && HidUsageMapper.GenericDesktop.IsJoystick((ushort)usage))
                collections.Add(new System.Collections.Generic.List<HidElement> { element });
        }
    }
    /// <summary>
    /// Recurses into every element with children, and each call keeps its own stick. A nested
    /// collection that holds axes or hats therefore becomes a separate stick, added after any
    /// sticks found deeper inside it. Leaves that the stick does not take are kept only when their
    /// usage counts as a button.
    /// </summary>
    private void ProcessElements(System.Collections.Generic.List<HidElement> elements) {
        HidDeviceElements stick = new HidDeviceElements();
        bool hasStickElements = false;
        for (int i = 0; i < elements.Count; i++) {
            var element = elements[i];
            uint usagePage = element.Usage.UsagePage;
            uint usage = element.Usage.UsageId;
            var children = element.Children;
            if (children.Count > 0) {
                ProcessElements(children);
                continue;
            }
            // Leaf elements with Generic Desktop usage 1 (pointer) are skipped.
            if (usagePage == HidUsageMapper.GenericDesktopPage && usage == (uint)HidUsageMapper.GenericDesktop.GenericDesktopUsage.Pointer) continue;
            if (stick.TryAddElement(element)) {
                hasStickElements = true;
                continue;
            }
            if (!HidUsageMapper.IsButtonUsage((ushort)usagePage, (ushort)usage)) continue;
            buttons.Add(element);
        }
        // A stick is kept only if at least one element went into it, so collections holding only
        // buttons add no empty stick.
        if (hasStickElements) sticks.Add(stick);
    }
    /// <summary>
    /// Every failure path sets isError instead of throwing, so a device without working force
    /// feedback still becomes a usable joystick, just without vibration.
    /// </summary>
    private void InitializeForceFeedback() {
        FFDeviceCapabilities deviceInfo = default;
        var isError = false;
        System.IntPtr ffDeviceRef = System.IntPtr.Zero;
        try {
            if (ForceFeedbackNative.FFIsForceFeedback(HidDevice.DeviceId) != 0) return; // not a force feedback device
            if (ForceFeedbackNative.FFCreateDevice(HidDevice.DeviceId, ref ffDeviceRef) != 0) throw new System.Exception();
            if (ffDeviceRef == System.IntPtr.Zero) throw new System.Exception("ffDeviceRef was null!");
            if (ForceFeedbackNative.FFDeviceGetForceFeedbackCapabilities(ffDeviceRef, out deviceInfo) != 0) throw new System.Exception();
            // Only Xbox 360 driver classes get a vibration controller. Any other force feedback
            // device leaves vibrationDevice null, is marked as an error and has its device
            // reference released below.
            if (IoKitService.IOObjectConformsTo(HidDevice.DeviceId, "Xbox360ControllerClass") || IoKitService.IOObjectConformsTo(HidDevice.DeviceId, "Wireless360Controller")) {
                if (deviceInfo.Axes == 0) {
                    Rewired.Logger.LogWarning("Detected a force-feedback capable XBox-compatible gamepad with an invalid motor count. Vibration will be disabled. Make you have installed the latest version of 360Controller driver.");
                } else {
                    vibrationDevice = new HidVibrationController(ffDeviceRef, deviceInfo);
                }
            }
            if (vibrationDevice == null) isError = true;
        } catch (System.Exception) {
            isError = true;
        }
        // On error the native reference is released, unless a vibration controller exists. In that
        // case only the controller is disposed.
        if (!isError) return;
        if (vibrationDevice != null) {
            vibrationDevice.Dispose();
            vibrationDevice = null;
            return;
        }
        if (ffDeviceRef != System.IntPtr.Zero) { try { ForceFeedbackNative.FFReleaseDevice(ffDeviceRef); } catch {} finally { ffDeviceRef = System.IntPtr.Zero; } }
    }
    /// <summary>
    /// Maps the element's logical range linearly onto the output range. Bipolar axes use
    /// MinAxisValue to MaxAxisValue. Pressure-sensitive buttons use CenterAxisValue to
    /// MaxAxisValue, so released sits at the center value. For example, with logical 0..255 and an
    /// output range of -100..100, a raw 255 gives 255*200/255-100 = 100, and a raw 0 gives -100.
    /// </summary>
    private int ScaleAxisValue(HidElement element, int value, bool unsignedRange) {
        int min, max;
        value = element.ToUnsignedValue(value);
        if (!unsignedRange) {
            min = StickLimits.MinAxisValue;
            max = StickLimits.MaxAxisValue;
        } else {
            min = StickLimits.CenterAxisValue;
            max = StickLimits.MaxAxisValue;
        }
        long logicalRange = element.LogicalMax - element.LogicalMin;
        int outputRange = max - min;
        return (int)((value - element.LogicalMin) * outputRange / logicalRange) + min;
    }
    /// <summary>
    /// Splits 36000 evenly over the hat's positions. With logical 0..7 each step is 36000/8 = 4500,
    /// so value 3 gives 13500. Values outside the logical range, which hats commonly report when
    /// centered, give -1.
    /// </summary>
    private int ScalePovValue(HidElement element, int value) {
        var min = (int)element.LogicalMin;
        var max = (int)element.LogicalMax;
        if (value < min || value > max) return -1;
        return (36000 / ((max - min) + 1)) * (value - min);
    }
    /// <summary>
    /// Matches the X axis of each stick against the cookie and returns the first hit. The Y,
    /// other-axis and POV finders below follow the same pattern. On a miss the outs are zero and
    /// null.
    /// </summary>
    private bool TryFindXAxis(out int stickIndex, out HidElement element, uint cookie) {
        HidElement axis;
        stickIndex = 0; element = null;
        for (int i = 0; i < sticks.Count; i++) {
            axis = sticks[i].XAxis;
            if (axis != null && axis.Cookie == cookie) {
                stickIndex = i;
                element = axis;
                return true;
            }
        }
        return false;
    }
    private bool TryFindYAxis(out int stickIndex, out HidElement element, uint cookie) {
        stickIndex = 0;
        for (int i = 0; i < sticks.Count; i++) {
            var axis = sticks[i].YAxis;
            if (axis != null && axis.Cookie == cookie) {
                stickIndex = i;
                element = axis;
                return true;
            }
        }
        element = null;
        return false;
    }
    private bool TryFindOtherAxis(out int stickIndex, out int axisIndex, out HidElement element, uint cookie) {
        stickIndex = 0;
        axisIndex = 0;
        for (int i = 0; i < sticks.Count; i++) {
            var stick = sticks[i];
            for (int j = 0; j < stick.OtherAxisCount; j++) {
                var axis = stick.GetOtherAxis(j);
                if (axis != null && axis.Cookie == cookie) {
                    stickIndex = i;
                    axisIndex = j;
                    element = axis;
                    return true;
                }
            }
        }
        element = null;
        return false;
    }
    private bool TryFindPov(out int stickIndex, out int povIndex, out HidElement element, uint cookie) {
        stickIndex = 0;
        povIndex = 0;
        element = null;
        for (int i = 0; i < sticks.Count; i++) {
            var stick = sticks[i];
            for (int j = 0; j < stick.PovCount; j++) {
                var pov = stick.GetPov(j);
                if (pov != null && pov.Cookie == cookie) {
                    stickIndex = i;
                    povIndex = j;
                    element = pov;
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Elements are listed stick by stick, then the sorted buttons, and this list becomes the
    /// device's element override.
    /// </summary>
    private System.Collections.Generic.List<HidElement> CollectAllElements() {
        var elements = new System.Collections.Generic.List<HidElement>();
        for (int i = 0; i < sticks.Count; i++) elements.AddRange(sticks[i].GetAllElements());
        elements.AddRange(buttons);
        return elements;
    }
    /// <summary>
    /// Builds a multi-line report of the device, each stick and each button's usage page, usage
    /// (decimal and hex) and cookie.
    /// </summary>
    private string Describe() {
        int i;
        var text = HidDevice != null ? HidDevice.DescribeDevice() : string.Empty;
        text += "Stick Count = " + StickCount + "\n";
        for (i = 0; i < sticks.Count; i++) text += "Stick " + i + ":\n" + sticks[i].Describe();
        text += "Button Count = " + ButtonCount + "\n";
        for (i = 0; i < buttons.Count; i++) text += "Button " + i + "\n" + "    usagePage = " + buttons[i].Usage.UsagePage + " (0x" + buttons[i].Usage.UsagePage.ToString("x") + ")\n" + "    usage = " + buttons[i].Usage.UsageId + " (0x" + buttons[i].Usage.UsageId.ToString("x") + ")\n" + "    cookie = " + buttons[i].Cookie + "\n";
        return text;
    }
    /// <summary>
    /// Besides the base check and disposal, a joystick counts as enabled only if some stick has
    /// elements or some button exists. TryCreate relies on this to reject devices that produced
    /// nothing usable.
    /// </summary>
    public override bool IsEnabled {
        get {
            int i;
            if (!base.IsEnabled) return false;
            if (isDisposed) return false;
            if (sticks != null) {
                for (i = 0; i < sticks.Count; i++)
                    if (sticks[i] != null && sticks[i].HasElements) return true;
            }
            if (buttons != null) {
                for (i = 0; i < buttons.Count; i++)
                    if (buttons[i] != null) return true;
            }
            return false;
        }
    }
    /// <summary>
    /// Beyond the base match, the other device must also be an OsxJoystick with the same stick
    /// count.
    /// </summary>
    public override bool Matches(HidDevice2 other, bool strict) {
        if (!base.Matches(other, strict)) return false;
        var otherJoystick = other as OsxJoystick;
        if (otherJoystick == null) return false;
        if (StickCount != otherJoystick.StickCount) return false;
        return true;
    }
    public override void SetElementChangedDelegate(IElementChangeListener listener) { elementChangeListener = listener; }
    /// <summary>
    /// Reads the current value of every element and pushes it to the listener: buttons first (as
    /// raw values, unlike the queue path), then each stick's X, Y, other axes and hats.
    /// </summary>
    public override void UpdateValueOfAllElements() {
        int stickIndex;
        HidDeviceElements stick;
        for (int buttonIndex = 0; buttonIndex < buttons.Count; buttonIndex++) {
            var buttonValue = HidDevice.GetElementValue(buttons[buttonIndex]);
            elementChangeListener.ElementValueChanged_Button(this, buttonIndex, buttonValue);
        }
        for (stickIndex = 0; stickIndex < sticks.Count; stickIndex++) {
            stick = sticks[stickIndex];
            if (stick.XAxis != null) {
                var xAxis = stick.XAxis;
                elementChangeListener.ElementValueChanged_XAxis(this, stickIndex, ScaleAxisValue(xAxis, HidDevice.GetElementValue(xAxis), false));
            }
            if (stick.YAxis != null) {
                var yAxis = stick.YAxis;
                elementChangeListener.ElementValueChanged_YAxis(this, stickIndex, ScaleAxisValue(yAxis, HidDevice.GetElementValue(yAxis), false));
            }
            for (int axisIndex = 0; axisIndex < stick.OtherAxisCount; axisIndex++) {
                var axis = stick.GetOtherAxis(axisIndex);
                elementChangeListener.ElementValueChanged_OtherAxis(this, stickIndex, axisIndex, ScaleAxisValue(axis, HidDevice.GetElementValue(axis), false));
            }
            for (int povIndex = 0; povIndex < stick.PovCount; povIndex++) {
                var pov = stick.GetPov(povIndex);
                int povValue = ScalePovValue(pov, HidDevice.GetElementValue(pov));
                elementChangeListener.ElementValueChanged_Pov(this, stickIndex, povIndex, povValue);
            }
        }
    }
    public override bool IsButtonPressureSensitive(int index) {
        if (index < 0 || index >= ButtonCount) return false;
        return Buttons[index].IsPressureSensitive;
    }
    /// <summary>
    /// The vibration controller is updated after the base update on each loop.
    /// </summary>
    public override void Update(Rewired.UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        if (vibrationDevice != null) vibrationDevice.Update();
    }
    public override JoystickKind Kind => JoystickKind.StickBased;
    public override Rewired.InputSource Source => Rewired.InputSource.OSX;
    public override int ButtonCount => buttons.Count;
    /// <summary>
    /// Sums per-stick axis counts, skipping null sticks. PovCount below does the same for hats.
    /// </summary>
    public override int AxisCount {
        get {
            int i;
            int count = 0;
            for (i = 0; i < StickCount; i++) {
                var stick = sticks[i];
                if (stick == null) continue;
                count += stick.AxisCount;
            }
            return count;
        }
    }
    public override int PovCount {
        get {
            int count = 0;
            for (int i = 0; i < StickCount; i++) {
                var stick = sticks[i];
                if (stick == null) continue;
                count += stick.PovCount;
            }
            return count;
        }
    }
    /// <summary>
    /// The motor count comes from the controller's actuators even when it does not support setting
    /// vibration.
    /// </summary>
    public override int VibrationMotorCount { get { return vibrationDevice == null ? 0 : vibrationDevice.ActuatorCount; } }
    /// <summary>
    /// Vibration calls are forwarded only when the controller implements IForceFeedbackDevice.
    /// Otherwise SetVibration and StopVibration do nothing.
    /// </summary>
    public override bool SupportsVibration { get { return vibrationDevice is IForceFeedbackDevice; } }
    public override void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors) { if (!SupportsVibration) return; (vibrationDevice as IForceFeedbackDevice).SetVibration(motorIndex, motorLevel, stopOtherMotors); }
    public override void StopVibration() { if (!SupportsVibration) return; (vibrationDevice as IForceFeedbackDevice).StopVibration(); }
    /// <summary>
    /// Drains the value queue, resolving each cookie in a fixed order: X axis, Y axis, other axes,
    /// hats, then buttons. The first match wins, and a value whose cookie matches nothing is
    /// dropped. Every value read is released, whether or not it matched.
    /// </summary>
    private void OnSessionChanged(HidValueQueue queue) {
        if (queue == null) return;
        HidValue value = default(HidValue);
        while (queue.TryReadValue(ref value)) {
            uint cookie = value.Cookie;
            int rawValue = value.IntegerValue;
            int stickIndex, elementIndex;
            HidElement element;
            if (TryFindXAxis(out stickIndex, out element, cookie)) {
                var xValue = ScaleAxisValue(element, rawValue, false);
                elementChangeListener.ElementValueChanged_XAxis(this, stickIndex, xValue);
            } else if (TryFindYAxis(out stickIndex, out element, cookie)) {
                var yValue = ScaleAxisValue(element, rawValue, false);
                elementChangeListener.ElementValueChanged_YAxis(this, stickIndex, yValue);
            } else if (TryFindOtherAxis(out stickIndex, out elementIndex, out element, cookie)) {
                var axisValue = ScaleAxisValue(element, rawValue, false);
                elementChangeListener.ElementValueChanged_OtherAxis(this, stickIndex, elementIndex, axisValue);
            } else if (TryFindPov(out stickIndex, out elementIndex, out element, cookie)) {
                var povValue = ScalePovValue(element, rawValue);
                elementChangeListener.ElementValueChanged_Pov(this, stickIndex, elementIndex, povValue);
            } else {
                var found = false;
                HidElement button = null;
                int buttonIndex;
                // A linear search gives the button's index in the sorted list, which is the index
                // the listener receives.
                for (buttonIndex = 0; buttonIndex < buttons.Count; buttonIndex++) {
                    button = buttons[buttonIndex];
                    if (cookie != button.Cookie) continue;
                    found = true;
                    break;
                }
                if (found) {
                    // Pressure-sensitive buttons are scaled into the center-to-max range. Other
                    // buttons report 1 for any positive raw value and 0 otherwise.
                    if (button.IsPressureSensitive) elementChangeListener.ElementValueChanged_Button(this, buttonIndex, ScaleAxisValue(button, rawValue, true));
                    else elementChangeListener.ElementValueChanged_Button(this, buttonIndex, rawValue > 0 ? 1 : 0);
                }
            }
            value.Release();
        }
    }
    /// <summary>
    /// The finalizer passes false, so only base cleanup runs there. The event handler, lists and
    /// vibration controller are handled only on an explicit Dispose.
    /// </summary>
    ~OsxJoystick() { Dispose(false); }
    protected override void Dispose(bool disposing) {
        // The isDisposed guard makes repeated calls harmless. Clearing the lists here is why
        // IsEnabled checks for null before reading them.
        if (isDisposed) return;
        if (disposing) {
            if (HidDevice != null) HidDevice.SessionChanged -= OnSessionChanged;
            collections = null;
            sticks = null;
            buttons = null;
            if (vibrationDevice != null) vibrationDevice.Dispose();
        }
        isDisposed = true;
        base.Dispose(disposing);
    }
    /// <summary>
    /// Returns null for a null device, for any exception during construction, and for a device that
    /// ends up not enabled. That last case is disposed before returning.
    /// </summary>
    public static OsxJoystick TryCreate(HidDevice hidDevice) {
        if (hidDevice == null) return null;
        try {
            var joystick = new OsxJoystick(hidDevice);
            if (joystick.IsEnabled) {
                return joystick;
            } else {
                joystick.Dispose();
                return null;
            }
        } catch { return null; }
    }
}
