/*
 * Binds the macOS ForceFeedback framework's C entry points, and each returns an ErrorCode. A
 * device reference comes from FFCreateDevice on an IOKit HID service and is passed to the FFDevice
 * calls until FFReleaseDevice. Effect references come from FFDeviceCreateEffect, are used by the
 * FFEffect calls, and are freed with FFDeviceReleaseEffect on the same device. An effect is built
 * from an EffectDescriptor plus a CFUUID naming its type, then started and stopped through its
 * reference.
 */
using System;
using System.Runtime.InteropServices;

internal static class ForceFeedbackNative {
    const string _FFNATIVELIB = "/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback";

    /// <summary>
    /// hidDevice is an IOKit service handle. On success, pDeviceReference receives the new device
    /// reference.
    /// </summary>
    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFCreateDevice(uint hidDevice, [In, Out] ref IntPtr pDeviceReference);

    /// <summary>
    /// Frees a reference obtained from FFCreateDevice, and it must not be used afterward.
    /// </summary>
    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFReleaseDevice(IntPtr deviceReference);

    /// <summary>
    /// Use this probe before FFCreateDevice, because the returned ErrorCode tells whether the HID
    /// service supports force feedback.
    /// </summary>
    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFIsForceFeedback(uint hidDevice);

    /// <summary>
    /// The descriptor is passed by reference so native code reads it in place, and its pointer
    /// fields must stay valid during the call. uuidRef names the effect type, for example a UUID
    /// from CFUUIDGetConstantUUIDWithBytes.
    /// </summary>
    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFDeviceCreateEffect(IntPtr deviceReference, IntPtr uuidRef, ref EffectDescriptor pEffectDefinition, [In, Out] ref IntPtr pEffectReference);

    /// <summary>
    /// Needs both the owning device and the effect, and the effect reference is unusable afterward.
    /// </summary>
    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFDeviceReleaseEffect(IntPtr deviceReference, IntPtr effectReference);

    /// <summary>
    /// These raw IntPtr arguments point at native structs that the caller allocates and fills or
    /// reads.
    /// </summary>
    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFDeviceEscape(IntPtr deviceReference, IntPtr pFFEffectEscape);

    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFDeviceGetForceFeedbackState(IntPtr deviceReference, IntPtr pFFState);

    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFDeviceSendForceFeedbackCommand(IntPtr deviceReference, HidReportFlags flags);

    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFDeviceSetForceFeedbackProperty(IntPtr deviceReference, StateFlags property, IntPtr pValue);

    /// <summary>
    /// StateFlags selects the property, and pValue and valueSize point at caller-owned buffers.
    /// </summary>
    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFDeviceGetForceFeedbackProperty(IntPtr deviceReference, StateFlags property, IntPtr pValue, IntPtr valueSize);

    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFDeviceSetCooperativeLevel(IntPtr deviceReference, IntPtr taskIdentifier, CooperativeLevelFlags flags);

    /// <summary>
    /// The out parameter lets the marshaller build an FFDeviceCapabilities directly from the native
    /// result.
    /// </summary>
    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFDeviceGetForceFeedbackCapabilities(IntPtr deviceReference, out FFDeviceCapabilities pFFCapabilities);

    /// <summary>
    /// Loads the effect onto the device, and FFEffectUnload removes it without freeing the
    /// reference.
    /// </summary>
    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFEffectDownload(IntPtr effectReference);

    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFEffectEscape(IntPtr effectReference, IntPtr pFFEffectEscape);

    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFEffectGetEffectStatus(IntPtr effectReference, IntPtr pFlags);

    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFEffectGetParameters(IntPtr effectReference, IntPtr pFFEffect, AccessFlags flags);

    /// <summary>
    /// AccessFlags selects which fields of the pointed-to effect struct are written.
    /// </summary>
    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFEffectSetParameters(IntPtr effectReference, IntPtr pFFEffect, AccessFlags flags);

    /// <summary>
    /// iterations sets how many times the effect plays.
    /// </summary>
    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFEffectStart(IntPtr effectReference, uint iterations, EffectStartFlags flags);

    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFEffectStop(IntPtr effectReference);

    [DllImport(_FFNATIVELIB, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ErrorCode FFEffectUnload(IntPtr effectReference);
}
