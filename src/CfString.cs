/*
 * Wraps a managed string as a native CoreFoundation string in UTF-8, and reads native strings back
 * into managed ones. The constructor creates the native string and keeps its handle. The explicit
 * cast to IntPtr hands that handle out without giving up ownership, and a null wrapper casts to
 * zero. Dispose releases the handle once and zeroes it. After that, a second Dispose does nothing
 * and the cast yields zero.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// A CFString made from a managed string. The native string is owned here and released by Dispose.
/// </summary>
internal sealed class CfString : IDisposable {
    private const uint kCFStringEncodingUTF8 = 0x08000100;

    private IntPtr handle;
    private readonly string value;

    public CfString(string value) {
        // The managed text is kept even if the native creation returns a zero handle.
        this.value = value;
        handle = CFStringCreateWithCString(CoreFoundationNative2.kCFAllocatorDefault, value, kCFStringEncodingUTF8);
    }

    public string Value {
        get { return value; }
    }

    public static explicit operator IntPtr(CfString cfString) {
        return cfString == null ? IntPtr.Zero : cfString.handle;
    }

    public void Dispose() {
        if (handle == IntPtr.Zero) return;
        CoreFoundationNative2.CFRelease(handle);
        handle = IntPtr.Zero;
    }

    /// <summary>
    /// A zero handle gives null.
    /// </summary>
    public static string StringFromCFString(IntPtr cfString) {
        if (cfString == IntPtr.Zero) return null;
        // Adds one byte to the largest UTF-8 size for the string's length, leaving room for the
        // terminating NUL that CFStringGetCString writes.
        long size = CFStringGetMaximumSizeForEncoding(CFStringGetLength(cfString), kCFStringEncodingUTF8) + 1;
        IntPtr buffer = Marshal.AllocHGlobal((IntPtr)size);
        try {
            // A failed conversion gives null, the same as a zero handle. The finally block frees
            // the buffer on both the failure path and the success path.
            if (!CFStringGetCString(cfString, buffer, (int)size, kCFStringEncodingUTF8)) return null;
            return Marshal.PtrToStringUTF8(buffer);
        } finally {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public static int GetTypeID() {
        // The native type id is narrowed to int.
        return (int)CFStringGetTypeID();
    }

    [DllImport(CoreFoundationNative2.LibraryPath)]
    private static extern IntPtr CFStringCreateWithCString(IntPtr allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string cString, uint encoding);
    [DllImport(CoreFoundationNative2.LibraryPath)]
    private static extern NativeIndex CFStringGetLength(IntPtr cfString);
    [DllImport(CoreFoundationNative2.LibraryPath)]
    private static extern NativeIndex CFStringGetMaximumSizeForEncoding(NativeIndex length, uint encoding);
    [DllImport(CoreFoundationNative2.LibraryPath)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool CFStringGetCString(IntPtr cfString, IntPtr buffer, NativeIndex bufferSize, uint encoding);
    [DllImport(CoreFoundationNative2.LibraryPath)]
    private static extern NativeIndex CFStringGetTypeID();
}
