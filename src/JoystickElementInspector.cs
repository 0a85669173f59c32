/// <summary>
/// Shows the live element values of connected HID joysticks in an on-screen text label, and the
/// plus and minus keys cycle which device is shown. Initialize creates a HidDeviceMonitor and
/// registers this class's callbacks with it. Attach and detach callbacks only set refreshPending,
/// and the next Update rebuilds the joystick list. Element-change callbacks route each value to the
/// JoystickEntry whose Device is the same object as the event source. Update rebuilds the whole
/// text on every call: from those cached entries for stick-based devices, or from the device's own
/// text accessors for axis-based ones.
/// </summary>
internal sealed class JoystickElementInspector: Rewired.Interfaces.IElementIdentifierTool {
  /// <summary>
  /// Per-device cache. The counts are captured once at construction. Sticks is allocated only for
  /// stick-based devices with at least one stick, and Buttons only when ButtonCount is above zero;
  /// otherwise each stays null.
  /// </summary>
  private class JoystickEntry {
    public int LastButtonIndex;
    public int LastHatIndex;
    public readonly HidDevice2 Device;
    public readonly int StickCount;
    public int AxisCount;
    public int HatCount;
    public int ButtonCount;
    /// <summary>
    /// Each hat counts as eight elements here, so a device with 12 buttons and 2 hats gives 12 + 2
    /// * 8 = 28.
    /// </summary>
    public int TotalElementCount;
    /// <summary>
    /// The Initial counts keep the values read at construction, while AxisCount, ButtonCount and
    /// HatCount are public mutable fields.
    /// </summary>
    public int InitialAxisCount;
    public int InitialButtonCount;
    public int InitialHatCount;

    public readonly JoystickElementInspector.JoystickEntry.ButtonState[] Buttons;

    public readonly JoystickElementInspector.JoystickEntry.StickState[] Sticks;

    public JoystickEntry(HidDevice2 joy) {
      Device = joy;
      // Only a StickBased device is cast to OsxJoystick for its stick count; every other kind gets
      // 0.
      StickCount = joy.Kind == JoystickKind.StickBased ? (joy as OsxJoystick).StickCount : 0;
      AxisCount = joy.AxisCount;
      HatCount = joy.PovCount;
      ButtonCount = joy.ButtonCount;
      InitialAxisCount = AxisCount;
      InitialButtonCount = ButtonCount;
      InitialHatCount = HatCount;
      LastHatIndex = -1;
      LastButtonIndex = -1;
      TotalElementCount = ButtonCount + HatCount * 8;
      if (StickCount > 0 && joy.Kind == JoystickKind.StickBased) {
        Sticks = new JoystickElementInspector.JoystickEntry.StickState[StickCount];
        // Each StickState is built from the device's element group for that stick index.
        for (var i = 0; i < StickCount; i++) Sticks[i] = new JoystickEntry.StickState((joy as OsxJoystick).GetStick(i));
      }
      if (ButtonCount > 0) {
        Buttons = new JoystickElementInspector.JoystickEntry.ButtonState[ButtonCount];
        // Pressure sensitivity is read once per button here, and it decides how ButtonState maps
        // raw values from then on.
        for (var i = 0; i < ButtonCount; i++) Buttons[i] = new JoystickElementInspector.JoystickEntry.ButtonState(joy.IsButtonPressureSensitive(i));
      }
    }

