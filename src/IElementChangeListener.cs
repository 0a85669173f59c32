/// <summary>
/// Receives value changes from a JoystickEventSource once it is registered through
/// SetElementChangedDelegate. X and Y arrive separately from other axes, and buttons carry no stick
/// index.
/// </summary>
internal interface IElementChangeListener {
    void ElementValueChanged_XAxis(JoystickEventSource joystick, int stickIndex, int value);
    void ElementValueChanged_YAxis(JoystickEventSource joystick, int stickIndex, int value);
    void ElementValueChanged_OtherAxis(JoystickEventSource joystick, int stickIndex, int axisIndex, int value);
    void ElementValueChanged_Pov(JoystickEventSource joystick, int stickIndex, int povIndex, int value);
    void ElementValueChanged_Button(JoystickEventSource joystick, int buttonIndex, int value);
}
