/*
 * Holds a status, size and reserved word with a native handle.
 */
using System;

internal struct HidHandleDetails
{
    public uint Status;
    public uint Size;
    public uint Reserved;
    public IntPtr Handle;
}