    /// <summary>
    /// Dispatches on the element kind. The X and Y cases throw if the stick has no such axis, the
    /// other-axis and hat cases are bounds-checked inside StickState, and any kind outside the enum
    /// reaches the NotImplementedException.
    /// </summary>
    public void AssignStickValue(JoystickElementInspector.StickElement elementType, int stickIndex, int index, int value) {
      // Rejects a stick index outside 0..StickCount-1 before Sticks is indexed. Buttons belong to
      // no stick, so a device with no sticks still records its buttons.
      if (elementType != JoystickElementInspector.StickElement.Button && (stickIndex < 0 || stickIndex >= StickCount)) throw new System.ArgumentOutOfRangeException("stickIndex");
      // stick is null for buttons, and the Button case never dereferences it. Button values go to
      // the flat Buttons array whatever stickIndex says.
      var stick = elementType == JoystickElementInspector.StickElement.Button ? null : Sticks[stickIndex];
      switch (elementType) {
        case JoystickElementInspector.StickElement.XAxis:
          if (!stick.HasXAxis) throw new System.Exception("Stick " + stickIndex + " has no X-Axis but a value was assigned to it!");
          stick.XValue = value;
          break;
        case JoystickElementInspector.StickElement.YAxis:
          if (!stick.HasYAxis) throw new System.Exception("Stick " + stickIndex + " has no Y-Axis but a value was assigned to it!");
          stick.YValue = value;
          break;
        case JoystickElementInspector.StickElement.OtherAxis:
          stick.SetOtherValue(index, value);
          break;
        case JoystickElementInspector.StickElement.Hat:
          stick.SetHatValue(index, value);
          break;
        case JoystickElementInspector.StickElement.Button:
          SetButtonValue(index, value);
          break;
        default:
          throw new System.NotImplementedException();
      }
    }

    private void SetButtonValue(int index, int value) {
      // The bounds check also covers a ButtonCount of 0, where Buttons is null.
      if (index < 0 || index >= ButtonCount) throw new System.ArgumentOutOfRangeException("index");
      Buttons[index].Value = value;
    }

    private JoystickElementInspector.JoystickEntry.StickState GetStick(int index) {
      // Returns null instead of throwing, and caps at four sticks: index 4 gives null even when
      // StickCount is 6.
      return index < 0 || index >= StickCount || index >= 4 ? null : Sticks[index];
    }

    /// <summary>
    /// The Has flags reflect whether the element group exposes an X or Y axis. OtherValues and
    /// HatValues are allocated only when their counts are above zero.
    /// </summary>
    public class StickState {
      public readonly bool HasXAxis;
      public readonly bool HasYAxis;
      public readonly int OtherCount;
      public readonly int HatCount;
      public int XValue;
      public int YValue;
      public readonly int[] OtherValues;
      public readonly int[] HatValues;

      public StickState(HidDeviceElements stick)
      {
        HasXAxis = stick.XAxis != null;
        HasYAxis = stick.YAxis != null;
        OtherCount = stick.OtherAxisCount;
        HatCount = stick.PovCount;
        if (OtherCount > 0) OtherValues = new System.Int32[OtherCount];
        if (HatCount > 0) {
          HatValues = new System.Int32[HatCount];
          // Hats start at -1, so a hat that has had no change event shows -1 rather than a
          // reported value.
          for (var i = 0; i < HatCount; i++) HatValues[i] = -1;
        }
      }

      public void SetOtherValue(int index, int value) {
        if (index < 0 || index >= OtherCount) throw new System.ArgumentOutOfRangeException("index");
        OtherValues[index] = value;
      }

      public void SetHatValue(int index, int value) {
        if (index < 0 || index >= HatCount) throw new System.ArgumentOutOfRangeException("index");
        HatValues[index] = value;
      }
    }

    public class ButtonState {
      public readonly bool IsPressureSensitive;
      public float Pressure;
      public bool IsPressed;
      private int rawValue;

      public int Value {
        get { return rawValue; }
        // For a pressure-sensitive button, the raw value is divided by 65536 and clamped to 0..1:
        // 32768 gives 0.5, and 65536 or more gives 1. Zero or a negative value gives pressure 0
        // and not pressed. For any other button, a positive value means pressed with pressure 1.
        set {
          rawValue = value;
          if (IsPressureSensitive) {
            if (value <= 0) {
              Pressure = 0f;
              IsPressed = false;
            } else {
              Pressure = Rewired.Utils.MathTools.Clamp(value / 65536.0f, 0f, 1f);
              IsPressed = true;
            }
          } else {
            IsPressed = value > 0;
            Pressure = IsPressed ? 1.0f : 0f;
          }
        }
      }

      public ButtonState(bool isPressureSensitive) {
        IsPressureSensitive = isPressureSensitive;
      }

      /// <summary>
      /// Copies the raw and derived fields directly, without the Value setter, so this button keeps
      /// its own IsPressureSensitive. A null source is ignored.
      /// </summary>
      public void CopyFrom(JoystickElementInspector.JoystickEntry.ButtonState other) {
        if (other == null) return;
        rawValue = other.rawValue;
        Pressure = other.Pressure;
        IsPressed = other.IsPressed;
      }
    }
  }

