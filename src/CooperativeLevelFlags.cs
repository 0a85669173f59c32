/// <summary>
/// Bit flags combined with OR and passed to FFDeviceSetCooperativeLevel.
/// </summary>
internal enum CooperativeLevelFlags : uint {
    Exclusive       = 0x00000001,
    Background      = 0x00000002,
    Foreground      = 0x00000004,
    NoWindowsKey    = 0x00000008,
}
