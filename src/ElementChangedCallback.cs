/// <summary>
/// One callback carries every element change, with its type and indices as integers.
/// </summary>
internal delegate void ElementChangedCallback(JoystickEventSource joystick, int elementType, int stickIndex, int elementIndex, int value);
