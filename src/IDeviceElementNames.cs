/*
 * Presents a HID device and its driver as an axis-based Rewired joystick. The constructor attaches
 * the driver, sizes every element array from the driver's counts, and only then subscribes to the
 * device's input event. Each input report copies the driver's raw button, axis and hat values into
 * this object's own state. The getters read that state under the same locks the copy steps take.
 * Per-frame Update and UpdateFinished calls pick the active update loop for buttons and clear
 * their per-frame flags.
 */
using System;
using Rewired;
using Rewired.Utils;
using Rewired.HID;
using Rewired.HID.Drivers;

internal sealed class IDeviceElementNames : HidDevice2, IDisposable, IControllerDeviceInfo, JoystickEventSource {
	private IElementChangeListener elementChangeListener;
	private ButtonLoopSet buttonLoopSet;
	private HidAxisElement[] axes;
	private HidHatSwitchElement[] hats;
	private int[] hatValues;
	private HIDAccelerometer[] accelerometers;
	private HIDGyroscope[] gyroscopes;
	private HIDTouchpad[] touchpads;
	private int buttonCount;
	private int axisCount;
	private int hatCount;
	private int accelerometerCount;
	private int gyroscopeCount;
	private int touchpadCount;
	private bool isDisposed;

	/// <summary>
	/// Initialize must run before the InputReceived subscription, because OnDeviceUpdated uses the
	/// arrays it builds. On any failure the object is disposed and the exception is rethrown, so a
	/// half-built device stays disabled.
	/// </summary>
	private IDeviceElementNames(HidDevice hidDevice, HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler) : base(hidDevice) {
		try {
			if (driver == null) {
				throw new ArgumentNullException("driver");
			}
			hidDevice.AttachDriver(hidOutputReportHandler, driver);
			Initialize();
			hidDevice.InputReceived += new Action(OnDeviceUpdated);
		} catch {
			Rewired.Logger.LogWarning("Error creating Custom HID joystick!");
			Dispose();
			throw;
		}
	}

	public bool[] ButtonStates {
		get {
			return buttonLoopSet.Current.effectiveValue;
		}
	}

	public int[] HatValues {
		get {
			return hatValues;
		}
	}

	public bool HasMotionSensors {
		get {
			return accelerometerCount > 0 || gyroscopeCount > 0;
		}
	}

	/// <summary>
	/// Out-of-range indexes give false instead of throwing. The lock matches the one UpdateButtons
	/// holds while writing, so a read never sees a set half-written.
	/// </summary>
	public bool GetButton(int index) {
		if (index < 0 || index >= buttonCount) {
			return false;
		}
		lock (buttonLoopSet) {
			return buttonLoopSet.Current.effectiveValue[index];
		}
	}

	/// <summary>
	/// The value is scaled by NormalizeAxisValue; GetAxisRawValue returns the same element value
	/// unscaled.
	/// </summary>
	public float GetAxisValue(int index) {
		if (index < 0 || index >= axisCount) {
			return 0f;
		}
		lock (axes) {
			return NormalizeAxisValue(axes[index].Value);
		}
	}

	public float GetAxisRawValue(int index) {
		if (index < 0 || index >= axisCount) {
			return 0f;
		}
		lock (axes) {
			return axes[index].Value;
		}
	}

	/// <summary>
	/// -1 is returned for an out-of-range index, the same value Initialize stores for every hat
	/// before any report arrives.
	/// </summary>
	public int GetHatValue(int index) {
		if (index < 0 || index >= hatCount) {
			return -1;
		}
		lock (hatValues) {
			return hatValues[index];
		}
	}

	/// <summary>
	/// Turns false as soon as Dispose has run, even while the base still reports the device as
	/// enabled.
	/// </summary>
	public override bool IsEnabled {
		get {
			return base.IsEnabled && !isDisposed;
		}
	}

	/// <summary>
	/// Besides the base check, the other device must also be of this type.
	/// </summary>
	public override bool Matches(HidDevice2 other, bool strict) {
		if (!base.Matches(other, strict)) {
			return false;
		}
		IDeviceElementNames device = other as IDeviceElementNames;
		if (device == null) {
			return false;
		}
		return true;
	}

