/// <summary>
/// Device access-mode bit flags, whose values start at 0x10.
/// </summary>
internal enum DeviceFlags : uint {
    Exclusive16 = 0x00000010,
    Shared      = 0x00000020,
    Polled      = 0x00000040
}
