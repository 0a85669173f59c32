using UnityEngine;
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Sequential layout keeps fields in native order. The framework reads this block by reference, so
/// reordering or resizing any field breaks effect creation.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct EffectDescriptor {
    public uint Size;                   // sizeof(FFEFFECT) For versioning
    public uint Flags;
    public uint Duration;               // Microseconds
    public uint SamplePeriod;           // Microseconds
    public uint Gain;
    public uint TriggerButton;          // Trigger button
    public uint TriggerRepeatInterval;  // How soon the effect can be retriggered
    public uint AxisCount;              // Number of axes
    public IntPtr DirectionsPointer;
    public IntPtr AxesPointer;
    public IntPtr EnvelopePointer;
    public uint StartDelay;
    public IntPtr TypeSpecificBlockSize;
    public uint ReplayLength;
}
