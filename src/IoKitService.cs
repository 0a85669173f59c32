/*
 * Binds the IOKit calls used to find and inspect hardware services. A caller builds a matching
 * dictionary with IOServiceMatching, passes it to IOServiceGetMatchingServices to get an iterator,
 * then calls IOIteratorNext until it returns 0. Each object handed out is a uint handle that is
 * released with IOObjectRelease. Integer results are kernel return codes, where 0 means success.
 */
using System;
using System.Runtime.InteropServices;

internal static class IoKitService {
    public const string LibraryPath = "/System/Library/Frameworks/IOKit.framework/IOKit";

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOObjectRetain(uint obj);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOObjectRelease(uint obj);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOServiceMatching([MarshalAs(UnmanagedType.LPStr)] string c_StringName);

    /// <summary>
    /// This call consumes the matching dictionary's reference, so the dictionary must not be
    /// released again. A masterPort of 0 selects the default port.
    /// </summary>
    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOServiceGetMatchingServices([In] uint masterPort, [In] IntPtr matching, out uint existing);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern uint IOIteratorNext(uint iterator);

    /// <summary>
    /// Returns a new CoreFoundation object that the caller owns and must release, or zero when the
    /// key is absent.
    /// </summary>
    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IORegistryEntryCreateCFProperty(uint entry, IntPtr key, IntPtr allocator, uint options);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IORegistryEntryCreateCFProperties(uint entry, out IntPtr properties, IntPtr allocator, uint options);

    /// <summary>
    /// Retain-count readers for checking that retains and releases on these handles balance.
    /// </summary>
    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern uint IOObjectGetKernelRetainCount(uint @object);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern uint IOObjectGetUserRetainCount(uint @object);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern uint IOObjectGetRetainCount(uint @object);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOObjectConformsTo(uint @object, [MarshalAs(UnmanagedType.LPStr)] string className);
}
