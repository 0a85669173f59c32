internal enum JoystickKind {
    /// <summary>
    /// Explicit values keep each kind's number stable if members are reordered.
    /// </summary>
    Button = 0,
    Axis = 1,
}
