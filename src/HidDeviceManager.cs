/*
 * Keeps an up-to-date, sorted array of connected HID joystick wrappers and forwards their attach,
 * detach and element-change events to the callbacks given to the constructor. RefreshJoysticks
 * asks IOKit for IOHIDDevice services whose logical devices have the joystick, gamepad or
 * multi-axis controller usage, and drops repeated service and logical-index pairs. It reuses
 * wrappers from the previous refresh that match on ClassGuid and DeviceId, and wraps each other
 * device through a custom driver or the standard OsxJoystick path. Wrappers seen for the first
 * time get this manager as listener, and vanished ones are disposed. SetJoysticks replaces devices
 * and deviceCount together, and UpdateAllValues and disposal rely on that pair.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;
using GenericDesktopUsage = HidUsageMapper.GenericDesktop.GenericDesktopUsage;

internal sealed partial class HidDeviceManager : IDisposable, IElementChangeListener {
    /// <summary>
    /// Current wrappers, sorted by HidDevice2.Compare. The array is null before the first refresh
    /// and after DisposeAllDevicesInternal, and deviceCount is then 0, so loops bounded by
    /// deviceCount never touch a null array.
    /// </summary>
    private HidDevice2[] devices;
    private int deviceCount;
    /// <summary>
    /// When true, SetupHIDDeviceImplementation looks up a driver by vendor and controller id, and a
    /// device without a joystick usage is kept if a driver wraps it.
    /// </summary>
    private readonly bool useCustomDrivers;
    /// <summary>
    /// Any of the three callbacks may be null; every forwarding method below checks before
    /// invoking.
    /// </summary>
    private readonly ElementChangedCallback joystickElementChangedCallback;
    private readonly AttachedCallback joystickAttachedCallback;
    private readonly DetachedCallback joystickDetachedCallback;

    /// <summary>
    /// Returns the field itself, which may be null; each refresh that finds devices installs a new
    /// array.
    /// </summary>
    public HidDevice2[] Joysticks {
        get { return this.devices; }
    }

    public int JoystickCount {
        get { return this.deviceCount; }
    }

    public HidDeviceManager(bool useCustomDrivers, ElementChangedCallback joystickElementChangedCallback, AttachedCallback joystickAttachedCallback, DetachedCallback joystickDetachedCallback) {
        this.useCustomDrivers = useCustomDrivers;
        this.joystickElementChangedCallback = joystickElementChangedCallback;
        this.joystickAttachedCallback = joystickAttachedCallback;
        this.joystickDetachedCallback = joystickDetachedCallback;
    }

    public void RefreshJoysticks() {
        try {
            // Store existing joysticks into list
            var existingDevices = GetExistingDevices();
            // With no previous array, every discovered wrapper counts as new on the first refresh.
            var previousDevices = this.devices ?? new HidDevice2[0];
            // Start listening to each device that was not known before.
            var connectedDevices = new List<HidDevice2>();
            foreach (HidDevice2 device in existingDevices) {
                bool isNew = true;
                foreach (var previousDevice in previousDevices) {
                    // GetExistingDevices hands back reused wrappers as the same objects held in
                    // devices, so this comparison separates reused wrappers from freshly created
                    // ones.
                    if (previousDevice == device) {
                        isNew = false;
                        break;
                    }
                }
                if (isNew) {
                    // Element changes from this device then arrive in the ElementValueChanged_
                    // methods of this manager.
                    device.SetElementChangedDelegate(this);
                    device.StartListening();
                }
                connectedDevices.Add(device);
            }
            // Dispose and destory any devices no longer connected.
            for (int i = 0; i < previousDevices.Length; i++) {
                var device = previousDevices[i];
                if (device == null)
                    continue;
                bool disconnected = true;
                foreach (HidDevice2 existingDevice in connectedDevices) {
                    if (device == existingDevice) {
                        disconnected = false;
                        break;
                    }
                }

                if (!disconnected)
                    continue;
                // Only wrappers absent from the new set are disposed; reused ones stay alive and
                // keep listening.
                device.Dispose();
            }
            connectedDevices.Sort(HidDevice2.Compare);
            // If an exception was thrown before this point, the catch leaves the previous array in
            // place.
            SetJoysticks(connectedDevices.ToArray());

        } catch (Exception) {
            Logger.LogError("Encountered an exception during joystick refresh!");
        }
    }

    /// <summary>
    /// Polls every current wrapper; a null array is never indexed because deviceCount is 0 whenever
    /// devices is null.
    /// </summary>
    public void UpdateAllValues() {
        int length = this.deviceCount;
        for (int i = 0; i < length; i++) {
            HidDevice2 device = this.devices[i];
            if (device == null)
                continue;
            device.UpdateValueOfAllElements();
        }
    }

    /// <summary>
    /// The attach and detach notifications carry no device; they only relay the event to the
    /// optional callback.
    /// </summary>
    public void OnJoystickAttached() {
        if (joystickAttachedCallback != null) {
            joystickAttachedCallback();
        }
    }

    public void OnJoystickDetached() {
        if (joystickDetachedCallback != null) {
            joystickDetachedCallback();
        }
    }

    /// <summary>
    /// The second callback argument tags the element kind: 0 for X here, 1 for Y, 2 for other axes,
    /// 3 for POV and 4 for buttons. X and Y always pass element index 0.
    /// </summary>
    public void ElementValueChanged_XAxis(JoystickEventSource joystick, int stickIndex, int value) {
        if (joystickElementChangedCallback != null) {
            joystickElementChangedCallback(joystick, 0, stickIndex, 0, value);
        }
    }
    public void ElementValueChanged_YAxis(JoystickEventSource joystick, int stickIndex, int value) {
        if (joystickElementChangedCallback != null) {
            joystickElementChangedCallback(joystick, 1, stickIndex, 0, value);
        }
    }
    public void ElementValueChanged_OtherAxis(JoystickEventSource joystick, int stickIndex, int elementIndex, int value) {
        if (joystickElementChangedCallback != null) {
            joystickElementChangedCallback(joystick, 2, stickIndex, elementIndex, value);
        }
    }
    public void ElementValueChanged_Pov(JoystickEventSource joystick, int stickIndex, int elementIndex, int value) {
        if (joystickElementChangedCallback != null) {
            joystickElementChangedCallback(joystick, 3, stickIndex, elementIndex, value);
        }
    }
    public void ElementValueChanged_Button(JoystickEventSource joystick, int buttonIndex, int value) {
        if (joystickElementChangedCallback != null) {
            // For buttons the index is passed in the element position and the stick slot is 0.
            // The order differs from the axis callbacks.
            joystickElementChangedCallback(joystick, 4, 0, buttonIndex, value);
        }
    }

    /// <summary>
    /// A service id paired with a logical device index, recorded only by RemoveDuplicateDevices so
    /// a logical device found under more than one usage is kept once.
    /// </summary>
    private struct DeviceInterface {
        public uint DeviceService;
        public int LogicalDeviceIndex;
        public DeviceInterface(uint deviceSvc, int logicalDeviceIndex) {
            this.DeviceService = deviceSvc;
            this.LogicalDeviceIndex = logicalDeviceIndex;
        }
    }

    /// <summary>
    /// Walks the discovered list from the end so that RemoveAt(i) never shifts an entry that has
    /// not been visited yet. The result mixes reused and newly wrapped devices and is sorted.
    /// </summary>
    private List<HidDevice2> GetExistingDevices() {
        List<HidDevice> discoveredDevices = DiscoverDevices();
        var list = new List<HidDevice2>();
        for (int i = discoveredDevices.Count - 1; i >= 0; i--) {
            HidDevice device = discoveredDevices[i];
            if (device == null)
                continue;
            // A discovered device whose ClassGuid and service match a wrapper from the last refresh
            // reuses that wrapper. The freshly created HidDevice is disposed so each physical device
            // keeps a single live wrapper and keeps its listener; identical devices, which share a
            // ClassGuid, are told apart by their service.
            int existingIndex = FindDeviceIndex(this.devices, device.ClassGuid, device.DeviceId);
            if (existingIndex >= 0) {
                device.Dispose();
                discoveredDevices.RemoveAt(i);
                list.Add(this.devices[existingIndex]);
                continue;
            }
            // A null result means the device was rejected, for example a non-joystick without
            // custom drivers, and the raw HidDevice is disposed.
            HidDevice2 newDevice = SetupHIDDeviceImplementation(device);
            if (newDevice != null) {
                list.Add(newDevice);
            } else {
                device.Dispose();
                discoveredDevices.RemoveAt(i);
            }
        }
        list.Sort(HidDevice2.Compare);
        return list;
    }

    /// <summary>
    /// The three RemoveDuplicateDevices calls share one deviceInterfaces list, so their order
    /// decides which list keeps a repeated device. For example, if service 42 with logical index 3
    /// is in both joysticks and gamepads, the joysticks call records it and the gamepads call
    /// disposes and removes the copy.
    /// </summary>
    private List<HidDevice> DiscoverDevices() {
        // Must run before enumeration, because GetDeviceInterfaceForSVC calls
        // ControllerDeviceFilter.IsDeviceIgnored on each device.
        ControllerDeviceFilter.EnsureInitialized();
        // Generic desktop page: joysticks, gamepads and multi-axis controllers.
        List<HidDevice> joysticks = FindDevicesByUsage(HidUsageMapper.GenericDesktopPage, (uint)GenericDesktopUsage.Joystick, false);
        List<HidDevice> gamepads = FindDevicesByUsage(HidUsageMapper.GenericDesktopPage, (uint)GenericDesktopUsage.Gamepad, false);
        List<HidDevice> multiAxisControllers = FindDevicesByUsage(HidUsageMapper.GenericDesktopPage, (uint)GenericDesktopUsage.MultiAxisController, false);
        var deviceInterfaces = new List<DeviceInterface>();
        RemoveDuplicateDevices(joysticks, deviceInterfaces);
        RemoveDuplicateDevices(gamepads, deviceInterfaces);
        RemoveDuplicateDevices(multiAxisControllers, deviceInterfaces);
        // Capacity is the sum of the three lists; null entries are skipped and the merged list is
        // re-sorted by CompareDevices.
        var list = new List<HidDevice>(joysticks.Count + gamepads.Count + multiAxisControllers.Count);
        for (int i = 0; i < joysticks.Count; i++) {
            if (joysticks[i] != null)
                list.Add(joysticks[i]);
        }
        for (int i = 0; i < gamepads.Count; i++) {
            if (gamepads[i] != null)
                list.Add(gamepads[i]);
        }
        for (int i = 0; i < multiAxisControllers.Count; i++) {
            if (multiAxisControllers[i] != null)
                list.Add(multiAxisControllers[i]);
        }
        list.Sort(HidDevice.CompareDevices);
        return list;
    }

    /// <summary>
    /// Scans from the end so removals are safe. Within one list, the last occurrence of a pair is
    /// kept, and any earlier repeat is disposed.
    /// </summary>
    private static void RemoveDuplicateDevices(List<HidDevice> devices, List<DeviceInterface> deviceInterfaces) {
        for (int index = devices.Count - 1; index >= 0; index--) {
            if (devices[index] == null)
                continue;
            // The stored DeviceService is compared with the device's DeviceId, the same value
            // recorded on the else branch.
            if (deviceInterfaces.FindIndex(x => x.DeviceService == devices[index].DeviceId && x.LogicalDeviceIndex == devices[index].LogicalDeviceIndex) >= 0) {
                devices[index].Dispose();
                devices.RemoveAt(index);
            } else {
                deviceInterfaces.Add(new DeviceInterface(devices[index].DeviceId, devices[index].LogicalDeviceIndex));
            }
        }
    }

    /// <summary>
    /// Every IOHIDDevice service is visited; GetDeviceInterfaces keeps the logical devices whose
    /// top-level element has this usage. The matching dictionary is consumed by the lookup.
    /// </summary>
    private List<HidDevice> FindDevicesByUsage(uint usagePage, uint usage, bool securityAgentIsDisabled) {
        return GetDeviceInterfaces(IoKitService.IOServiceMatching("IOHIDDevice"), usagePage, usage, securityAgentIsDisabled);
    }

    /// <summary>
    /// Returns an empty list when IOKit yields no iterator. Each service object is released after
    /// its inspection even if that inspection threw, and the iterator is released in the finally
    /// block.
    /// </summary>
    private List<HidDevice> GetDeviceInterfaces(IntPtr key, uint usagePage, uint usage, bool securityAgentIsDisabled) {
        uint serviceIterator = 0u;
        var devices = new List<HidDevice>();

        try {

            IoKitService.IOServiceGetMatchingServices(0u, key, out serviceIterator);
            if (serviceIterator == 0)
                return new List<HidDevice>();

            uint deviceSvc;
            while ((deviceSvc = IoKitService.IOIteratorNext(serviceIterator)) != 0) {
                try {
                    // The empty catch below skips a service that throws and lets enumeration
                    // continue with the next one.
                    GetDeviceInterfaceForSVC(deviceSvc, usagePage, usage, securityAgentIsDisabled, devices);
                } catch {
                }

                IoKitService.IOObjectRelease(deviceSvc);

            }

            devices.Sort(HidDevice.CompareDevices);

        } finally { if (serviceIterator != 0) IoKitService.IOObjectRelease(serviceIterator); }

        return devices;
    }

    /// <summary>
    /// Opens the service once with index -1 for inspection, then creates a separate HidDevice for
    /// each element index whose usage page and id match. Example: two matching elements, one
    /// yielding a device with elements and one without, so the first is added and the second
    /// disposed. If none has elements, all are disposed and nothing is added. deviceInfo is always
    /// disposed in the finally block.
    /// </summary>
    private void GetDeviceInterfaceForSVC(uint deviceSvc, uint usagePage, uint usage, bool securityAgentIsDisabled, List<HidDevice> deviceList) {
        bool addedToList = false;
        List<HidDevice> addedInterfaces = null;
        if (deviceList == null) {
            deviceList = new List<HidDevice>();
        }

        var deviceInfo = HidDevice.Create(deviceSvc, -1);
        if (deviceInfo == null) { return; }

        try {
            // The ignore-list and InternalId checks apply only to Variant 0, and they return
            // before any logical device is created. The casts keep the low 16 bits of the ids.
            if (deviceInfo.Variant == 0) {
                if (securityAgentIsDisabled && deviceInfo.InternalId == 0L) { return; }
                if (ControllerDeviceFilter.IsDeviceIgnored((ushort)deviceInfo.HidVendorId, (ushort)deviceInfo.ControllerId)) { return; }
            }

            addedInterfaces = new List<HidDevice>();
            int length = deviceInfo.ElementCount;
            for (int k = 0; k < length; k++) {
                HidElement element = deviceInfo.Elements[k];
                if (element.Usage.UsagePage != usagePage || element.Usage.UsageId != usage)
                    continue;
                HidDevice logicalDevice = HidDevice.Create(deviceSvc, k);
                if (logicalDevice == null)
                    continue;
                addedInterfaces.Add(logicalDevice);
                // One logical device with elements is enough to keep the matching set.
                addedToList |= logicalDevice.HasElements;
            }

            if (addedToList) {
                foreach (HidDevice device in addedInterfaces) {
                    if (device.HasElements) {
                        deviceList.Add(device);
                    } else {
                        device.Dispose();
                    }
                }
                return;
            }

            foreach (HidDevice device in addedInterfaces) {
                device.Dispose();
            }

        } finally {
            deviceInfo.Dispose();
        }
    }

    /// <summary>
    /// With custom drivers, a found driver sets Mode to Custom and wraps the device. If no driver
    /// is found or wrapping fails, a non-joystick returns null and a joystick falls through to
    /// OsxJoystick.TryCreate.
    /// </summary>
    private HidDevice2 SetupHIDDeviceImplementation(HidDevice device) {
        if (device == null) { return null; }

        // Don't add non-joystick for default drivers.
        bool notJoystick = (device.PrimaryUsagePage != HidUsageMapper.GenericDesktopPage || !HidUsageMapper.GenericDesktop.IsJoystick(device.PrimaryUsage));
        if (notJoystick && !useCustomDrivers) {
            return null;
        }
        try {
            if (useCustomDrivers) {
                int driverId = HIDDeviceDriver.FindDriverId(device.HidVendorId, device.ControllerId);
                if (driverId >= 0) {
                    // The same handler is given to the driver's init arguments through WriteReport
                    // and to the wrapper created from the driver.
                    var outputReportHandler = new HidOutputReportHandler(device.SendOutputReport);
                    device.Mode = HidDevice.OperatingMode.Custom;

                    var driver = HIDDeviceDriver.GetDriver(driverId, new HIDDeviceDriver.InitArgs(ReInput.configVars.updateLoop, device.ConnectionType, 65535, -65535, -1, 4500, device.InputReportSize, device.OutputReportSize, device.SendOutputReport, outputReportHandler.WriteReport));
                    if (driver != null) {
                        var joystick = IDeviceElementNames.Create(device, driver, outputReportHandler);
                        if (joystick == null) {
                            // Throwing here lands in the catch, which falls through to the standard
                            // OsxJoystick path for a joystick and returns null for anything else.
                            throw new Exception();
                        }
                        return joystick;
                    }
                }
                if (notJoystick) {
                    return null;
                }
            }
        } catch {
            if (notJoystick) {
                return null;
            }
        }

        // A mode changed from its default, as when Custom was set before a failed driver path, is
        // put back to Standard before the standard wrapper is tried.
        if (device.Mode != default(HidDevice.OperatingMode)) {
            device.Mode = HidDevice.OperatingMode.Standard;
        }
        return OsxJoystick.TryCreate(device);
    }

    /// <summary>
    /// Assigning the array already held is a no-op. Otherwise the count is taken from the new
    /// array's length.
    /// </summary>
    private void SetJoysticks(HidDevice2[] connectedDevices) {
        if (this.devices == connectedDevices)
            return;
        this.devices = connectedDevices;
        // JoystickCount is always the length of the current array, so loops bounded by deviceCount stay
        // inside devices.
        this.deviceCount = this.Joysticks.Length;
    }

    /// <summary>
    /// Linear search by ==, bounded by deviceCount; it returns -1 when the array is null or the
    /// joystick is not present.
    /// </summary>
    private int FindDeviceIndex(JoystickEventSource joystick) {
        if (devices == null) {
            return -1;
        }
        int length = this.deviceCount;
        for (int i = 0; i < length; i++) {
            if (devices[i] == joystick) {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Matches on both ClassGuid and DeviceId and skips null slots; it returns the first hit or -1,
    /// including for a null array.
    /// </summary>
    private int FindDeviceIndex(HidDevice2[] devices, System.Guid classGuid, uint deviceId) {
        if (devices != null) {
            int length = devices.Length;
            for (int i = 0; i < length; i++) {
                var device = devices[i];
                if (device == null)
                    continue;
                if (device.ClassGuid == classGuid && device.DeviceId == deviceId) {
                    return i;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// After the wrappers are disposed and devices is cleared, the refresh finds no previous
    /// wrappers, so every device is wrapped again and starts listening anew.
    /// </summary>
    private void RemoveAllJoysticks_Internal() {
        DisposeAllDevicesInternal();
        RefreshJoysticks();
    }

    /// <summary>
    /// Disposes every wrapper, then clears the array and count together so later loops see zero
    /// devices.
    /// </summary>
    private void DisposeAllDevicesInternal() {
        int length = this.deviceCount;
        for (int i = 0; i < length; i++) {
            var device = this.devices[i];
            if (device == null)
                continue;
            device.Dispose();
        }
        this.devices = null;
        this.deviceCount = 0;
    }

    /// <summary>
    /// The finalizer only marks the object disposed; wrappers are disposed only through Dispose().
    /// </summary>
    ~HidDeviceManager() {
        Dispose(false);
    }

    public void Dispose() {
        Dispose(true);
        // Take the object off the Finalization queue to prevent finalization code for this object from executing a second time.
        GC.SuppressFinalize(this);
    }

    private bool disposed;
    /// <summary>
    /// The disposed flag makes repeated calls do nothing; only the managed path disposes the device
    /// wrappers.
    /// </summary>
    private void Dispose(bool disposeManaged) {
        if (disposed)
            return;

        if (!disposeManaged) {
            disposed = true;
            return;
        }

        DisposeAllDevicesInternal();
        disposed = true;
    }

}
