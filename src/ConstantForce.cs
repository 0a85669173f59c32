/*
 * Sequential layout keeps this single signed 32-bit value binary-compatible with native structs.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct ConstantForce {
    public Int32 Value;
}
