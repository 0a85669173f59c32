/// <summary>
/// A single joystick's element counts, identity, vibration control and change hook. The listener
/// set through SetElementChangedDelegate receives the values pushed when UpdateValueOfAllElements
/// runs.
/// </summary>
internal interface JoystickEventSource : IControllerDeviceInfo {
    int Id { get; }
    JoystickKind Kind { get; }
    Rewired.InputSource Source { get; }
    int AxisCount { get; }
    int ButtonCount { get; }
    int PovCount { get; }
    bool SupportsVibration { get; }
    int VibrationMotorCount { get; }
    string HardwareIdentifier { get; }
    void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors);
    void StopVibration();
    void SetElementChangedDelegate(IElementChangeListener listener);
    void UpdateValueOfAllElements();
}