	public override void SetElementChangedDelegate(IElementChangeListener listener) {
		elementChangeListener = listener;
	}

	/// <summary>
	/// Returns false for every index, in range or not.
	/// </summary>
	public override bool IsButtonPressureSensitive(int index) {
		if (index < 0 || index >= buttonCount) {
			return false;
		}
		return false;
	}

	/// <summary>
	/// The button set switches to the given loop's values before any read in that loop. Only
	/// gyroscopes are updated here, while accelerometers and touchpads are not.
	/// </summary>
	public override void Update(UpdateLoopType updateLoop) {
		base.Update(updateLoop);
		lock (buttonLoopSet) {
			buttonLoopSet.SetUpdateLoop(updateLoop);
		}
		for (int i = 0; i < gyroscopeCount; i++) {
			gyroscopes[i].Update(updateLoop);
		}
	}

	/// <summary>
	/// Clears the current loop's was-true flags once the frame's reads are done.
	/// </summary>
	public override void UpdateFinished() {
		base.UpdateFinished();
		lock (buttonLoopSet) {
			buttonLoopSet.Current.ClearWasTrueThisFrame();
		}
	}

	public override JoystickKind Kind {
		get {
			return JoystickKind.AxisBased;
		}
	}

	public override InputSource Source {
		get {
			return (InputSource)49;
		}
	}

	public override int AxisCount {
		get {
			return axisCount;
		}
	}

	public override int ButtonCount {
		get {
			return buttonCount;
		}
	}

	public override int PovCount {
		get {
			return hatCount;
		}
	}

	public override bool SupportsVibration {
		get {
			return HidDevice.Driver.VibrationMotorCount > 0;
		}
	}

	public override int VibrationMotorCount {
		get {
			return HidDevice.Driver.VibrationMotorCount;
		}
	}

