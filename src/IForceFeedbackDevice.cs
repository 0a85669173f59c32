/// <summary>
/// Vibration control: set one motor's level, optionally stopping the others, or stop all motors.
/// </summary>
internal interface IForceFeedbackDevice {
    void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors);
    void StopVibration();
}
