using Rewired;

using System;

/// <summary>
/// Receives input reports for one native device through a callback scheduled on the run loop of the
/// thread that calls Start. Start and Stop do nothing when the device reference is zero.
/// </summary>
internal sealed class HidInputReader : IDisposable {
    public event InputReportHandler InputReportReceived;


    /// <summary>
    /// Initializes a new instance of the <see cref="HidInputReader"/> class.
    /// </summary>
    /// <param name="deviceRef">Device reference.</param>
    /// <param name="maxInputReportSize">Maximum input report size.</param>
    public HidInputReader(IntPtr deviceRef, int maxInputReportSize) {
        this.deviceRef = deviceRef;
        this.maxInputReportSize = maxInputReportSize;
        // The native callback is static and gets only this id as its context, so the tracker is
        // how a report finds its reader again.
        instanceId = Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Register(this);
    }

    /// <summary>
    /// Initializes this instance.
    /// </summary>
    public void Initialize() {
    }

    /// <summary>
    /// Starts receiving input reports.
    /// </summary>
    public void Start() {
        // Every step must succeed before the reader counts as running; a failed or throwing step
        // leaves isRunning false, so a later Start retries and reuses any buffer or delegate
        // already created. A failed schedule undoes the registration and the resources, since
        // Stop does nothing for a reader that is not running.
        if(deviceRef == IntPtr.Zero) {
            return;
        }

        if(isRunning) {
            return;
        }

        try {
            if(!CreateResources()) {
                return;
            }

            if(!RegisterInputReportCallback()) {
                return;
            }

            if(!ScheduleWithRunLoop()) {
                UnregisterInputReportCallback();
                ReleaseResources();
                return;
            }
        } catch(Exception) {
            return;
        }

        isRunning = true;
    }

    /// <summary>
    /// Stops receiving input reports.
    /// </summary>
    public void Stop() {
        if(deviceRef == IntPtr.Zero) {
            return;
        }

        if(!isRunning) {
            return;
        }

        try {
            // Unscheduling and unregistering happen before the buffer is disposed so the device
            // stops writing into it and stops calling back first.
            UnscheduleFromRunLoop();
            UnregisterInputReportCallback();
            ReleaseResources();
        } catch { }
        // The reader is marked stopped even when a step throws, so Stop never runs twice for one
        // Start.
        isRunning = false;
    }

    /// <summary>
    /// Creates the report buffer and the native callback.
    /// </summary>
    /// <returns><c>true</c>, if the resources were created, <c>false</c> otherwise.</returns>
    private bool CreateResources() {
        try {
            if(reportBuffer == null) {
                reportBuffer = new Rewired.Utils.Classes.Data.NativeBuffer(maxInputReportSize);
            }

            if(inputReportCallback == null) {
                // The delegate is kept in a field so it stays reachable for as long as native code
                // may call it.
                inputReportCallback = new HidNative.InputReportCallback(OnInputReport);
            }
            return true;
        } catch(Exception) {
            return false;
        }
    }

    /// <summary>
    /// Releases the report buffer and the native callback.
    /// </summary>
    /// <returns><c>true</c>, if the resources were released, <c>false</c> otherwise.</returns>
    private bool ReleaseResources() {
        try {
            if(reportBuffer != null) {
                reportBuffer.Dispose();
                reportBuffer = null;
            }
            if(inputReportCallback != null) {
                inputReportCallback = null;
            }

            return true;
        } catch(Exception) {
            return false;
        }
    }

