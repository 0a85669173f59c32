/*
 * Watches the macOS IOKit HID manager for joysticks, gamepads and multi-axis controllers, and
 * hands attach, detach and value-update work to a HidDeviceManager. The constructor first
 * registers the instance with ObjectInstanceTracker. It then builds the HidDeviceManager,
 * registers matching dictionaries and static native callbacks that carry the instance ID as
 * context, schedules the manager on the current run loop and opens it. Callbacks map that ID back
 * to the instance and notify the manager. Dispose tears down the manager, then closes, unregisters
 * and releases the native handles in reverse order.
 */
using System;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Attributes;
using Rewired.Utils.Classes.Utility;
using System.Runtime.InteropServices;
using GenericDesktopUsage = HidUsageMapper.GenericDesktop.GenericDesktopUsage;

/// <summary>
/// Owns one IOHIDManager reference and one retained run loop reference, and releases both in
/// _ReleaseIOHIDManager.
/// </summary>
internal sealed class HidDeviceMonitor : IDisposable {

    private System.IntPtr _manager = System.IntPtr.Zero;
    private System.IntPtr _runloop = System.IntPtr.Zero;
    private bool _didSetup;
    private HidDeviceManager _mgr;
    /// <summary>
    /// ID from ObjectInstanceTracker that is passed to native code as the callback context pointer.
    /// </summary>
    private readonly uint _id;

    // Callbacks
    private DeviceMatchingCallback _deviceMatchingCallback;
    /// <summary>
    /// Kept in fields so the delegates stay reachable while native code holds their function
    /// pointers; a collected delegate would leave IOKit calling freed code.
    /// </summary>
    private DeviceRemovalCallback _deviceRemovalCallback;

    /// <summary>
    /// Static, so every monitor reports the setting of the most recently constructed one.
    /// </summary>
    static bool _updateAsync;
    public static bool IsUpdateAsync { get { return _updateAsync; } }

    bool _useCustomDrivers;

    /// <summary>
    /// Is the process running as 64-bit?
    /// </summary>
    public static bool Is64Bit { get { return IntPtr.Size == 8; } }

