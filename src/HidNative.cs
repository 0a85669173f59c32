/*
 * Declares P/Invoke bindings to the macOS IOKit HID functions for devices, elements, managers,
 * queues and values, along with the enums and Cdecl callback delegates these bindings pass to
 * native code. On top of the bindings sit a few helpers that read and write integer device
 * properties, converting between managed integers and Core Foundation numbers through short-lived
 * unmanaged buffers. SetDeviceQueueRefProperty and ReadDeviceQueueRefProperty use those helpers to
 * store a queue pointer on a device under one shared key and recover it later.
 * HidDeviceMonitor.Is64Bit decides whether that pointer is stored as 64-bit or 32-bit, and it also
 * decides how GetElementCookie marshals the native cookie.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Ownership follows the Core Foundation naming rule. Imports named Create or Copy return objects
/// the caller owns and must release with CFRelease. Imports named Get return borrowed objects that
/// must not be released.
/// </summary>
static internal class HidNative
{
    /// <summary>
    /// Passed as the uint options argument of IOHIDDeviceOpen and IOHIDDeviceClose. SeizeDevice
    /// asks IOKit for exclusive access to the device, so other clients stop receiving its input
    /// while it is open.
    /// </summary>
    public enum HidOpenOptions : uint
    {
        None =  0,
        SeizeDevice =  1,
    }

    /// <summary>
    /// IOHIDElementGetCollectionType returns the native integer straight into this enum, so these
    /// numeric values must stay equal to IOKit's collection types.
    /// </summary>
    internal enum CollectionType : int
    {
        Physical = 0,
        Application = 1,
        Logical = 2,
        Report = 3,
        NamedArray = 4,
        UsageSwitch = 5,
        UsageModifier = 6,
    };

    public enum SwitchState : uint
    {
        Off =  0,
        On =  1,
    };

    public enum QueueOptions : uint
    {
        Enqueued =  0x00000001,
    };

    /// <summary>
    /// Zero value for any of the uint options parameters when no flag is wanted. It has the same
    /// value as HidOpenOptions.None.
    /// </summary>
    public const uint NoOptions = 0;

    /// <summary>
    /// Key shared by SetDeviceQueueRefProperty and ReadDeviceQueueRefProperty; both must use the same
    /// name.
    /// </summary>
    public const string QueueRefKeyName = "DeviceQueueRef";

    /// <summary>
    /// A full framework path lets the loader open the IOKit binary without a library search. It
    /// only resolves on macOS.
    /// </summary>
    private const string IOKitLibrary = "/System/Library/Frameworks/IOKit.framework/IOKit";


    /// <summary>
    /// TryGetDeviceUIntProperty and TryGetDeviceLongProperty compare this ID with CFGetTypeID to
    /// confirm that a pointer really is a device before querying it.
    /// </summary>
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern NativeIndex IOHIDDeviceGetTypeID();
    /// <summary>
    /// The service argument is an IOKit service handle. The returned device follows the Create rule
    /// and is zero on failure.
    /// </summary>
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern System.IntPtr IOHIDDeviceCreate(System.IntPtr allocator, uint service);
    /// <summary>
    /// Returns an IOReturn code, where zero means success. Options come from HidOpenOptions or
    /// NoOptions.
    /// </summary>
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceOpen(System.IntPtr device, uint options);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceClose(System.IntPtr device, uint options);
    /// <summary>
    /// Returns a borrowed object, or zero when the key is absent. The property helpers below depend
    /// on that zero check.
    /// </summary>
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern System.IntPtr IOHIDDeviceGetProperty(System.IntPtr device, System.IntPtr key);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOHIDDeviceSetProperty(System.IntPtr device, System.IntPtr key, System.IntPtr property);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern System.IntPtr IOHIDDeviceCopyMatchingElements(System.IntPtr device, System.IntPtr matching, uint options);
    /// <summary>
    /// Input callbacks are delivered on the run loop and mode given here. Unschedule with the same
    /// pair before releasing the device.
    /// </summary>
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDDeviceScheduleWithRunLoop(System.IntPtr device, System.IntPtr runLoop, System.IntPtr runLoopMode);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDDeviceUnscheduleFromRunLoop(System.IntPtr device, System.IntPtr runLoop, System.IntPtr runLoopMode);
    /// <summary>
    /// These registrations take delegate types directly, and the marshaller hands native code a
    /// thunk for the delegate. The caller must keep the delegate referenced for as long as it is
    /// registered, or the garbage collector may reclaim it while IOKit still calls it.
    /// </summary>
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDDeviceRegisterRemovalCallback(System.IntPtr device, HidNative.DeviceRemovalCallback callback, System.IntPtr context);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDDeviceRegisterInputValueCallback(System.IntPtr device, HidNative.InputValueCallback callback, System.IntPtr context);
    /// <summary>
    /// IOKit writes each incoming report into the caller's buffer of reportLength bytes, so that
    /// buffer must stay allocated and pinned while the callback is registered.
    /// </summary>
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDDeviceRegisterInputReportCallback(System.IntPtr device, System.IntPtr report, NativeIndex reportLength, HidNative.InputReportCallback callback, System.IntPtr context);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDDeviceSetInputValueMatching(System.IntPtr device, System.IntPtr matching);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDDeviceSetInputValueMatchingMultiple(System.IntPtr device, System.IntPtr multiple);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceSetValue(System.IntPtr device, System.IntPtr element, System.IntPtr value);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceSetValueMultiple(System.IntPtr device, System.IntPtr multiple);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceSetValueWithCallback(System.IntPtr device, System.IntPtr element, System.IntPtr value, double timeout, HidNative.InputValueCallback callback, System.IntPtr context);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceSetValueMultipleWithCallback(System.IntPtr device, System.IntPtr multiple, double timeout, HidNative.ValueMultipleCallback callback, System.IntPtr context);
    /// <summary>
    /// The value returned through pValue is borrowed. In contrast, the collection from
    /// IOHIDDeviceCopyValueMultiple is owned by the caller.
    /// </summary>
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceGetValue(System.IntPtr device, System.IntPtr element, out System.IntPtr pValue);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceCopyValueMultiple(System.IntPtr device, System.IntPtr elements, out System.IntPtr pMultiple);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceGetValueWithCallback(System.IntPtr device, System.IntPtr element, out System.IntPtr pValue, double timeout, HidNative.InputValueCallback callback, System.IntPtr context);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceCopyValueMultipleWithCallback(System.IntPtr device, System.IntPtr elements, out System.IntPtr pMultiple, double timeout, HidNative.ValueMultipleCallback callback, System.IntPtr context);
    /// <summary>
    /// The report buffer holds reportLength bytes. For GetReport, the actual length is written back
    /// through pReportLength.
    /// </summary>
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceSetReport(System.IntPtr device, HidReportKind reportType, NativeIndex reportID, System.IntPtr report, NativeIndex reportLength);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceSetReportWithCallback(System.IntPtr device, HidReportKind reportType, NativeIndex reportID, System.IntPtr report, NativeIndex reportLength, double timeout, HidNative.InputReportCallback callback, System.IntPtr context);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceGetReport(System.IntPtr device, HidReportKind reportType, NativeIndex reportID, System.IntPtr report, out NativeIndex pReportLength);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceGetReportWithCallback(System.IntPtr device, HidReportKind reportType, NativeIndex reportID, System.IntPtr report, out NativeIndex pReportLength, double timeout, HidNative.InputReportCallback callback, System.IntPtr context);

    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern NativeIndex IOHIDElementGetTypeID();
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern System.IntPtr IOHIDElementCreateWithDictionary(System.IntPtr allocator, System.IntPtr dictionary);

    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern System.IntPtr IOHIDElementGetDevice(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern System.IntPtr IOHIDElementGetParent(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern System.IntPtr IOHIDElementGetChildren(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDElementAttach(System.IntPtr element, System.IntPtr toAttach);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDElementDetach(System.IntPtr element, System.IntPtr toDetach);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern System.IntPtr IOHIDElementCopyAttached(System.IntPtr element);
    /// <summary>
    /// Both imports bind the same native function through EntryPoint and differ only in how the
    /// return value is marshalled. GetElementCookie picks one of them by process bitness.
    /// </summary>
    [DllImport(IOKitLibrary, EntryPoint = "IOHIDElementGetCookie")]
    private static extern System.IntPtr IOHIDElementGetCookiePtr(System.IntPtr element);
    [DllImport(IOKitLibrary, EntryPoint = "IOHIDElementGetCookie")]
    private static extern uint IOHIDElementGetCookieUInt(System.IntPtr element);
    /// <summary>
    /// The native integer is read straight into HidElementTypeKeys, so that enum's numeric values
    /// must match IOKit's element types.
    /// </summary>
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern HidDictionaryKeys.HidElementTypeKeys IOHIDElementGetType(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern HidNative.CollectionType IOHIDElementGetCollectionType(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern uint IOHIDElementGetUsagePage(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern uint IOHIDElementGetUsage(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOHIDElementIsVirtual(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOHIDElementIsRelative(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOHIDElementIsWrapping(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOHIDElementIsArray(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOHIDElementIsNonLinear(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOHIDElementHasPreferredState(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOHIDElementHasNullState(System.IntPtr element);
    /// <summary>
    /// Returns a borrowed CFString, or zero when the element has no name.
    /// </summary>
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern System.IntPtr IOHIDElementGetName(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern uint IOHIDElementGetReportID(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern uint IOHIDElementGetReportSize(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern uint IOHIDElementGetReportCount(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern uint IOHIDElementGetUnit(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern uint IOHIDElementGetUnitExponent(System.IntPtr element);
    /// <summary>
    /// The logical and physical bounds are signed, so a minimum can be negative, for example -127
    /// for a signed 8-bit axis.
    /// </summary>
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern NativeIndex IOHIDElementGetLogicalMin(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern NativeIndex IOHIDElementGetLogicalMax(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern NativeIndex IOHIDElementGetPhysicalMin(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern NativeIndex IOHIDElementGetPhysicalMax(System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern System.IntPtr IOHIDElementGetProperty(System.IntPtr element, System.IntPtr key);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOHIDElementSetProperty(System.IntPtr element, System.IntPtr key, System.IntPtr property);

    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern NativeIndex IOHIDManagerGetTypeID();
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern System.IntPtr IOHIDManagerCreate(System.IntPtr allocator, uint options);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDManagerSetDeviceMatching(System.IntPtr manager, System.IntPtr matching);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDManagerSetDeviceMatchingMultiple(System.IntPtr manager, System.IntPtr multiple);
    /// <summary>
    /// The manager registrations take a raw function pointer. If that pointer comes from
    /// Marshal.GetFunctionPointerForDelegate, the delegate must stay referenced while it is
    /// registered.
    /// </summary>
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDManagerRegisterDeviceMatchingCallback(System.IntPtr manager, System.IntPtr callback, System.IntPtr context);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDManagerRegisterDeviceRemovalCallback(System.IntPtr maanger, System.IntPtr callback, System.IntPtr context);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDManagerScheduleWithRunLoop(System.IntPtr manager, System.IntPtr runLoop, System.IntPtr runLoopMode);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDManagerUnscheduleFromRunLoop(System.IntPtr manager, System.IntPtr runLoop, System.IntPtr runLoopMode);
    /// <summary>
    /// Returns an IOReturn code, where zero means success. Matching and scheduling are normally set
    /// up before the manager is opened.
    /// </summary>
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDManagerOpen(System.IntPtr manager, uint options);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDManagerClose(System.IntPtr manager, uint options);
    /// <summary>
    /// The returned set of devices is owned by the caller and must be released with CFRelease.
    /// </summary>
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern System.IntPtr IOHIDManagerCopyDevices(System.IntPtr manager);

    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern NativeIndex IOHIDQueueGetTypeID();
    /// <summary>
    /// Depth is the number of values the queue can hold before further values are dropped.
    /// </summary>
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern System.IntPtr IOHIDQueueCreate(System.IntPtr allocator, System.IntPtr device, NativeIndex depth, uint options);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDQueueRegisterValueAvailableCallback(System.IntPtr queue, System.IntPtr callback, System.IntPtr context);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDQueueStart(System.IntPtr queue);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDQueueStop(System.IntPtr queue);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDQueueScheduleWithRunLoop(System.IntPtr queue, System.IntPtr runLoop, System.IntPtr runLoopMode);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDQueueUnscheduleFromRunLoop(System.IntPtr queue, System.IntPtr runLoop, System.IntPtr runLoopMode);
    /// <summary>
    /// Returns zero when the queue is empty. A non-zero value is owned by the caller.
    /// </summary>
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern System.IntPtr IOHIDQueueCopyNextValue(System.IntPtr queue);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern System.IntPtr IOHIDQueueCopyNextValueWithTimeout(System.IntPtr queue, double timeout);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDQueueAddElement(System.IntPtr queue, System.IntPtr element);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDQueueRemoveElement(System.IntPtr queue, System.IntPtr element);

    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern NativeIndex IOHIDValueGetIntegerValue(System.IntPtr value);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern System.IntPtr IOHIDValueGetElement(System.IntPtr value);
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern NativeIndex IOHIDValueGetLength(System.IntPtr value);
    /// <summary>
    /// The pointer refers to storage inside the value, so read IOHIDValueGetLength bytes from it
    /// before the value is released.
    /// </summary>
    [DllImport(IOKitLibrary)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern System.IntPtr IOHIDValueGetBytePtr(System.IntPtr value);


    /// <summary>
    /// Cdecl matches the C function pointer types that IOKit calls. The int result is an IOReturn
    /// code, where zero means success.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DeviceRemovalCallback(System.IntPtr context, int result, System.IntPtr sender);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void InputValueCallback(System.IntPtr context, int result, System.IntPtr sender, System.IntPtr value);

    /// <summary>
    /// Shared by IOHIDDeviceRegisterInputReportCallback and the SetReport and GetReport imports
    /// that take a callback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void InputReportCallback(System.IntPtr context, int result, System.IntPtr sender, HidReportKind type, uint reportID, System.IntPtr report, NativeIndex reportLength);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ValueMultipleCallback(System.IntPtr context, int result, System.IntPtr sender, System.IntPtr multiple);

    /// <summary>
    /// Matches the callback shape that the manager matching and removal registrations expect.
    /// Because those imports take IntPtr, a delegate of this type has to be converted to a function
    /// pointer before it is passed.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DeviceMatchingCallback(System.IntPtr context, int result, System.IntPtr sender, System.IntPtr device);


    /// <summary>
    /// Reads a device property as a signed 32-bit CFNumber and returns its bits as a uint. It
    /// returns false, with value left at zero, when the device pointer is zero, the object is not
    /// an IOHIDDevice, or the property is missing or is not a CFNumber. Otherwise the result of
    /// CFNumberGetValue decides the return value.
    /// </summary>
    public static bool TryGetDeviceUIntProperty(System.IntPtr device, System.IntPtr key, out uint value)
    {
        bool result = false;
        value = 0;
        if (System.IntPtr.Zero == device)
        {
            return result;
        }
        // Checking the type first keeps a pointer to some other Core Foundation object away from
        // IOHIDDeviceGetProperty.
        if ((int) IOHIDDeviceGetTypeID() != (int) CoreFoundationNative2.CFGetTypeID(device))
        {
            return false;
        }
        System.IntPtr property = IOHIDDeviceGetProperty(device, key);
        // The property is borrowed from the device, so it is never released on any path through
        // this method.
        if (System.IntPtr.Zero == property || (int) CoreFoundationNative2.CFNumberGetTypeID() != (int) CoreFoundationNative2.CFGetTypeID(property))
        {
            return result;
        }
        // Four bytes fits the kCFNumberSInt32Type value that the next call writes.
        System.IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
        result = CoreFoundationNative2.CFNumberGetValue(property, (System.IntPtr) CoreFoundationNative2.kCFNumberSInt32Type, buffer);
        // The value is read whether or not the conversion succeeded, so callers should trust it
        // only when the method returns true. As an example, a stored -1 comes back as 4294967295,
        // and a stored 7 comes back as 7.
        value = unchecked((uint) System.Runtime.InteropServices.Marshal.ReadInt32(buffer));
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        return result;
    }


    /// <summary>
    /// Works like TryGetDeviceUIntProperty, but reads an 8-byte kCFNumberSInt64Type value. All
    /// failure checks sit inside the non-zero device branch, so every early exit leaves value at
    /// zero and returns false.
    /// </summary>
    public static bool TryGetDeviceLongProperty(System.IntPtr device, System.IntPtr key, out long value)
    {
        bool result = false;
        value = 0;
        if (System.IntPtr.Zero != device)
        {
            if ((int) IOHIDDeviceGetTypeID() != (int) CoreFoundationNative2.CFGetTypeID(device))
            {
                return false;
            }
            System.IntPtr property = IOHIDDeviceGetProperty(device, key);
            if (System.IntPtr.Zero != property && (int) CoreFoundationNative2.CFNumberGetTypeID() == (int) CoreFoundationNative2.CFGetTypeID(property))
            {
                // Eight bytes matches the SInt64 conversion, and the buffer is freed right after
                // the value has been read.
                System.IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(8);
                result = CoreFoundationNative2.CFNumberGetValue(property, (System.IntPtr) CoreFoundationNative2.kCFNumberSInt64Type, buffer);
                value = System.Runtime.InteropServices.Marshal.ReadInt64(buffer);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            }
        }
        return result;
    }


    /// <summary>
    /// Wraps the uint in a new signed 32-bit CFNumber and sets it on the device. As an example,
    /// 0xFFFFFFFF is stored as -1, and TryGetDeviceUIntProperty turns it back into 0xFFFFFFFF.
    /// </summary>
    public static void SetDeviceUIntProperty(System.IntPtr device, System.IntPtr key, uint value)
    {
        System.IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
        // BitConverter produces bytes in machine order, which is the layout CFNumberCreate reads
        // from the buffer.
        System.Runtime.InteropServices.Marshal.Copy(System.BitConverter.GetBytes(value), 0, buffer, 4);
        System.IntPtr number = CoreFoundationNative2.CFNumberCreate(CoreFoundationNative2.kCFAllocatorDefault, (System.IntPtr) CoreFoundationNative2.kCFNumberSInt32Type, buffer);
        // The buffer can be freed before the number is used because CFNumberCreate reads the value
        // at creation.
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        // If the number cannot be created, no property is set and no error is reported. The result
        // of IOHIDDeviceSetProperty is ignored as well.
        if (System.IntPtr.Zero != number)
        {
            IOHIDDeviceSetProperty(device, key, number);
            // The number was obtained under the Create rule, so this code owns it and must release
            // it once it has been handed to the device.
            CoreFoundationNative2.CFRelease(number);
        }
    }


    /// <summary>
    /// The 64-bit counterpart of SetDeviceUIntProperty: it uses an 8-byte buffer and
    /// kCFNumberSInt64Type.
    /// </summary>
    public static void SetDeviceLongProperty(System.IntPtr device, System.IntPtr key, long value)
    {
        System.IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(8);
        System.Runtime.InteropServices.Marshal.Copy(System.BitConverter.GetBytes(value), 0, buffer, 8);
        System.IntPtr number = CoreFoundationNative2.CFNumberCreate(CoreFoundationNative2.kCFAllocatorDefault, (System.IntPtr) CoreFoundationNative2.kCFNumberSInt64Type, buffer);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        if (System.IntPtr.Zero != number)
        {
            IOHIDDeviceSetProperty(device, key, number);
            CoreFoundationNative2.CFRelease(number);
        }
    }


    /// <summary>
    /// Stores a queue pointer on the device as a number property under QueueRefKeyName, so
    /// ReadDeviceQueueRefProperty can recover it from the device alone. Both methods must take the same
    /// Is64Bit branch, since one branch writes SInt64 and the other SInt32.
    /// </summary>
    public static void SetDeviceQueueRefProperty(System.IntPtr device, System.IntPtr queueRef)
    {
        // A new CfString key is created on every call and is disposed before the method returns.
        CfString key = new CfString(QueueRefKeyName);
        if (HidDeviceMonitor.Is64Bit)
        {
            // On 64-bit the full pointer fits in a long. On 32-bit the pointer is narrowed to int
            // and then reinterpreted as uint, so 0x90000000 is stored as the SInt32 value
            // -1879048192.
            SetDeviceLongProperty(device, (System.IntPtr) key, (long) queueRef);
        }
        else
        {
            SetDeviceUIntProperty(device, (System.IntPtr) key, unchecked((uint) (int) queueRef));
        }
        // Keeps the key reachable until the native calls are done, so its pointer cannot be
        // collected while it is still in use.
        System.GC.KeepAlive(key);
        key.Dispose();
    }


    /// <summary>
    /// Builds an ElementCookie from the native element cookie. It reads the cookie as a uint in
    /// 64-bit processes and as a pointer-sized value otherwise, with HidDeviceMonitor.Is64Bit
    /// making the choice.
    /// </summary>
    public static ElementCookie GetElementCookie(System.IntPtr element)
    {
        if (HidDeviceMonitor.Is64Bit)
        {
            return new ElementCookie(IOHIDElementGetCookieUInt(element));
        }
        return new ElementCookie(IOHIDElementGetCookiePtr(element));
    }


    /// <summary>
    /// Reads back the pointer stored by SetDeviceQueueRefProperty. The success flags of the helpers
    /// are ignored. On their failure paths they leave the value at zero, so a device without the
    /// property, or a zero device, yields IntPtr.Zero.
    /// </summary>
    public static System.IntPtr ReadDeviceQueueRefProperty(System.IntPtr device)
    {
        long value;
        CfString key = new CfString(QueueRefKeyName);
        if (HidDeviceMonitor.Is64Bit)
        {
            TryGetDeviceLongProperty(device, (System.IntPtr) key, out value);
        }
        else
        {
            uint shortValue;
            TryGetDeviceUIntProperty(device, (System.IntPtr) key, out shortValue);
            // The uint is read back as the signed 32-bit value that was stored, so a pointer at or
            // above 0x80000000 fits the 32-bit IntPtr and keeps its bits.
            value = unchecked((int) shortValue);
        }
        System.GC.KeepAlive(key);
        key.Dispose();
        // In a 64-bit process the long carries the full pointer. In the 32-bit branch it carries
        // the sign-extended int, which the 32-bit IntPtr constructor accepts.
        return new System.IntPtr(value);
    }
}
