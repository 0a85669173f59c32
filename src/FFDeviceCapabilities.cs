/*
 * Receiving layout for FFDeviceGetForceFeedbackCapabilities, so the sequential field order must
 * match the native struct exactly.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct FFDeviceCapabilities {
    public FFNativeTypes.PackedBytes SupportedFlags;
    public DeviceCapabilityFlags MinimumForce;
    public DeviceCapabilityFlags MaximumForce;
    public EffectType EffectType;
    public UInt32 Axes;
    /// <summary>
    /// Marshalled inline as exactly 32 single bytes rather than as a pointer.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32, ArraySubType = UnmanagedType.U1)]
    public byte[] ProductName;
    public UInt32 VendorId;
    public UInt32 ProductId;
    public FFNativeTypes.PackedBytes AxisFlags;
    public FFNativeTypes.PackedBytes ButtonFlags;
    public FFNativeTypes.PackedBytes OtherFlags;
}
