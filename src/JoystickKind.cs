/// <summary>
/// Two kinds of joystick input layout, stored as 0 and 1.
/// </summary>
internal enum JoystickKind {
    StickBased = 0,
    AxisBased = 1,
}