  /// <summary>
  /// The numeric values 0 to 4 match the int elementType that OnElementChanged receives and casts
  /// to this enum.
  /// </summary>
  private enum StickElement {
    XAxis = 0,
    YAxis,
    OtherAxis,
    Hat,
    Button,
  }

  private Rewired.Internal.GUIText label;
  private HidDeviceMonitor deviceMonitor;
  private string output;
  private int selectedIndex;
  private bool refreshPending;
  private System.Collections.Generic.List<JoystickEntry> joysticks;

  public void Initialize(Rewired.Internal.GUIText guiText) {
    label = guiText;
    deviceMonitor = new HidDeviceMonitor(
      true, true,
      new ElementChangedCallback(OnElementChanged),
      new AttachedCallback(OnJoystickAttached),
      new DetachedCallback(OnJoystickDetached));
  }

  public void Start() {
  }

  public void Update() {
    // The label is reset to the header first, so when there are no devices the early return leaves
    // only the header on screen.
    output = "OSX Joystick Element Identifier\n\n";
    label.text = output;
    if (refreshPending) {
      RefreshJoysticks();
      refreshPending = false;
      // After a rebuild, the selection goes back to the first device.
      selectedIndex = 0;
    }

    if (Rewired.ReInput.controllers.Keyboard.GetKeyDown(UnityEngine.KeyCode.Equals)
      || Rewired.ReInput.controllers.Keyboard.GetKeyDown(UnityEngine.KeyCode.Plus)
      || Rewired.ReInput.controllers.Keyboard.GetKeyDown(UnityEngine.KeyCode.KeypadPlus))
      selectedIndex++;
    if (Rewired.ReInput.controllers.Keyboard.GetKeyDown(UnityEngine.KeyCode.KeypadMinus)
      || Rewired.ReInput.controllers.Keyboard.GetKeyDown(UnityEngine.KeyCode.Minus))
      selectedIndex--;

    int count;
    if (joysticks != null) count = joysticks.Count;
    else count = 0;

    if (count == 0) return;

    // Wraps the selection at both ends: with 3 devices, index 3 becomes 0 and -1 becomes 2.
    if (selectedIndex < 0) selectedIndex = count - 1;
    else if (selectedIndex >= count) selectedIndex = 0;

    if (count > 0) {
      output = output + count + " connected devices:\n";
    }
    for (var i = 0; i < count; i++) {
      output = output + joysticks[i].Device.ProductName + "\n";
    }

    output = output + "\n";

    var entry = joysticks[selectedIndex];
    output = output + "Current OSX device " + selectedIndex + ": " + entry.Device.ProductName + "\n";
    output += "(Press + or - to change monitored device id.)\n\n";
    AppendValue("Product Name", entry.Device.ProductName);
    AppendValue("Manufacturer", entry.Device.ManufacturerName);
    AppendValue("Vendor Id", entry.Device.VendorId);
    AppendValue("Product Id", entry.Device.ProductId);
    AppendValue("Serial Number", entry.Device.SerialNumber);
    output = output + "\n";
    if (entry.Device.Kind == JoystickKind.StickBased) {
      AppendValue("Stick Count", (entry.Device as OsxJoystick).StickCount);
    }
    AppendValue("Axis Count", entry.Device.AxisCount);
    AppendValue("Button Count", entry.Device.ButtonCount);
    AppendValue("Hat Count", entry.Device.PovCount);
    output = output + "\n";

    // Stick-based devices show the values cached by AssignStickValue and read from entry.Sticks.
    if (entry.Device.Kind == JoystickKind.StickBased) {
      var stickCount = (entry.Device as OsxJoystick).StickCount;
      for (var i = 0; i < stickCount; i++) {
        var stick = entry.Sticks[i];
        var stickName = "Stick " + i;
        var axisPrefix = stickName + " Axis ";
        AppendValue(axisPrefix + "X:", stick.XValue);
        AppendValue(axisPrefix + "Y:", stick.YValue);
        for (var j = 0; j < stick.OtherCount; j++) {
          AppendValue(axisPrefix + "Other " + j, stick.OtherValues[j]);
        }
        var hatPrefix = stickName + "Hat ";
        for (var j = 0; j < stick.HatCount; j++) {
          AppendValue(hatPrefix + j, stick.HatValues[j]);
        }
      }
    } else if (entry.Device.Kind == JoystickKind.AxisBased) {
      // Axis-based devices are not cached: their value text and usage names are read from the
      // device through IDeviceElementNames on each frame.
      for (var i = 0; i < entry.Device.AxisCount; i++) {
        AppendValue(" Axis " + i + ":", (entry.Device as IDeviceElementNames).GetAxisValueText(i) + " (" + (entry.Device as IDeviceElementNames).GetAxisUsageName(i) + ")");
      }
      for (var i = 0; i < entry.Device.PovCount; i++) {
        AppendValue(" Hat " + i + ":", (entry.Device as IDeviceElementNames).GetHatValueText(i));
      }
    }

    // Collects pressed buttons as a comma-separated list. Pressure-sensitive buttons show their
    // index and pressure to two decimals, the others only their index: button 2 at half pressure
    // and button 5 pressed give "2: 0.50, 5".
    var pressedButtons = "";
    for (var i = 0; i < entry.ButtonCount; i++) {
      if (entry.Buttons[i].IsPressureSensitive) {
        var pressure = entry.Buttons[i].Pressure;
        if (pressure == 0f) continue;
        if (pressedButtons != "") pressedButtons += ", ";
        pressedButtons = pressedButtons + i + ": " + pressure.ToString("f2");
      } else {
        if (!entry.Buttons[i].IsPressed) continue;
        if (pressedButtons != "") pressedButtons += ", ";
        pressedButtons = pressedButtons + i;
      }
    }
    AppendValue("Buttons ", pressedButtons);

    label.text = output;
  }