	public override void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors) {
		HidDevice.Driver.SetVibration(motorIndex, motorLevel, stopOtherMotors);
	}

	public override void StopVibration() {
		HidDevice.Driver.StopVibration();
	}

	/// <summary>
	/// Pulls the driver's current values at once rather than waiting for the next input event.
	/// </summary>
	public override void UpdateValueOfAllElements() {
		OnDeviceUpdated();
	}

	/// <summary>
	/// The inspector shows this as the axis's live reading, -1 to 1 with two decimals.
	/// </summary>
	public string GetAxisValueText(int index) {
		return GetAxisValue(index).ToString("0.00");
	}

	public string GetAxisUsageName(int index) {
		if (index < 0 || index >= axisCount) {
			return string.Empty;
		}
		return HidUsage.Create(axes[index].UsagePage, axes[index].Usage).UsageName;
	}

	/// <summary>
	/// The inspector shows this as the hat's live angle in hundredths of a degree, -1 when centred.
	/// </summary>
	public string GetHatValueText(int index) {
		return GetHatValue(index).ToString();
	}

	/// <summary>
	/// Zero maps straight to 0. Otherwise the magnitude is divided by 65535 and the sign is
	/// restored, then the result is clamped. So 32768 gives about 0.50, -65535 gives -1, and 100000
	/// clamps to 1.
	/// </summary>
	private float NormalizeAxisValue(int value) {
		if (value == 0) {
			return 0f;
		}
		return MathTools.Clamp(MathTools.Abs(value) / 65535f * MathTools.Sign(value), -1f, 1f);
	}

	/// <summary>
	/// Counts come from the driver, so every later loop is bounded by them. The motion sensor and
	/// touchpad arrays are the driver's own arrays, not copies made here.
	/// </summary>
	private void Initialize() {
		buttonCount = HidDevice.Driver.ButtonCount;
		axisCount = HidDevice.Driver.AxisCount;
		hatCount = HidDevice.Driver.HatCount;
		accelerometerCount = HidDevice.Driver.AccelerometerCount;
		gyroscopeCount = HidDevice.Driver.GyroscopeCount;
		touchpadCount = HidDevice.Driver.TouchpadCount;
		buttonLoopSet = new ButtonLoopSet(ReInput.configVars.updateLoop, buttonCount);
		axes = new HidAxisElement[axisCount];
		hats = new HidHatSwitchElement[hatCount];
		hatValues = new int[hatCount];
		// Hats start at -1 so GetHatValue has a defined value before the first report.
		ArrayTools.Fill<int>(hatValues, -1);
		accelerometers = HidDevice.Driver.accelerometers;
		gyroscopes = HidDevice.Driver.gyroscopes;
		touchpads = HidDevice.Driver.touchpads;
		for (int i = 0; i < axisCount; i++) {
			axes[i] = CreateAxisElement(HidDevice.Driver.axes[i]);
		}
		for (int i = 0; i < hatCount; i++) {
			hats[i] = CreateHatElement(HidDevice.Driver.hats[i]);
		}
	}

	private void UpdateButtons() {
		if (buttonCount == 0) {
			return;
		}
		lock (buttonLoopSet) {
			HIDButton[] buttons = HidDevice.Driver.buttons;
			for (int i = 0; i < buttonCount; i++) {
				// The driver's timestamp goes with each raw value, so the loop set can track when
				// each button changed.
				buttonLoopSet.SetValue(i, buttons[i].rawValue, buttons[i].timestamp);
			}
		}
	}

	private void UpdateHats() {
		if (hatCount == 0) {
			return;
		}
		lock (hatValues) {
			for (int i = 0; i < hatCount; i++) {
				// Setting CurrentValue on the element makes it convert the raw report value; the
				// converted Value is then cached in hatValues for the getters.
				hats[i].CurrentValue = (uint)HidDevice.Driver.hats[i].rawValue;
				hatValues[i] = hats[i].Value;
			}
		}
	}

	private void UpdateAxes() {
		if (axisCount == 0) {
			return;
		}
		lock (axes) {
			for (int i = 0; i < axisCount; i++) {
				axes[i].CurrentValue = (uint)HidDevice.Driver.axes[i].rawValue;
			}
		}
	}

	private HidAxisElement CreateAxisElement(HIDAxis axis) {
		if (axis == null) {
			return null;
		}
		// The axis element's usage flag records whether the HID usage is one that HidUsageMapper
		// treats as a button.
		return new HidAxisElement(axis.reportId, axis.hidInfo.usagePage, axis.hidInfo.usage, axis.hidInfo.dataIndex, axis.hidInfo.bitSize, axis.hidInfo.logicalMin, axis.hidInfo.logicalMax, axis.hidInfo.physicalMin, axis.hidInfo.physicalMax, axis.hidInfo.units, axis.hidInfo.unitsExp, 0, HidUsageMapper.IsButtonUsage(axis.hidInfo.usagePage, axis.hidInfo.usage));
	}

	private HidHatSwitchElement CreateHatElement(HIDHat hat) {
		if (hat == null) {
			return null;
		}
		return new HidHatSwitchElement(hat.reportId, hat.hidInfo.usagePage, hat.hidInfo.usage, hat.hidInfo.dataIndex, hat.hidInfo.bitSize, hat.hidInfo.logicalMin, hat.hidInfo.logicalMax, hat.hidInfo.physicalMin, hat.hidInfo.physicalMax, hat.hidInfo.units, hat.hidInfo.unitsExp, 0);
	}

	/// <summary>
	/// Buttons, then axes, then hats; each step takes its own lock, so the three groups are not
	/// updated atomically together.
	/// </summary>
	private void OnDeviceUpdated() {
		UpdateButtons();
		UpdateAxes();
		UpdateHats();
	}

	~IDeviceElementNames() {
		Dispose(false);
	}

	/// <summary>
	/// The isDisposed guard makes repeated calls, including the finalizer after an explicit
	/// Dispose, return without calling the base again.
	/// </summary>
	protected override void Dispose(bool disposing) {
		if (isDisposed) {
			return;
		}
		isDisposed = true;
		base.Dispose(disposing);
	}

	/// <summary>
	/// Returns null instead of throwing when an argument is null or construction fails.
	/// </summary>
	public static IDeviceElementNames Create(HidDevice hidDevice, HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler) {
		if (hidDevice == null || driver == null) {
			return null;
		}
		IDeviceElementNames device;
		try {
			device = new IDeviceElementNames(hidDevice, driver, hidOutputReportHandler);
		} catch {
			device = null;
		}
		return device;
	}
}