    /// <summary>
    /// The ID must be registered before _CreateIOHIDManager passes it as callback context, and _mgr
    /// must exist before any matching callback can reach it.
    /// </summary>
    public HidDeviceMonitor(bool updateAsync, bool useCustomDrivers, ElementChangedCallback elementChangedCallback, AttachedCallback attachedCallback, DetachedCallback detachedCallback) {
        // Get instance ID
        _id = ObjectInstanceTracker.Default.Register(this);

        // Store settings
        _useCustomDrivers = useCustomDrivers;
        _updateAsync = updateAsync;

        _mgr = new HidDeviceManager(_useCustomDrivers, elementChangedCallback, attachedCallback, detachedCallback);
        
        // Setup
        _CreateIOHIDManager();
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private bool _isDisposed = false;
    /// <summary>
    /// The _isDisposed guard makes repeated calls no-ops; on the finalizer path (isAlive false) the
    /// tracker unregistration is skipped, but the manager and native handles are still released.
    /// </summary>
    private void Dispose(bool isAlive) {
        if (_isDisposed) return;
        if (isAlive) {
            ObjectInstanceTracker.Default.Unregister(_id);
        }
        if (_mgr != null) {
            _mgr.Dispose();
            _mgr = null;
        }
        // Runs even when setup never completed; inside, only the close step depends on _didSetup.
        _ReleaseIOHIDManager();
        _isDisposed = true;
    }

    ~HidDeviceMonitor() {
        Dispose(false);
    }

    // MARK: - IOHID

    public int RefreshDeviceCount() {
        _mgr.RefreshJoysticks();
        // Counts again after RefreshJoysticks so the result reflects the rescanned list.
        return GetDeviceCount();
    }

    public int GetDeviceCount() {
        // Returns 0 after Dispose, because _mgr has been cleared.
        return _mgr == null ? 0 : _mgr.JoystickCount;
    }

    public HidDevice2[] GetDevices() {
        // Never returns null: a null list from the manager becomes an empty array.
        return _mgr.Joysticks ?? new HidDevice2[0];
    }

    public void PollEvents() {
        // In async mode value updates happen elsewhere, so this does nothing; ProcessEvents
        // updates unconditionally.
        if (!IsUpdateAsync) {
            ProcessEvents();
        }
    }
    public void ProcessEvents() {
        _mgr.UpdateAllValues();
    }

    private void _CreateIOHIDManager() {
        IntPtr criterion = IntPtr.Zero, criteria = IntPtr.Zero;

        // Makes a second call a no-op, so the manager is never created twice.
        if (_didSetup) return;

        // Create the IOHIDManager
        _manager = HidNative.IOHIDManagerCreate(CoreFoundationNative2.kCFAllocatorDefault, HidNative.NoOptions);

        // The do/while(false) lets break skip the remaining filters while still reaching the
        // registration code below.
        do {
            criterion = CoreFoundationNative2.CFArrayCreateMutable(CoreFoundationNative2.kCFAllocatorDefault, (NativeIndex)0, CoreFoundationNative2.kCFTypeArrayCallBacks);
            if (criterion == System.IntPtr.Zero) {
                Logger.LogError("Failed to create array.");
                break;
            }

            // Filter for joysticks
            criteria = _CreateDictionary(HidUsageMapper.GenericDesktopPage, (uint)GenericDesktopUsage.Joystick);
            // A failed dictionary is only logged, and the other usages are still added, so
            // matching covers whatever filters succeeded.
            if (criteria == System.IntPtr.Zero) {
                Logger.LogError("Failed to create joystick dictionary.");
            } else {
                CoreFoundationNative2.CFArrayAppendValue(criterion, criteria);
                // kCFTypeArrayCallBacks makes the array retain the dictionary, so releasing our
                // reference leaves the array as its owner.
                CoreFoundationNative2.CFRelease(criteria);
            }

            // Filter for gamepads
            criteria = _CreateDictionary(HidUsageMapper.GenericDesktopPage, (uint)GenericDesktopUsage.Gamepad);
            if (criteria == System.IntPtr.Zero) {
                Logger.LogError("Failed to create gamepad dictionary.");
            } else {
                CoreFoundationNative2.CFArrayAppendValue(criterion, criteria);
                CoreFoundationNative2.CFRelease(criteria);
            }

            // Filter for multi-axis controllers
            criteria = _CreateDictionary(HidUsageMapper.GenericDesktopPage, (uint)GenericDesktopUsage.MultiAxisController);
            if (criteria == System.IntPtr.Zero) {
                Logger.LogError("Failed to create multi-axis controller dictionary.");
            } else {
                CoreFoundationNative2.CFArrayAppendValue(criterion, criteria);
                CoreFoundationNative2.CFRelease(criteria);
            }
            GC.KeepAlive(criteria);

        } while(false);

        // Register device matching dictionaries
        HidNative.IOHIDManagerSetDeviceMatchingMultiple(_manager, criterion);
        GC.KeepAlive(criterion); // Make sure gc doesn't collect these before the call
        // Our reference to the criteria array is released once it has been handed to the manager.
        CoreFoundationNative2.CFRelease(criterion);

        // Create the callback delegates
        _deviceMatchingCallback = new DeviceMatchingCallback(_DeviceMatchingCallback);
        _deviceRemovalCallback = new DeviceRemovalCallback(_DeviceRemovingCallback);

        // Register device matching and device removal callbacks
        HidNative.IOHIDManagerRegisterDeviceMatchingCallback(_manager, Marshal.GetFunctionPointerForDelegate(_deviceMatchingCallback), new IntPtr((int)_id));
        // The instance ID is cast to int and carried as the context pointer; the callbacks convert
        // it back with ToInt32.
        HidNative.IOHIDManagerRegisterDeviceRemovalCallback(_manager, Marshal.GetFunctionPointerForDelegate(_deviceRemovalCallback), new IntPtr((int)_id));

        // Schedule the manager on the default run loop (this should just be main thread)
        _runloop = CoreFoundationNative2.CFRetain(CoreFoundationNative2.CFRunLoopGetCurrent());
        // Retained so that the same run loop can be unscheduled and released later; callbacks fire
        // only when that run loop runs.
        HidNative.IOHIDManagerScheduleWithRunLoop(_manager, _runloop, CoreFoundationNative2.kCFRunLoopDefaultMode);

        // Open the IOHIDManager
        HidNative.IOHIDManagerOpen(_manager, HidNative.NoOptions);
        _didSetup = true;
    }

    private void _ReleaseIOHIDManager() {
        // Close is skipped if setup never finished; clearing callbacks, unscheduling and releasing
        // still run.
        if (_didSetup) {
            // Close IOHIDManager
            HidNative.IOHIDManagerClose(_manager, HidNative.NoOptions);
        }

        // Clear callbacks
        HidNative.IOHIDManagerRegisterDeviceMatchingCallback(_manager, IntPtr.Zero, IntPtr.Zero);
        // Null pointers detach the callbacks before unscheduling, so no callback can reach a
        // delegate that is being released.
        HidNative.IOHIDManagerRegisterDeviceRemovalCallback(_manager, IntPtr.Zero, IntPtr.Zero);

        // Unschedule from the run loop
        HidNative.IOHIDManagerUnscheduleFromRunLoop(_manager, _runloop, CoreFoundationNative2.kCFRunLoopDefaultMode);
        CoreFoundationNative2.CFRelease(_runloop);

        // Release our managers
        CoreFoundationNative2.CFRelease(_manager);
        _manager = System.IntPtr.Zero;
        // Clearing the flag lets a later _CreateIOHIDManager call build a fresh manager.
        _didSetup = false;
    }

    // MARK: - IOHIDManager callbacks

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void DeviceMatchingCallback(
      nint inContext,
      int inResult,
      nint inSender,
      nint inIOHIDDeviceRef);

    /// <summary>
    /// Static, because native code cannot hold a managed instance; the attribute lets AOT runtimes
    /// produce a callable entry point.
    /// </summary>
    [MonoPInvokeCallback(typeof(DeviceMatchingCallback))]
    static void _DeviceMatchingCallback(
      System.IntPtr inContext,
      int inResult,
      nint inSender,
      nint inIOHIDDeviceRef) {

        HidDeviceMonitor wrapper;
        // Lookup fails once the instance is unregistered, so late callbacks are ignored; the
        // device reference itself is not used.
        if (ObjectInstanceTracker.Default.TryGetInstance<HidDeviceMonitor>((uint)inContext.ToInt32(), out wrapper)) {
            wrapper._mgr.OnJoystickAttached();
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void DeviceRemovalCallback(
      nint inContext,
      int inResult,
      nint inSender,
      nint inIOHIDDeviceRef);

    [MonoPInvokeCallback(typeof(DeviceRemovalCallback))]
    static void _DeviceRemovingCallback(
      System.IntPtr inContext,
      int inResult,
      nint inSender,
      nint inIOHIDDeviceRef) {
        HidDeviceMonitor wrapper;
        // As in matching, the manager is only told that a detach happened, not which device was
        // removed.
        if (ObjectInstanceTracker.Default.TryGetInstance<HidDeviceMonitor>((uint)inContext.ToInt32(), out wrapper)) {
            wrapper._mgr.OnJoystickDetached();
        }
    }


    // MARK: - Unmanaged OS Primitives

    static System.IntPtr _CreateDictionary(uint page, uint usage) {
        // Returns a mutable dictionary that the caller must CFRelease, or Zero if creation failed.
        // A page of 0 leaves it empty; a usage of 0 sets the page key only.
        var dictionary = CoreFoundationNative2.CFDictionaryCreateMutable(CoreFoundationNative2.kCFAllocatorDefault, (NativeIndex)0, CoreFoundationNative2.kCFTypeDictionaryKeyCallBacks, CoreFoundationNative2.kCFTypeDictionaryValueCallBacks);
        // The values are pinned so that CFNumberCreate can read them through stable addresses.
        var nsUsagePage = GCHandle.Alloc(page, GCHandleType.Pinned);
        var nsUsage = GCHandle.Alloc(usage, GCHandleType.Pinned);
        var pageNum = nsUsagePage.AddrOfPinnedObject();
        var usageNum = nsUsage.AddrOfPinnedObject();
        do {
            if (dictionary == IntPtr.Zero) {
                Logger.LogError("CFDictionaryCreateMutable failed.");
                break;
            }
            // For example, GenericDesktopPage with the Joystick usage produces a dictionary
            // holding both the UsagePage and Usage keys.
            if (page > 0) {
                var number = CoreFoundationNative2.CFNumberCreate(CoreFoundationNative2.kCFAllocatorDefault, 9, pageNum);
                if (number == System.IntPtr.Zero) {
                    Logger.LogError("CFNumberCreate(usage page) failed.");
                    // Breaking here still returns the dictionary, left empty, rather than Zero.
                    break;
                }
                CoreFoundationNative2.CFDictionarySetValue(dictionary, (IntPtr)HidDictionaryKeys.UsagePage, number);
                // The dictionary retains the number through its value callbacks, so our own
                // reference is dropped.
                CoreFoundationNative2.CFRelease(number);
                if (usage > 0) {
                    var num = CoreFoundationNative2.CFNumberCreate(CoreFoundationNative2.kCFAllocatorDefault, 9, usageNum);
                    if (num == System.IntPtr.Zero) {
                        Logger.LogError("CFNumberCreate(usage) failed.");
                        break;
                    }
                    CoreFoundationNative2.CFDictionarySetValue(dictionary, (IntPtr)HidDictionaryKeys.Usage, num);
                    CoreFoundationNative2.CFRelease(num);
                }
            }
        } while (false);

        // Freed only after every CFNumberCreate call, since CFNumberCreate copies the value out of
        // the pinned memory.
        nsUsagePage.Free();
        nsUsage.Free();
        GC.KeepAlive(pageNum);
        GC.KeepAlive(usageNum);
        return dictionary;
    }
}