  /// <summary>
  /// Writes one "name = value" line, showing NULL for a null value.
  /// </summary>
  private void AppendValue(string name, object value) {
    if (value == null) value = "NULL";
    output = output + name + " = " + value.ToString() + "\n";
  }

  public void OnDestroy() {
    // Nulling the monitor after Dispose makes any later call to OnDestroy do nothing.
    if (deviceMonitor != null) {
      deviceMonitor.Dispose();
      deviceMonitor = null;
    }
  }

  void RefreshJoysticks() {
    RefreshJoysticks(GetJoysticks());
  }
  private void RefreshJoysticks(System.Collections.Generic.List<HidDevice2> devices) {
    // Replaces the list with new entries, so every cached stick and button value starts over after
    // a refresh. Each device found is logged.
    joysticks = new System.Collections.Generic.List<JoystickEntry>();
    for (var i = 0; i < devices.Count; i++) {
      var message = "Found joystick! :\n";
      message = message + "ProductName: \"" + devices[i].ProductName + "\"\n";
      message = message + "Manufacturer: \"" + devices[i].ManufacturerName + "\"";
      Rewired.Logger.Log(message);
      joysticks.Add(new JoystickEntry(devices[i]));
    }
  }

  private System.Collections.Generic.List<HidDevice2> GetJoysticks() {
    // Refreshes the monitor's device count before reading the device list, and the result is
    // copied into a new list.
    deviceMonitor.RefreshDeviceCount();
    return new System.Collections.Generic.List<HidDevice2>(deviceMonitor.GetDevices());
  }

  /// <summary>
  /// Sets the flag that Update checks on its next call, which then rebuilds the device list.
  /// </summary>
  public void FlagJoystickConnected() {
    refreshPending = true;
  }

  public void FlagJoystickDisconnected() {
    refreshPending = true;
  }

  private void OnElementChanged(JoystickEventSource source, int elementType, int stickIndex, int elementIndex, int value) {
    // A null source is ignored. The entry is found by reference identity, not by comparing device
    // properties.
    if (source == null) return;
    var count = joysticks.Count;
    for (var i = 0; i < count; i++) {
      if (!ReferenceEquals(joysticks[i].Device, source)) continue;
      joysticks[i].AssignStickValue((JoystickElementInspector.StickElement)elementType, stickIndex, elementIndex, value);
    }
  }

  private void OnJoystickAttached() {
    FlagJoystickConnected();
  }

  private void OnJoystickDetached() {
    FlagJoystickDisconnected();
  }
}
