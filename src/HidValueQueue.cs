/*
 * Wraps a native macOS HID value queue for one device. Create builds the queue and returns null if
 * that fails. Elements are then added, and ScheduleOnRunLoop registers a native callback and
 * starts the queue. When values arrive, the static OnChange finds this instance by its tracker id
 * and invokes the managed callback, which can drain values with TryReadValue. Dispose unschedules
 * the queue, releases it and unregisters the id.
 */
using Rewired;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils.Attributes;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal sealed class HidValueQueue : IDisposable {

    /// <summary>
    /// An instance is held in valueAvailableCallback so the garbage collector does not reclaim the
    /// delegate while native code holds its function pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] // OS X only
    private delegate void ValueAvailableCallback(IntPtr context, int result, IntPtr sender);

    private IntPtr queueRef;
    private IntPtr runLoopRef;

    private bool isStarted;

    private Action<HidValueQueue> callback;

    /// <summary>
    /// Tracker id passed to native code as callback context; OnChange maps it back to this
    /// instance, and disposing unregisters it.
    /// </summary>
    private readonly uint id;

    private ValueAvailableCallback valueAvailableCallback;

    private bool disposed;

    private HidValueQueue(IntPtr hidDeviceRef, uint size) {
        id = ObjectInstanceTracker.Default.Register(this);

        // On any failure Dispose releases whatever was created and unregisters the id before
        // rethrowing; Create turns the exception into null.
        try {
            if (hidDeviceRef == IntPtr.Zero) throw new ArgumentNullException("hidDeviceRef");

            queueRef = HidNative.IOHIDQueueCreate(CoreFoundationNative2.kCFAllocatorDefault, hidDeviceRef, (NativeIndex)(int)size, HidNative.NoOptions);

            // The queue is attached to the device as a property only when creation succeeded.
            if (queueRef != IntPtr.Zero) HidNative.SetDeviceQueueRefProperty(hidDeviceRef, queueRef);
        } catch {
            Logger.LogWarning("Error creating HID queue!");
            Dispose();
            throw;
        }
    }

    public bool IsStarted {
        get { return isStarted; }
    }

    public void AddElement(HidElement element) {
        if (element == null) return;
        if (element.ElementRef == IntPtr.Zero) return;
        // A native failure is swallowed, so the element is simply not queued.
        try {
            HidNative.IOHIDQueueAddElement(queueRef, element.ElementRef);
        }
        catch {
            // Unsupported on this device.
        }
    }

    public void AddElements(List<HidElement> elements) {
        AddElements(elements, false);
    }

    public void AddElements(List<HidElement> elements, bool recursive) {
        if (elements == null) return;
        int count = elements.Count;
        for (int i = 0; i < count; i++) {
            HidElement e = elements[i];
            AddElement(e);
            if (recursive) AddElements(e.Children, true);
        }
    }

    public void SetValueCallback(Action<HidValueQueue> cb) {
        callback = cb;
    }

    public void ScheduleOnCurrentRunLoop() {
        try {
            ScheduleOnRunLoop(CoreFoundationNative2.CFRunLoopGetCurrent());
        }
        catch {
        }
    }

    /// <summary>
    /// A second call while started does nothing.
    /// </summary>
    public void ScheduleOnRunLoop(IntPtr runLoopRef) { // Mac OS X Only
        if (isStarted) return;

        // We need to keep ref so we can stop
        try {
            // Retained so UnscheduleFromRunLoop can unschedule from and release the same run loop;
            // if retaining fails the queue stays unstarted.
            this.runLoopRef = CoreFoundationNative2.CFRetain(runLoopRef);
        } catch {
            return;
        }

        if (valueAvailableCallback == null) {
            valueAvailableCallback = new ValueAvailableCallback(OnChange);
        }

        try {
            // Register IOHIDValueCallback
            HidNative.IOHIDQueueRegisterValueAvailableCallback(queueRef,
                Marshal.GetFunctionPointerForDelegate(valueAvailableCallback), new IntPtr((int)id));

            HidNative.IOHIDQueueScheduleWithRunLoop(queueRef, this.runLoopRef, CoreFoundationNative2.kCFRunLoopDefaultMode);

            // Before accepting IOHIDValueCallback callbacks, you MUST call IOHIDQueueStart
            HidNative.IOHIDQueueStart(queueRef);
        } catch {
            if (this.runLoopRef != IntPtr.Zero) CoreFoundationNative2.CFRelease(this.runLoopRef);
            return;
        }

        // Set only after registration, scheduling and start all succeeded.
        isStarted = true;
    }

    public void UnscheduleFromRunLoop() {
        if (!isStarted) return;
        try {
            // Native errors are ignored; the state below is reset either way.
            HidNative.IOHIDQueueUnscheduleFromRunLoop(queueRef, runLoopRef, CoreFoundationNative2.kCFRunLoopDefaultMode);
            HidNative.IOHIDQueueStop(queueRef);
            CoreFoundationNative2.CFRelease(this.runLoopRef);
        }
        catch {
        }

        runLoopRef = IntPtr.Zero;
        isStarted = false;
    }

    public bool TryReadValue(ref HidValue result) { // Mac OS X only
        IntPtr hidValueRef;
        try {
            // A zero timeout makes this non-blocking: it returns false when the queue is empty or
            // the native call fails.
            hidValueRef = HidNative.IOHIDQueueCopyNextValueWithTimeout(queueRef, 0.0);
        }
        catch {
            return false;
        }

        if (hidValueRef == IntPtr.Zero) return false;
        result.Initialize(hidValueRef);
        return true;
    }

    // OS X only
    ~HidValueQueue() {
        Dispose(false);
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing) {
        if (disposed) return;
        // From the finalizer only the disposed flag is set; native release and unregistering
        // happen only on explicit Dispose.
        if (disposing) {
            UnscheduleFromRunLoop();
            if (queueRef != IntPtr.Zero) {
                CoreFoundationNative2.CFRelease(queueRef);
                queueRef = IntPtr.Zero;
            }
            ObjectInstanceTracker.Default.Unregister(id);
        }
        disposed = true;
    }

    // Called when value becomes available. This is called once per callback per object
    [MonoPInvokeCallback(typeof(ValueAvailableCallback))]
    private static void OnChange(IntPtr context, int result, IntPtr sender) {
        HidValueQueue q;
        // If the id is no longer registered, the notification is dropped.
        if (ObjectInstanceTracker.Default.TryGetInstance((uint)context.ToInt32(), out q)) q.callback(q);
    }

    public static HidValueQueue Create(IntPtr hidDeviceRef, uint size) {
        // A null device yields null without attempting creation.
        if (hidDeviceRef == IntPtr.Zero) return null;
        try {
            return new HidValueQueue(hidDeviceRef, size);
        } catch {
            return null;
        }
    }
}