    /// <summary>
    /// Registers the input report callback.
    /// </summary>
    /// <returns><c>true</c>, if input report callback was registered, <c>false</c> otherwise.</returns>
    private bool RegisterInputReportCallback() {
        try {
            // The id travels as the context pointer and is cast back to uint in OnInputReport;
            // both sides must use the same conversion.
            HidNative.IOHIDDeviceRegisterInputReportCallback(deviceRef, reportBuffer, reportBuffer.Length, inputReportCallback, new System.IntPtr((int) instanceId));
            return true;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Unregisters the input report callback.
    /// </summary>
    /// <returns><c>true</c>, if input report callback was unregistered, <c>false</c> otherwise.</returns>
    private bool UnregisterInputReportCallback() {
        try {
            // Registering a null callback with an empty buffer detaches the earlier registration.
            HidNative.IOHIDDeviceRegisterInputReportCallback(deviceRef, IntPtr.Zero, 0, null, IntPtr.Zero);
            return true;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Schedules with run loop.
    /// </summary>
    /// <returns><c>true</c>, if with run loop was scheduled, <c>false</c> otherwise.</returns>
    private bool ScheduleWithRunLoop() {
        if(deviceRef == IntPtr.Zero) {
            return false;
        }

        IntPtr currentRunLoop;
        try {
            currentRunLoop = CoreFoundationNative2.CFRunLoopGetCurrent();
        } catch {
            return false;
        }

        try {
            // The run loop is retained so it stays valid until UnscheduleFromRunLoop releases it
            // with the same mode.
            runLoop = CoreFoundationNative2.CFRetain(currentRunLoop);
        } catch {
            return false;
        }

        try {
            HidNative.IOHIDDeviceScheduleWithRunLoop(deviceRef, runLoop, CoreFoundationNative2.kCFRunLoopDefaultMode);
        } catch {
            if(runLoop != IntPtr.Zero) {
                // Undoes the retain when scheduling fails, because Stop is never reached when
                // Start fails.
                CoreFoundationNative2.CFRelease(runLoop);
            }
            return false;
        }

        return true;
    }

    /// <summary>
    /// Unschedules from run loop.
    /// </summary>
    /// <returns><c>true</c>, if from run loop was unscheduled, <c>false</c> otherwise.</returns>
    private bool UnscheduleFromRunLoop() {
        if(deviceRef == IntPtr.Zero) {
            return false;
        }

        if(runLoop == IntPtr.Zero) {
            return false;
        }

        try {
            HidNative.IOHIDDeviceUnscheduleFromRunLoop(deviceRef, runLoop, CoreFoundationNative2.kCFRunLoopDefaultMode);
        } catch {
            return false;
        }

        try {
            CoreFoundationNative2.CFRelease(runLoop);
        } catch {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Marked for ahead-of-time platforms, where native code can call back only into static
    /// methods.
    /// </summary>
    [Rewired.Utils.Attributes.MonoPInvokeCallback(typeof(HidNative.InputReportCallback))]
    private static void OnInputReport(IntPtr context, int result, IntPtr sender, HidReportKind type, uint reportId, IntPtr report, NativeIndex reportLength) {
        // Reports that carry an error, are of a non-zero type, are empty or have no data are
        // dropped.
        if(result != 0) {
            return;
        }

        if(type != HidReportKind.Input) {
            return;
        }

        if(reportLength <= 0) {
            return;
        }

        if(report == IntPtr.Zero) {
            return;
        }

        HidInputReader reader;
        // A reader already disposed is no longer in the tracker, so late callbacks end here.
        if(!Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.TryGetInstance<HidInputReader>((uint) context.ToInt32(), out reader)) {
            return;
        }

        // The handler is read once into a local so a concurrent unsubscribe cannot null it between
        // the check and the call.
        InputReportHandler handler = reader.InputReportReceived;

        if(handler == null) {
            return;
        }

        // The report pointer refers to the native buffer and is valid only during this call;
        // subscribers must copy what they keep.
        handler.Invoke(reportId, report, (int) reportLength, Rewired.ReInput.realTime);
    }

    /// <summary>
    /// Releases unmanaged resources and performs other cleanup operations before the <see cref="HidInputReader"/> is reclaimed by garbage collection.
    /// </summary>
    ~HidInputReader() {
        // The finalizer only marks the reader disposed; native cleanup and tracker removal happen
        // only through Dispose.
        Dispose(false);
    }

    /// <summary>
    /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
    /// </summary>
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Stops the reader and unregisters it from the instance tracker when disposing.
    /// </summary>
    private void Dispose(bool disposing) {
        if(disposed) {
            return;
        }

        if(disposing) {
            Stop();
            Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Unregister(instanceId);
        }
        disposed = true;
    }

    private readonly IntPtr deviceRef;
    private readonly int maxInputReportSize;
    private readonly uint instanceId;
    private IntPtr runLoop;
    private Rewired.Utils.Classes.Data.NativeBuffer reportBuffer;
    private HidNative.InputReportCallback inputReportCallback;
    private bool isRunning;
    public delegate void InputReportHandler(uint reportId, IntPtr report, int reportLength, double timestamp);
    private bool disposed;
}
