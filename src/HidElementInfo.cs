/*
 * Range, deadzone, flags, index and offset describing one HID input element.
 */
using System;

internal struct HidElementInfo {
    public int Minimum;
    public int Maximum;
    public int Deadzone;
    public uint Flags;
    public uint Index;
    public int Offset;
}
