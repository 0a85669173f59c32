/*
 * Declares the CoreFoundation functions the other code calls through P/Invoke, and converts
 * CFNumber objects to integers. It also loads the framework once to read its exported constants.
 * The allocator and run-loop-mode values are read through the exported pointer variables, while
 * the three callback tables are kept as addresses. CfString uses CFRelease from here to free the
 * strings it creates.
 */
using System;
using System.Runtime.InteropServices;

internal static class CoreFoundationNative2
{
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
    internal static extern void CFRelease(IntPtr handle);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRetain")]
    internal static extern IntPtr CFRetain(IntPtr handle);

    /// <summary>
    /// This is the same path as the literal in the two imports above, so every import binds to one
    /// framework.
    /// </summary>
    internal const string LibraryPath = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    /// <summary>
    /// These are CoreFoundation's CFNumberType codes for signed 32-bit and signed 64-bit values.
    /// They are passed as the type argument of CFNumberGetValue.
    /// </summary>
    internal const int kCFNumberSInt32Type = 3;
    internal const int kCFNumberSInt64Type = 4;

    /// <summary>
    /// The framework's exported constants: the allocator and the run loop mode are pointer
    /// variables, read once; the callback tables are passed by address.
    /// </summary>
    private static readonly IntPtr library = NativeLibrary.Load(LibraryPath, typeof(CoreFoundationNative2).Assembly, null);
    /// <summary>
    /// Static initializers run in textual order, so library is loaded before these export lookups
    /// use it.
    /// </summary>
    internal static readonly IntPtr kCFAllocatorDefault = Marshal.ReadIntPtr(NativeLibrary.GetExport(library, "kCFAllocatorDefault"));
    internal static readonly IntPtr kCFRunLoopDefaultMode = Marshal.ReadIntPtr(NativeLibrary.GetExport(library, "kCFRunLoopDefaultMode"));
    internal static readonly IntPtr kCFTypeArrayCallBacks = NativeLibrary.GetExport(library, "kCFTypeArrayCallBacks");
    internal static readonly IntPtr kCFTypeDictionaryKeyCallBacks = NativeLibrary.GetExport(library, "kCFTypeDictionaryKeyCallBacks");
    internal static readonly IntPtr kCFTypeDictionaryValueCallBacks = NativeLibrary.GetExport(library, "kCFTypeDictionaryValueCallBacks");

    [DllImport(LibraryPath)]
    internal static extern NativeIndex CFGetTypeID(IntPtr cf);
    [DllImport(LibraryPath)]
    internal static extern NativeIndex CFArrayGetTypeID();
    [DllImport(LibraryPath)]
    internal static extern NativeIndex CFBooleanGetTypeID();
    [DllImport(LibraryPath)]
    internal static extern NativeIndex CFNumberGetTypeID();
    [DllImport(LibraryPath)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool CFBooleanGetValue(IntPtr boolean);
    [DllImport(LibraryPath)]
    internal static extern IntPtr CFArrayCreateMutable(IntPtr allocator, NativeIndex capacity, IntPtr callBacks);
    [DllImport(LibraryPath)]
    internal static extern void CFArrayAppendValue(IntPtr array, IntPtr value);
    [DllImport(LibraryPath)]
    internal static extern NativeIndex CFArrayGetCount(IntPtr array);
    [DllImport(LibraryPath)]
    internal static extern IntPtr CFArrayGetValueAtIndex(IntPtr array, NativeIndex index);
    [DllImport(LibraryPath)]
    internal static extern IntPtr CFDictionaryCreateMutable(IntPtr allocator, NativeIndex capacity, IntPtr keyCallBacks, IntPtr valueCallBacks);
    [DllImport(LibraryPath)]
    internal static extern void CFDictionarySetValue(IntPtr dictionary, IntPtr key, IntPtr value);
    [DllImport(LibraryPath)]
    internal static extern IntPtr CFDictionaryGetValue(IntPtr dictionary, IntPtr key);
    [DllImport(LibraryPath)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool CFDictionaryContainsKey(IntPtr dictionary, IntPtr key);
    [DllImport(LibraryPath)]
    internal static extern IntPtr CFNumberCreate(IntPtr allocator, IntPtr theType, IntPtr valuePtr);
    [DllImport(LibraryPath)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool CFNumberGetValue(IntPtr number, IntPtr theType, IntPtr valuePtr);
    [DllImport(LibraryPath)]
    internal static extern NativeIndex CFNumberGetByteSize(IntPtr number);
    [DllImport(LibraryPath)]
    internal static extern IntPtr CFRunLoopGetCurrent();

    internal static int GetInt32FromCFNumber(IntPtr number) {
        // The number is read as a 32-bit value. If CoreFoundation reports the conversion as not
        // exact, the result is 0 rather than a truncated value.
        return (int)GetInt64FromCFNumber(number, kCFNumberSInt32Type);
    }

    internal static uint GetUInt32FromCFNumber(IntPtr number) {
        // The bits are reinterpreted without an overflow check, so -1 becomes 4294967295.
        return unchecked((uint)GetInt32FromCFNumber(number));
    }

    internal static long GetInt64FromCFNumber(IntPtr number) {
        return GetInt64FromCFNumber(number, kCFNumberSInt64Type);
    }

    /// <summary>
    /// A zero or unreadable number gives 0.
    /// </summary>
    private static long GetInt64FromCFNumber(IntPtr number, int numberType) {
        if (number == IntPtr.Zero) return 0;
        IntPtr buffer = Marshal.AllocHGlobal(8);
        try {
            // The buffer is zeroed first, so the unused upper bytes stay defined when only four
            // bytes are written.
            Marshal.WriteInt64(buffer, 0);
            if (!CFNumberGetValue(number, (IntPtr)numberType, buffer)) return 0;
            // Reads four or eight bytes to match the requested number type.
            return numberType == kCFNumberSInt32Type ? Marshal.ReadInt32(buffer) : Marshal.ReadInt64(buffer);
        } finally {
            // The buffer is freed on every path, including the early return on failure.
            Marshal.FreeHGlobal(buffer);
        }
    }
}
