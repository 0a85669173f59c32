/// <summary>
/// Bridges HID joystick devices into Rewired: a HidDeviceMonitor reports element changes, attaches
/// and detaches through callbacks, and each call to Update turns these into per-controller axis and
/// button values. Element callbacks are queued as pooled events under queueLock and applied during
/// Update. An attach or detach clears that queue, stops accepting events and marks a refresh; on
/// the next Update the manager snapshots the devices and, if the set changed, rebuilds its
/// ManagedJoystick wrappers. During a rebuild, ids come first from the previous wrappers, then from
/// JoystickRegistry records that outlive disconnects, and only then are newly issued, after which
/// connect and disconnect events are raised. Initialize must run before Update, and OnDestroy
/// releases the monitor, the sleep helper and the focus subscription.
/// </summary>
internal class JoystickInputManager : Rewired.PlatformInputManager {
    public const bool DisabledFlag = false;
    public const bool EnabledFlag = true;
    /// <summary>
    /// Read once in Initialize, to pass the enhanced device support setting to the monitor.
    /// </summary>
    private Rewired.Data.ConfigVars configVars;
    private HidDeviceMonitor deviceMonitor;
    /// <summary>
    /// Number of entries in joysticks that every per-frame loop visits; only RebuildJoystickList
    /// sets it, to the size of the device snapshot it was given.
    /// </summary>
    private int joystickCount;
    /// <summary>
    /// Replaced by a new list on every rebuild, and sorted by inputManagerId once AssignJoystickIds
    /// has run.
    /// </summary>
    private System.Collections.Generic.List<ManagedJoystick> joysticks;
    /// <summary>
    /// Records of joysticks that have held ids. They are kept across disconnects, so a device that
    /// returns can get its earlier ids back through AssignIdsFromRegistry.
    /// </summary>
    private JoystickRegistry registry;
    /// <summary>
    /// Set by the attach and detach path and consumed at the start of the next Update. A device
    /// change reported during PollEvents therefore takes effect one frame later.
    /// </summary>
    private bool refreshPending;
    private System.Action<int, Rewired.ControllerDataUpdater> inputDataUpdateDelegate;
    /// <summary>
    /// Filled by OnElementChanged, drained by ProcessEventQueue and emptied by ClearEventQueue, all
    /// under queueLock.
    /// </summary>
    private System.Collections.Generic.Queue<PooledInputEvent> eventQueue;
    /// <summary>
    /// False from a device change until the refresh finishes. OnElementChanged drops callbacks
    /// meanwhile, so no event is queued against a device set that is about to be replaced.
    /// </summary>
    private bool acceptingEvents;
    private Rewired.PlatformInputManager primaryManager;
    /// <summary>
    /// Its HadInput is handed to each ManagedJoystick as the wake callback. Update ticks it once
    /// per frame, after all joysticks have been read.
    /// </summary>
    private Rewired.OSX.SystemSleepHelper sleepHelper;
    /// <summary>
    /// Guards eventQueue for every enqueue, drain and clear.
    /// </summary>
    private readonly object queueLock;
    /// <summary>
    /// Handed to each ManagedJoystick, which calls it with its own hardware info to obtain a map.
    /// </summary>
    private System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap;
    /// <summary>
    /// Called only for joysticks that got no rewiredId from a previous wrapper or a registry
    /// record.
    /// </summary>
    private System.Func<int> getNewJoystickId;
    public JoystickInputManager(Rewired.Data.ConfigVars configVars, System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, System.Func<int> getNewJoystickId) {
        queueLock = new object();
        this.configVars = configVars;
        getHardwareJoystickMap = getHardwareJoystickMap_InputManager;
        this.getNewJoystickId = getNewJoystickId;
        primaryManager = this;
        // Created once and cached, so GetInputDataUpdateDelegate returns the same delegate
        // instance on every call.
        inputDataUpdateDelegate = UpdateControllerData;
        joysticks = new System.Collections.Generic.List<ManagedJoystick>();
        sleepHelper = new Rewired.OSX.SystemSleepHelper();
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override int deviceCount {
        get {
            return joystickCount;
        }
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.PlatformInputManager primaryInputManager {
        get {
            return primaryManager;
        }
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IInputSource inputSource {
        get {
            return null;
        }
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.InputSource inputSourceType {
        get {
            return Rewired.InputSource.OSX;
        }
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override void Initialize() {
        // The registry, queue and monitor are built here rather than in the constructor, so Update
        // and the monitor callbacks depend on Initialize having run first.
        registry = new JoystickRegistry();
        // The initial capacity of 24 equals the PooledInputEvent pool size; the queue still grows
        // if more events arrive before a drain.
        eventQueue = new System.Collections.Generic.Queue<PooledInputEvent>(24);
        // The monitor reports element changes, attaches and detaches through these three
        // callbacks. The enhanced device support flag comes from the config vars.
        deviceMonitor = new HidDeviceMonitor(true, configVars.GetPlatformVar_useEnhancedDeviceSupport(), new ElementChangedCallback(OnElementChanged), new AttachedCallback(OnDeviceAttached), new DetachedCallback(OnDeviceDetached));
        // A focus loss can discard queued events; see OnApplicationFocusChanged.
        Rewired.ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override void Update(Rewired.UpdateLoopType currentUpdateLoop) {
        // Frame order: apply a pending refresh, poll the monitor so its callbacks run, set each
        // button's update loop, apply queued stick events, read every joystick through its map,
        // then clear per-frame button flags. Queued events are applied before the map reads, so
        // values that arrived this frame are seen this frame.
        if (refreshPending) {
            RefreshDevices();
        }
        // Attach, detach and element callbacks fire from here. A device change only sets
        // refreshPending, so the new device set is picked up on the next Update.
        deviceMonitor.PollEvents();
        for (int i = 0; i < joystickCount; i++) {
            ManagedJoystick joystick = joysticks[i];
            if (joystick != null) {
                // Runs before ProcessEventQueue and UpdateJoysticks, which write this frame's
                // button values.
                joystick.ApplyUpdateLoop(currentUpdateLoop);
            }
        }
        ProcessEventQueue();
        UpdateJoysticks();
        for (int i = 0; i < joystickCount; i++) {
            ManagedJoystick joystick = joysticks[i];
            if (joystick != null) {
                // Runs only after every read of the frame. It clears pressed-this-frame flags and
                // tells the native device that its update has finished.
                joystick.FinishFrame();
            }
        }
        // Ticked after the reads, during which joysticks may have called HadInput.
        sleepHelper.Update();
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override void OnDestroy() {
        // The null checks let OnDestroy run twice, or before Initialize, without touching a
        // monitor that was already released.
        if (deviceMonitor != null) {
            deviceMonitor.Dispose();
            deviceMonitor = null;
        }
        if (sleepHelper != null) {
            sleepHelper.Dispose();
            sleepHelper = null;
        }
        Rewired.ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override System.Action<int, Rewired.ControllerDataUpdater> GetInputDataUpdateDelegate() {
        return inputDataUpdateDelegate;
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override void UpdateControllerData(int inputManagerId, Rewired.ControllerDataUpdater data) {
        // Linear search by inputManagerId. A miss is logged and nothing is written to data.
        for (int i = 0; i < joystickCount; i++) {
            if (joysticks[i].inputManagerId == inputManagerId) {
                // FillData throws if the data object's axis or button counts differ from the
                // joystick's mapped counts.
                joysticks[i].FillData(data);
                return;
            }
        }
        Rewired.Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected() {
        // The refresh itself waits for the next Update. Until then, element events are dropped.
        refreshPending = true;
        acceptingEvents = false;
        // Listeners hear of the change right away, before the joystick list has been rebuilt.
        if (_SystemDeviceConnectedEvent != null) {
            _SystemDeviceConnectedEvent();
        }
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected() {
        // Same steps as SystemDeviceConnected. Both directions lead to the same two-way comparison
        // in RefreshDevices.
        refreshPending = true;
        acceptingEvents = false;
        if (_SystemDeviceDisconnectedEvent != null) {
            _SystemDeviceDisconnectedEvent();
        }
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId) {
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource() {
        return null;
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
        return null;
    }
    private void RebuildJoystickList(System.Collections.Generic.List<HidDevice2> devices) {
        // Builds fresh wrappers for the snapshot, carries ids and state over from old wrappers or
        // the registry, then reports the differences. Example: old list A, B where B has gone
        // inactive, new snapshot A', C. B moves to inactive and is reported disconnected, A'
        // matches A and is not reported, and C is reported connected.
        System.Collections.Generic.List<ManagedJoystick> previous = joysticks;
        int previousCount = joystickCount;
        joysticks = new System.Collections.Generic.List<ManagedJoystick>();
        joystickCount = devices.Count;
        System.Collections.Generic.List<ManagedJoystick> inactive = new System.Collections.Generic.List<ManagedJoystick>();
        // Walks backward so RemoveAt does not shift entries not yet visited. Inactive wrappers are
        // taken out of previous so they can neither pass on their ids nor be matched below.
        for (int i = previousCount - 1; i >= 0; i--) {
            if (previous[i] != null && !previous[i].IsActive) {
                inactive.Add(previous[i]);
                previous.RemoveAt(i);
            }
        }
        // Recounted after the removals, so the later loops index only the previous wrappers that
        // remain.
        previousCount = (previous != null) ? previous.Count : 0;
        for (int i = 0; i < joystickCount; i++) {
            // hardwareIndex is the position in the snapshot. Each new wrapper starts with both ids
            // at -1 until AssignJoystickIds runs.
            ManagedJoystick joystick = new ManagedJoystick(devices[i], i, getHardwareJoystickMap, sleepHelper.HadInput);
            joysticks.Add(joystick);
        }
        // Gives every new wrapper its ids and reorders joysticks by inputManagerId.
        AssignJoystickIds(previousCount, joystickCount, previous, joysticks);
        for (int i = 0; i < joystickCount; i++) {
            // Raised for every joystick, new or carried over, and before any connect or disconnect
            // event.
            if (_UpdateControllerInfoEvent != null) {
                _UpdateControllerInfoEvent(new Rewired.UpdateControllerInfoEventArgs((Rewired.Interfaces.IInputManagerJoystickPublic)joysticks[i]));
            }
        }
        System.Collections.Generic.List<ManagedJoystick> connected = new System.Collections.Generic.List<ManagedJoystick>();
        System.Collections.Generic.List<ManagedJoystick> disconnected = new System.Collections.Generic.List<ManagedJoystick>();
        // Inactive wrappers count as disconnected even though they were removed from previous
        // above.
        disconnected.AddRange(inactive);
        // A new wrapper whose device matches none of the remaining previous devices is newly
        // connected. The reverse loop below finds previous devices with no new match, and both use
        // the exact form of Matches.
        for (int n = 0; n < joystickCount; n++) {
            bool found = false;
            for (int p = 0; p < previousCount; p++) {
                if (joysticks[n].nativeJoystick.Matches(previous[p].nativeJoystick, true)) {
                    found = true;
                    break;
                }
            }
            if (!found) {
                connected.Add(joysticks[n]);
            }
        }
        for (int q = 0; q < previousCount; q++) {
            bool found = false;
            for (int s = 0; s < joystickCount; s++) {
                if (previous[q].nativeJoystick.Matches(joysticks[s].nativeJoystick, true)) {
                    found = true;
                    break;
                }
            }
            if (!found) {
                disconnected.Add(previous[q]);
            }
        }
        // Disconnects are raised before connects.
        for (int t = 0; t < disconnected.Count; t++) {
            NotifyConnectionChanged(disconnected[t], false);
        }
        for (int u = 0; u < connected.Count; u++) {
            NotifyConnectionChanged(connected[u], true);
        }
        // Events are accepted again only once ids and notifications have been settled.
        acceptingEvents = true;
    }
    private void ProcessEventQueue() {
        // Drains the whole queue under the lock, so callbacks cannot add to it while it is being
        // applied.
        lock (queueLock) {
            while (eventQueue.Count > 0) {
                PooledInputEvent queuedEvent = eventQueue.Dequeue();
                for (int i = 0; i < joystickCount; i++) {
                    // Events are routed by object identity of the source device. An event whose
                    // device is not in the current list is dropped.
                    if (ReferenceEquals(joysticks[i].nativeJoystick, queuedEvent.Source)) {
                        // Kind holds a StickAxisKind value. SetStickValue throws for an
                        // out-of-range stick or sub-index, or for an axis the stick lacks.
                        joysticks[i].SetStickValue((StickAxisKind)queuedEvent.Kind, queuedEvent.Index, queuedEvent.SubIndex, queuedEvent.Value, queuedEvent.Timestamp);
                        break;
                    }
                }
                // Each dequeued event goes back to the pool, whether or not a joystick took it.
                PooledInputEvent.Release(queuedEvent);
            }
        }
    }
    private void UpdateJoysticks() {
        // Reads each joystick through its hardware map. Inactive ones return early inside Update.
        for (int i = 0; i < joystickCount; i++) {
            if (joysticks[i] != null) {
                joysticks[i].Update();
            }
        }
    }
    private System.Collections.Generic.List<HidDevice2> GetConnectedDevices() {
        // The count is refreshed before GetDevices is read. The result is copied into a new list,
        // so the rebuild works on a fixed snapshot.
        deviceMonitor.RefreshDeviceCount();
        return new System.Collections.Generic.List<HidDevice2>(deviceMonitor.GetDevices());
    }
    private void AssignJoystickIds(int previousCount, int count, System.Collections.Generic.List<ManagedJoystick> previous, System.Collections.Generic.List<ManagedJoystick> current) {
        // Sorting by hardware index makes the passes below visit joysticks in device order. When
        // two identical devices compete, the lower index gets the first match.
        if (count > 0) {
            current.Sort(ManagedJoystick.CompareByHardwareIndex);
        }
        // Previous wrappers are tried before the registry because they also hand over live element
        // state. Strict runs before loose, so a loose pass cannot take a previous joystick that a
        // strict match would have claimed.
        if (previousCount > 0 && count > 0) {
            CopyStateFromPrevious(count, current, previousCount, previous, JoystickRegistry.MatchMode.Strict);
            CopyStateFromPrevious(count, current, previousCount, previous, JoystickRegistry.MatchMode.Loose);
        }
        // Registry passes only touch joysticks whose inputManagerId is still -1.
        AssignIdsFromRegistry(count, current, JoystickRegistry.MatchMode.Strict);
        AssignIdsFromRegistry(count, current, JoystickRegistry.MatchMode.Loose);
        // Anything still unassigned gets the lowest free inputManagerId, a newly issued rewiredId
        // and a new registry record.
        for (int i = 0; i < count; i++) {
            ManagedJoystick joystick = current[i];
            if (joystick == null || joystick.inputManagerId >= 0) {
                continue;
            }
            joystick.inputManagerId = GetNextFreeInputManagerId(current);
            joystick.rewiredId = getNewJoystickId();
            registry.Append(joystick);
        }
        // The final order is by inputManagerId and stays that way until the next rebuild.
        current.Sort(ManagedJoystick.CompareByInputManagerId);
    }
    /// <summary>
    /// True when no non-null joystick in the list holds the id. The joystick being assigned is in
    /// the list too, but its own id is still -1 at that point.
    /// </summary>
    private bool IsInputManagerIdFree(System.Collections.Generic.List<ManagedJoystick> list, int inputManagerId) {
        int count = list.Count;
        for (int i = 0; i < count; i++) {
            if (list[i] != null && list[i].inputManagerId == inputManagerId) {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Returns the smallest non-negative id that no joystick in the list holds. Example: held ids
    /// 0, 2 and -1 give 1. The loop always ends, because n entries can hold at most n ids.
    /// </summary>
    private int GetNextFreeInputManagerId(System.Collections.Generic.List<ManagedJoystick> list) {
        int id = 0;
        int count = list.Count;
        while (true) {
            bool used = false;
            for (int i = 0; i < count; i++) {
                if (list[i] != null && list[i].inputManagerId == id) {
                    used = true;
                    break;
                }
            }
            if (!used) {
                return id;
            }
            id++;
        }
    }
    private bool ContainsRewiredId(System.Collections.Generic.List<ManagedJoystick> list, int rewiredId) {
        if (list == null) {
            return false;
        }
        for (int i = 0; i < list.Count; i++) {
            if (list[i].rewiredId == rewiredId) {
                return true;
            }
        }
        return false;
    }
    private void CopyStateFromPrevious(int count, System.Collections.Generic.List<ManagedJoystick> current, int previousCount, System.Collections.Generic.List<ManagedJoystick> previous, JoystickRegistry.MatchMode mode) {
        // GetMatchScore only ever returns 0 or 2. So in Strict mode a joystick passes only on a
        // full match, and Loose mode accepts the same scores under the other exactMatch setting.
        int requiredScore = (mode == JoystickRegistry.MatchMode.Strict) ? 2 : 1;
        bool exactMatch = mode == JoystickRegistry.MatchMode.Strict;
        // Each unassigned joystick takes over from at most one previous joystick: the first, in
        // previous order, that passes.
        for (int k = 0; k < count; k++) {
            ManagedJoystick joystick = current[k];
            if (joystick == null || joystick.inputManagerId >= 0) {
                continue;
            }
            for (int m = 0; m < previousCount; m++) {
                ManagedJoystick previousJoystick = previous[m];
                if (previousJoystick == null) {
                    continue;
                }
                // A previous joystick whose rewiredId already appears in current was claimed by an
                // earlier joystick or an earlier pass, so it is skipped.
                if (ContainsRewiredId(current, previousJoystick.rewiredId)) {
                    continue;
                }
                if (joystick.GetMatchScore(previousJoystick, exactMatch) < requiredScore) {
                    continue;
                }
                // Taking over ids and element state keeps a held button or stick steady across the
                // rebuild. Register then refreshes the registry record that holds the same
                // rewiredId.
                joystick.CopyStateFrom(previousJoystick);
                registry.Register(joystick);
                break;
            }
        }
    }
    private void AssignIdsFromRegistry(int count, System.Collections.Generic.List<ManagedJoystick> list, JoystickRegistry.MatchMode mode) {
        // Restores ids for joysticks seen in an earlier device set, possibly before a disconnect,
        // by matching them against registry records.
        for (int i = 0; i < count; i++) {
            ManagedJoystick joystick = list[i];
            if (joystick == null) {
                continue;
            }
            if (joystick.inputManagerId >= 0) {
                continue;
            }
            JoystickRegistry.JoystickRecord record = FindAvailableRecord(joystick, list, mode);
            // A joystick with no record waits for the next mode pass or gets a fresh id; the ones
            // after it are still looked up.
            if (record == null) {
                continue;
            }
            int id = record.InputManagerId;
            if (id < 0) {
                continue;
            }
            // If another joystick already holds the recorded inputManagerId, the lowest free id is
            // used and written back to the record. Example: the record says 0, a restored joystick
            // already holds 0 and 1 is free, so this joystick gets 1 and the record now says 1.
            if (!IsInputManagerIdFree(list, id)) {
                id = GetNextFreeInputManagerId(list);
                record.InputManagerId = id;
            }
            joystick.inputManagerId = id;
            joystick.rewiredId = record.RewiredId;
            // Register finds the record through the shared rewiredId and updates its stored device
            // details.
            registry.Register(joystick);
        }
    }
    private JoystickRegistry.JoystickRecord FindAvailableRecord(ManagedJoystick joystick, System.Collections.Generic.List<ManagedJoystick> list, JoystickRegistry.MatchMode mode) {
        // Returns the first record, in insertion order, that has an inputManagerId of 0 or more,
        // describes the same device under the given mode, and has a rewiredId that no joystick in
        // the list holds yet. Returns null if none qualifies.
        System.Collections.Generic.List<JoystickRegistry.JoystickRecord> records = registry.records;
        for (int i = 0; i < records.Count; i++) {
            if (records[i].InputManagerId < 0) {
                continue;
            }
            if (records[i].IsSameDevice(joystick, mode, false) && !ContainsRewiredId(list, records[i].RewiredId)) {
                return records[i];
            }
        }
        return null;
    }
    private void RefreshDevices() {
        // If nothing changed, the wrappers, their ids and their state stay untouched. Either way,
        // the pending flag clears and events are accepted again.
        System.Collections.Generic.List<HidDevice2> devices = GetConnectedDevices();
        if (HasDeviceListChanged(devices)) {
            RebuildJoystickList(devices);
        }
        refreshPending = false;
        acceptingEvents = true;
    }
    private bool HasDeviceListChanged(System.Collections.Generic.List<HidDevice2> devices) {
        // Reports a change when any wrapper has gone inactive, any device lacks a matching
        // wrapper, or any wrapper lacks a matching device, using the exact form of Matches. The
        // check runs both ways so that one device swapped for another, with equal counts, is still
        // caught.
        for (int i = 0; i < joystickCount; i++) {
            if (joysticks[i] != null && !joysticks[i].IsActive) {
                return true;
            }
        }
        int deviceCount = devices.Count;
        for (int d = 0; d < deviceCount; d++) {
            bool found = false;
            for (int j = 0; j < joystickCount; j++) {
                if (devices[d].Matches(joysticks[j].nativeJoystick, true)) {
                    found = true;
                    break;
                }
            }
            if (!found) {
                return true;
            }
        }
        for (int j = 0; j < joystickCount; j++) {
            if (joysticks[j] == null) {
                continue;
            }
            bool found = false;
            for (int d = 0; d < deviceCount; d++) {
                if (joysticks[j].nativeJoystick.Matches(devices[d], true)) {
                    found = true;
                    break;
                }
            }
            if (!found) {
                return true;
            }
        }
        return false;
    }
    private void NotifyConnectionChanged(ManagedJoystick joystick, bool connected) {
        // A connect passes a BridgedController built from the live device, which is null for an
        // inactive joystick. A disconnect passes only the rewiredId.
        if (connected) {
            if (_DeviceConnectedEvent != null) {
                _DeviceConnectedEvent(joystick.ToBridgedController());
            }
        } else if (_DeviceDisconnectedEvent != null) {
            _DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
        }
    }
    private void OnElementChanged(JoystickEventSource source, int kind, int index, int subIndex, int value) {
        // Called from PollEvents for each element change. The event is stamped with
        // ReInput.realTime when it is queued, not when it is applied.
        if (!acceptingEvents) {
            return;
        }
        if (source == null) {
            return;
        }
        // Drops input when the app does not run in the background and joystick input is currently
        // not allowed.
        if (!Rewired.ReInput.applicationRunInBackground && !Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Joystick)) {
            return;
        }
        lock (queueLock) {
            eventQueue.Enqueue(PooledInputEvent.Create(source, kind, index, subIndex, value, Rewired.ReInput.realTime));
        }
    }
    private void OnDeviceAttached() {
        // Events queued for the old device set are discarded before the refresh is flagged.
        ClearEventQueue();
        SystemDeviceConnected();
    }
    private void OnDeviceDetached() {
        ClearEventQueue();
        SystemDeviceDisconnected();
    }
    private void ClearEventQueue() {
        // Each discarded event goes back to the pool.
        lock (queueLock) {
            while (eventQueue.Count > 0) {
                PooledInputEvent.Release(eventQueue.Dequeue());
            }
        }
    }
    private void OnApplicationFocusChanged(bool hasFocus) {
        // On focus loss, with background running off and joystick input disallowed, pending events
        // are discarded rather than applied later. ClearEventQueue takes the same lock again,
        // which a C# monitor allows on the thread that owns it.
        if (!hasFocus && !Rewired.ReInput.applicationRunInBackground && !Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Joystick)) {
            lock (queueLock) {
                ClearEventQueue();
            }
        }
    }
    /// <summary>
    /// Wraps one HID device. It holds raw element values, taken from queued stick events or, for
    /// axis-based devices, read each frame, and turns them through the hardware map into mapped
    /// axis values and button states. Ids start at -1 and are set by the manager's assignment
    /// passes. Disposal only marks it inactive, after which the per-frame methods return early.
    /// </summary>
    private class ManagedJoystick : System.IDisposable, Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic {
        /// <summary>
        /// Smallest change in a mapped axis value that triggers a wake call; see HasChanged.
        /// </summary>
        private const float AxisChangeThreshold = 0.01f;
        /// <summary>
        /// Codes compared with element.sourceType in internal-driver maps.
        /// </summary>
        private const int SourceTypeButton = 0;
        private const int SourceTypeAxis = 1;
        private const int SourceTypeHat = 2;
        private int _rewiredId;
        private int _inputManagerId;
        private int _systemId;
        /// <summary>
        /// Position of the device in the snapshot this wrapper was built from;
        /// CompareByHardwareIndex sorts on it.
        /// </summary>
        public readonly int hardwareIndex;
        public System.Guid hardwareGuid;
        public string controllerName;
        public readonly HidDevice2 nativeJoystick;
        /// <summary>
        /// Non-zero only for stick-based devices.
        /// </summary>
        public readonly int stickCount;
        /// <summary>
        /// axisCount and buttonCount start at the device's counts and are replaced by the map's
        /// counts in LoadHardwareMap. The hardware counts below keep the device's numbers.
        /// </summary>
        public int axisCount;
        public int buttonCount;
        public readonly int hardwareAxisCount;
        public readonly int hardwareButtonCount;
        public readonly int hardwareHatCount;
        /// <summary>
        /// Raw axis and hat values, filled only for axis-based devices. Stick-based devices leave
        /// these empty and use sticks instead.
        /// </summary>
        public readonly float[] hardwareAxisValues;
        public readonly int[] hardwareHatValues;
        /// <summary>
        /// Indexed by hardware button. buttonStates, axisValues and axisHasBeenPressed are indexed
        /// by mapped element instead.
        /// </summary>
        public readonly ButtonData2[] buttons;
        public readonly StickData[] sticks;
        public readonly ButtonState[] buttonStates;
        public readonly float[] axisValues;
        /// <summary>
        /// Latches true on the first non-zero value of each mapped axis; nothing in this class
        /// clears it.
        /// </summary>
        private readonly bool[] axisHasBeenPressed;
        private Rewired.HardwareJoystickMap_InputManager hardwareMap;
        private System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap;
        /// <summary>
        /// Called at most once per frame, when a mapped axis moves or a mapped button flips; see
        /// lastWakeFrame.
        /// </summary>
        private readonly System.Action wakeSystem;
        private bool isUnknownController;
        private bool hasReceivedInput;
        /// <summary>
        /// ReInput.absFrame of the most recent wake call.
        /// </summary>
        private uint lastWakeFrame;
        private bool disposed;
        [Rewired.CustomObfuscation(rename = false)]
        public int rewiredId {
            get {
                return _rewiredId;
            }
            set {
                _rewiredId = value;
            }
        }
        [Rewired.CustomObfuscation(rename = false)]
        public int inputManagerId {
            get {
                return _inputManagerId;
            }
            set {
                _inputManagerId = value;
            }
        }
        [Rewired.CustomObfuscation(rename = false)]
        public string name {
            get {
                // When the map carries the generic Unknown Controller name, the device's product
                // name is reported instead.
                if (controllerName != "Unknown Controller") {
                    return controllerName;
                }
                return nativeJoystick.ProductName;
            }
        }
        [Rewired.CustomObfuscation(rename = false)]
        public System.Nullable<long> systemId {
            get {
                return (long)_systemId;
            }
        }
        [Rewired.CustomObfuscation(rename = false)]
        public int unityId {
            get {
                return 0;
            }
        }
        [Rewired.CustomObfuscation(rename = false)]
        public System.Guid instanceGuid {
            get {
                if (IsActive) {
                    return nativeJoystick.InstanceGuid;
                } else {
                    return System.Guid.Empty;
                }
            }
        }
        [Rewired.CustomObfuscation(rename = false)]
        public System.Guid persistentGuid {
            get {
                // The instance guid is also returned as the persistent guid.
                return instanceGuid;
            }
        }
        [Rewired.CustomObfuscation(rename = false)]
        public Rewired.Controller.Extension extension {
            get {
                if (IsActive) {
                    return nativeJoystick.Extension;
                } else {
                    return null;
                }
            }
        }
        [Rewired.CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) {
            // Ignored when the joystick is inactive or the device has no vibration. The native
            // call takes the motor index first.
            if (!IsActive) {
                return;
            }
            if (nativeJoystick == null) {
                return;
            }
            if (!nativeJoystick.SupportsVibration) {
                return;
            }
            nativeJoystick.SetVibration(motorIndex, amount, false);
        }
        [Rewired.CustomObfuscation(rename = false)]
        public void StopVibration() {
            if (!IsActive) {
                return;
            }
            if (nativeJoystick == null) {
                return;
            }
            if (!nativeJoystick.SupportsVibration) {
                return;
            }
            nativeJoystick.StopVibration();
        }
        public ManagedJoystick(HidDevice2 joystick, int hardwareIndex, System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, System.Action wakeSystemDelegate) {
            // The hardware counts are set before LoadHardwareMap because CreateHardwareInfo reads
            // them. The map must be loaded before the guid, the name and the button states, which
            // all read it.
            nativeJoystick = joystick;
            getHardwareJoystickMap = getHardwareJoystickMap_InputManager;
            wakeSystem = wakeSystemDelegate;
            // Only stick-based devices are cast to OsxJoystick for their sticks; any other kind
            // gets zero sticks.
            stickCount = ((joystick.Kind == JoystickKind.StickBased) ? ((joystick as OsxJoystick).StickCount) : 0);
            axisCount = joystick.AxisCount;
            buttonCount = joystick.ButtonCount;
            hardwareAxisCount = axisCount;
            hardwareButtonCount = buttonCount;
            hardwareHatCount = joystick.PovCount;
            // -1 marks a joystick that has no ids yet, which is what the assignment passes look
            // for.
            _inputManagerId = -1;
            _rewiredId = -1;
            _systemId = joystick.Id;
            this.hardwareIndex = hardwareIndex;
            LoadHardwareMap();
            hardwareGuid = hardwareMap.hardwareMapIdentifier.guid;
            controllerName = hardwareMap.controllerName;
            isUnknownController = hardwareGuid == System.Guid.Empty;
            sticks = new StickData[stickCount];
            // Kinds other than these two throw, so they cannot be wrapped.
            switch (joystick.Kind) {
            case JoystickKind.StickBased:
                for (int a = 0; a < stickCount; a++) {
                    sticks[a] = new StickData((joystick as OsxJoystick).GetStick(a));
                }
                hardwareAxisValues = new float[0];
                hardwareHatValues = new int[0];
                Rewired.Utils.ArrayTools.Fill<float>(hardwareAxisValues, -1f);
                break;
            case JoystickKind.AxisBased:
                hardwareAxisValues = new float[hardwareAxisCount];
                hardwareHatValues = new int[hardwareHatCount];
                break;
            default:
                throw new System.NotSupportedException();
            }
            // Button data is sized by the hardware button count; button states, axis values and
            // pressed flags use the map's counts.
            buttons = CreateButtons(hardwareButtonCount);
            buttonStates = CreateButtonStates(buttonCount);
            axisValues = new float[axisCount];
            axisHasBeenPressed = new bool[axisCount];
            // Seeds the stick samples with each calibrated axis's zero value, so reads made before
            // any event arrives use it.
            CalibrateAxes();
        }
        public bool IsActive {
            get {
                return !disposed && nativeJoystick != null && nativeJoystick.IsEnabled;
            }
        }
        public int GetMatchScore(ManagedJoystick other, bool exactMatch) {
            // An inactive joystick never matches. Equal rewiredIds match without looking at the
            // devices; otherwise the native devices must match under exactMatch.
            if (!IsActive) {
                return 0;
            }
            if (other._rewiredId != _rewiredId) {
                if (!other.nativeJoystick.Matches(nativeJoystick, exactMatch)) {
                    return 0;
                }
            }
            return 2;
        }
        public void SetStickValue(StickAxisKind kind, int stickIndex, int subIndex, int value, double timestamp) {
            // Applies one queued event to the stick it names. Bad indices and missing axes throw,
            // and the exception propagates out of ProcessEventQueue.
            if (!IsActive) {
                return;
            }
            if (stickIndex < 0 || stickIndex >= stickCount) {
                throw new System.ArgumentOutOfRangeException("stickIndex");
            }
            StickData stick = sticks[stickIndex];
            switch (kind) {
            case StickAxisKind.XAxis:
                if (!stick.hasXAxis) {
                    throw new System.Exception("Stick " + stickIndex + " has no X-Axis but a value was assigned to it!");
                }
                // Samples hold the raw value; it is scaled only when read, in NormalizeAxisValue.
                stick.xAxis = new AxisSample(value, timestamp);
                break;
            case StickAxisKind.YAxis:
                if (!stick.hasYAxis) {
                    throw new System.Exception("Stick " + stickIndex + " has no Y-Axis but a value was assigned to it!");
                }
                stick.yAxis = new AxisSample(value, timestamp);
                break;
            case StickAxisKind.Hat:
                stick.SetHat(subIndex, value, timestamp);
                break;
            case StickAxisKind.OtherAxis:
                stick.SetOtherAxis(subIndex, value, timestamp);
                break;
            case StickAxisKind.Button:
                // Button events use subIndex as the hardware button index; stickIndex was only
                // range-checked above.
                SetButtonValue(subIndex, value, timestamp);
                break;
            default:
                throw new System.NotSupportedException();
            }
        }
        private void SetButtonValue(int index, int value, double timestamp) {
            if (!IsActive) {
                return;
            }
            if (index < 0 || index >= hardwareButtonCount) {
                throw new System.ArgumentOutOfRangeException("hardwareButtonIndex");
            }
            // Passes the timestamp along, so the write goes to the loop set as a whole.
            buttons[index].SetValue(value, timestamp, true);
        }
        public void CopyStateFrom(ManagedJoystick other) {
            // Takes over the other joystick's ids, raw and mapped element values, and input flag.
            // Each copy stops at the shorter array, so differing layouts carry over only what they
            // share. Nothing happens when this joystick is inactive.
            if (!IsActive) {
                return;
            }
            if (other == null) {
                return;
            }
            _inputManagerId = other._inputManagerId;
            _rewiredId = other._rewiredId;
            for (int b = 0; b < Rewired.Utils.MathTools.Min(buttons.Length, other.buttons.Length); b++) {
                buttons[b].CopyButtonFrom(other.buttons[b]);
            }
            for (int s = 0; s < Rewired.Utils.MathTools.Min(sticks.Length, other.sticks.Length); s++) {
                sticks[s].CopyStickFrom(other.sticks[s]);
            }
            for (int x = 0; x < Rewired.Utils.MathTools.Min(hardwareAxisValues.Length, other.hardwareAxisValues.Length); x++) {
                hardwareAxisValues[x] = other.hardwareAxisValues[x];
            }
            for (int h = 0; h < Rewired.Utils.MathTools.Min(hardwareHatValues.Length, other.hardwareHatValues.Length); h++) {
                hardwareHatValues[h] = other.hardwareHatValues[h];
            }
            for (int i = 0; i < Rewired.Utils.MathTools.Min(buttonStates.Length, other.buttonStates.Length); i++) {
                buttonStates[i].CopyButtonStateFrom(other.buttonStates[i]);
            }
            for (int j = 0; j < Rewired.Utils.MathTools.Min(axisValues.Length, other.axisValues.Length); j++) {
                axisValues[j] = other.axisValues[j];
            }
            for (int k = 0; k < Rewired.Utils.MathTools.Min(axisHasBeenPressed.Length, other.axisHasBeenPressed.Length); k++) {
                axisHasBeenPressed[k] = other.axisHasBeenPressed[k];
            }
            hasReceivedInput = other.hasReceivedInput;
        }
        public void ApplyUpdateLoop(Rewired.UpdateLoopType updateLoop) {
            if (!IsActive) {
                return;
            }
            for (int b = 0; b < hardwareButtonCount; b++) {
                if (buttons[b] != null) {
                    buttons[b].SetUpdateLoop(updateLoop);
                }
            }
        }
        [Rewired.CustomObfuscation(rename = false)]
        public void Update() {
            // Stick-based devices already got their values from queued events, while axis-based
            // ones are read from the device here. Both then go through the map.
            if (!IsActive) {
                return;
            }
            nativeJoystick.Update();
            if (nativeJoystick.Kind == JoystickKind.AxisBased) {
                ReadElements();
            }
            ReadAxesFromMap();
            ReadButtonsFromMap();
        }
        public void FinishFrame() {
            if (!IsActive) {
                return;
            }
            nativeJoystick.UpdateFinished();
            for (int a = 0; a < hardwareButtonCount; a++) {
                if (buttons[a] != null) {
                    buttons[a].ClearPressedThisFrame();
                }
            }
        }
        public void ClearAllFrameFlags() {
            // Unlike FinishFrame, clears the flags in every loop of each button, and does so even
            // when the joystick is inactive.
            for (int a = 0; a < hardwareButtonCount; a++) {
                if (buttons[a] != null) {
                    buttons[a].ClearFrameFlags();
                }
            }
        }
        [Rewired.CustomObfuscation(rename = false)]
        public void FillData(Rewired.ControllerDataUpdater dataUpdater) {
            // Copies mapped values into the data object. An inactive joystick writes nothing.
            if (!IsActive) {
                return;
            }
            if (axisCount != dataUpdater.axisCount) {
                throw new System.Exception("This controller signature does not match the data object!");
            }
            if (buttonCount != dataUpdater.buttonCount) {
                throw new System.Exception("This controller signature does not match the data object!");
            }
            for (int a = 0; a < axisCount; a++) {
                dataUpdater.axisValues[a] = axisValues[a];
                dataUpdater.axisHasBeenPressedOSXLinux[a] = axisHasBeenPressed[a];
            }
            for (int b = 0; b < buttonCount; b++) {
                // Pressure-sensitive buttons write only the pressure array, and other buttons
                // write only the bool array.
                if (buttonStates[b].IsPressureSensitive) {
                    dataUpdater.buttonPressureValues[b] = buttonStates[b].Pressure;
                } else {
                    dataUpdater.buttonValues[b] = buttonStates[b].Pressure > 0f;
                }
            }
            // Only sets the data object's flag; it is never cleared here.
            if (hasReceivedInput && !dataUpdater.hasReceivedInput) {
                dataUpdater.hasReceivedInput = true;
            }
        }
        public Rewired.BridgedControllerHWInfo CreateHardwareInfo() {
            if (!IsActive) {
                return null;
            }
            Rewired.BridgedControllerHWInfo info = new Rewired.BridgedControllerHWInfo();
            FillHardwareInfo(info);
            return info;
        }
        [Rewired.CustomObfuscation(rename = false)]
        public Rewired.BridgedController ToBridgedController() {
            if (!IsActive) {
                return null;
            }
            Rewired.BridgedController controller = new Rewired.BridgedController();
            FillBridgedController(controller);
            return controller;
        }
        [Rewired.CustomObfuscation(rename = false)]
        public Rewired.ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
            // Needs no active device, so a disconnect can still be reported after the device is
            // gone.
            return new Rewired.ControllerDisconnectedEventArgs(_rewiredId);
        }
        private void ReadAxesFromMap() {
            // Map axis i fills axisValues[i], and a map with more axes than axisCount throws. Only
            // OSX and internal-driver maps are handled; any other platform throws.
            if (axisCount <= 0) {
                return;
            }
            Rewired.InputPlatform platform = hardwareMap.map.platform;
            if (platform == Rewired.InputPlatform.OSX) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Axis[] mapAxes = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base)hardwareMap.map).Axes_orig;
                if (mapAxes == null) {
                    return;
                }
                for (int i = 0; i < mapAxes.Length; i++) {
                    if (i >= axisCount) {
                        throw new System.Exception("Number of axes in hardware map does not match number of axes found in controller!");
                    }
                    float value = ReadOsxAxis(mapAxes[i]);
                    // Wakes at most once per frame, and only if the value moved by at least 0.01.
                    // Example: 0.50 to 0.505 does not wake, but 0.50 to 0.52 does.
                    if (lastWakeFrame != Rewired.ReInput.absFrame && HasChanged(axisValues[i], value)) {
                        if (wakeSystem != null) {
                            wakeSystem();
                        }
                        lastWakeFrame = Rewired.ReInput.absFrame;
                    }
                    axisValues[i] = value;
                    if (!axisHasBeenPressed[i] && value != 0f) {
                        axisHasBeenPressed[i] = true;
                    }
                    if (!hasReceivedInput && value != 0f) {
                        hasReceivedInput = true;
                    }
                }
                return;
            }
            if (platform == Rewired.InputPlatform.InternalDriver) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base.Axis[] mapAxes = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base)hardwareMap.map).Axes_orig;
                if (mapAxes == null) {
                    return;
                }
                for (int i = 0; i < mapAxes.Length; i++) {
                    if (i >= axisCount) {
                        throw new System.Exception("Number of axes in hardware map does not match number of axes found in controller!");
                    }
                    float value = ReadInternalAxis(mapAxes[i]);
                    if (lastWakeFrame != Rewired.ReInput.absFrame && HasChanged(axisValues[i], value)) {
                        if (wakeSystem != null) {
                            wakeSystem();
                        }
                        lastWakeFrame = Rewired.ReInput.absFrame;
                    }
                    axisValues[i] = value;
                    if (!axisHasBeenPressed[i] && value != 0f) {
                        axisHasBeenPressed[i] = true;
                    }
                    if (!hasReceivedInput && value != 0f) {
                        hasReceivedInput = true;
                    }
                }
                return;
            }
            throw new System.ArgumentNullException();
        }
        private void ReadButtonsFromMap() {
            // Walks the map buttons the same way ReadAxesFromMap walks its axes. A wake here needs
            // the pressed state to flip, so a pressure change from 0.4 to 0.6 does not wake.
            if (buttonCount <= 0) {
                return;
            }
            Rewired.InputPlatform platform = hardwareMap.map.platform;
            if (platform == Rewired.InputPlatform.OSX) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Button[] mapButtons = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base)hardwareMap.map).Buttons_orig;
                if (mapButtons == null) {
                    return;
                }
                for (int i = 0; i < mapButtons.Length; i++) {
                    if (i >= buttonCount) {
                        throw new System.Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
                    }
                    float value = ReadOsxButton(mapButtons[i]);
                    if (lastWakeFrame != Rewired.ReInput.absFrame && (buttonStates[i].Pressure > 0f) != (value > 0f)) {
                        if (wakeSystem != null) {
                            wakeSystem();
                        }
                        lastWakeFrame = Rewired.ReInput.absFrame;
                    }
                    buttonStates[i].Pressure = value;
                    if (!hasReceivedInput && buttonStates[i].Pressure > 0f) {
                        hasReceivedInput = true;
                    }
                }
                return;
            }
            if (platform == Rewired.InputPlatform.InternalDriver) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base.Button[] mapButtons = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base)hardwareMap.map).Buttons_orig;
                if (mapButtons == null) {
                    return;
                }
                for (int i = 0; i < mapButtons.Length; i++) {
                    if (i >= buttonCount) {
                        throw new System.Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
                    }
                    // Internal-driver buttons are digital: 1 or 0.
                    float value = ReadInternalButton(mapButtons[i]) ? 1f : 0f;
                    if (lastWakeFrame != Rewired.ReInput.absFrame && (buttonStates[i].Pressure > 0f) != (value > 0f)) {
                        if (wakeSystem != null) {
                            wakeSystem();
                        }
                        lastWakeFrame = Rewired.ReInput.absFrame;
                    }
                    buttonStates[i].Pressure = value;
                    if (!hasReceivedInput && buttonStates[i].Pressure > 0f) {
                        hasReceivedInput = true;
                    }
                }
                return;
            }
            throw new System.ArgumentNullException();
        }
        private float ReadOsxAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Axis axis) {
            // Turns one map axis into a value taken from a stick axis, a hardware button or a hat.
            // A null entry, a None axis, a missing stick or an out-of-range index gives 0.
            if (axis == null) {
                return 0f;
            }
            if (axis.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis) {
                if (axis.sourceAxis == Rewired.Platforms.OSXAxis.None) {
                    return 0f;
                }
                StickData stick = GetStick(axis.sourceStick);
                if (stick == null) {
                    return 0f;
                }
                return ReadStickAxis(stick, axis.sourceAxis, axis.sourceOtherAxis);
            }
            if (axis.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button) {
                int buttonIndex = axis.sourceButton;
                if (buttonIndex < 0 || buttonIndex >= hardwareButtonCount || buttonIndex >= 128) {
                    return 0f;
                }
                // For a button source, the value is the button's pressure, negated for a negative
                // pole. Example: pressure 0.5 with Negative gives -0.5.
                float pressure = buttons[buttonIndex].Pressure;
                if (Rewired.Utils.MathTools.Approximately(pressure, 0f)) {
                    return 0f;
                }
                if (axis.buttonAxisContribution == Rewired.Pole.Negative) {
                    pressure *= -1f;
                }
                return pressure;
            }
            if (axis.sourceType != Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat) {
                return 0f;
            }
            StickData hatStick = GetStick(axis.sourceStick);
            if (hatStick == null) {
                return 0f;
            }
            int hatIndex = axis.sourceHat;
            if (hatIndex < 0 || hatIndex >= hatStick.hatCount || hatIndex >= 4) {
                return 0f;
            }
            int hatValue = hatStick.hats[hatIndex].Value;
            // A negative hat value, which is how StickData starts its hats, reads as 0.
            if (hatValue < 0) {
                return 0f;
            }
            float value;
            if (axis.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Horizontal) {
                value = HatToAxis(hatValue, Rewired.Data.Mapping.AxisDirection.Horizontal);
            } else {
                value = HatToAxis(hatValue, Rewired.Data.Mapping.AxisDirection.Vertical);
            }
            // Range filter: Positive keeps values of 0 or more, Full keeps both signs, and any
            // other range keeps values of 0 or less. Invert applies after the filter. Example: a
            // vertical hat giving -1 survives a non-Positive, non-Full range and becomes 1 if
            // inverted, but under Positive it gives 0.
            if (axis.sourceHatRange == Rewired.AxisRange.Positive) {
                if (value < 0f) {
                    return 0f;
                }
            } else if (axis.sourceHatRange != Rewired.AxisRange.Full) {
                if (value > 0f) {
                    return 0f;
                }
            }
            if (axis.invert) {
                value *= -1f;
            }
            return value;
        }
        private float ReadStickAxis(StickData stick, Rewired.Platforms.OSXAxis sourceAxis, int otherAxisIndex) {
            // Picks X, Y or the indexed other axis of the stick and normalizes it. An other axis
            // past the stick's count, or at index 14 or above, gives 0.
            if (stick == null) {
                return 0f;
            }
            switch (sourceAxis) {
            case Rewired.Platforms.OSXAxis.X:
                return NormalizeAxisValue(stick.xAxis.Value);
            case Rewired.Platforms.OSXAxis.Y:
                return NormalizeAxisValue(stick.yAxis.Value);
            case Rewired.Platforms.OSXAxis.Other:
                if (otherAxisIndex < 0 || otherAxisIndex >= stick.otherAxisCount) {
                    return 0f;
                }
                if (otherAxisIndex >= 14) {
                    return 0f;
                }
                return NormalizeAxisValue(stick.otherAxes[otherAxisIndex].Value);
            default:
                return 0f;
            }
        }
        private float ReadOsxButton(Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Button button) {
            // A single hardware button source returns its pressure. Combinations, axis sources and
            // hat sources return 1 or 0.
            if (button == null) {
                return 0f;
            }
            if (button.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button) {
                // If any listed hardware button is held, this button reads 0.
                if (button.ignoreIfButtonsActive) {
                    for (int b = 0; b < button.ignoreIfButtonsActiveButtons.Length; b++) {
                        if (buttons[button.ignoreIfButtonsActiveButtons[b]].IsPressed) {
                            return 0f;
                        }
                    }
                }
                // Every required button must be held. An empty list gives 0.
                if (button.requireMultipleButtons) {
                    bool anyRequired = false;
                    for (int g = 0; g < button.requiredButtons.Length; g++) {
                        if (!buttons[button.requiredButtons[g]].IsPressed) {
                            return 0f;
                        }
                        anyRequired = true;
                    }
                    return anyRequired ? 1f : 0f;
                }
                int sourceButton = button.sourceButton;
                if (sourceButton < 0 || sourceButton >= hardwareButtonCount || sourceButton >= 128) {
                    return 0f;
                }
                return buttons[sourceButton].Pressure;
            }
            if (button.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis) {
                if (button.sourceAxis == Rewired.Platforms.OSXAxis.None) {
                    return 0f;
                }
                StickData stick = GetStick(button.sourceStick);
                if (stick == null) {
                    return 0f;
                }
                float value = ReadStickAxis(stick, button.sourceAxis, button.sourceOtherAxis);
                // An axis source acts as a digital button: outside the dead zone and on the map's
                // pole, it gives 1. Example: with dead zone 0.2, a value of -0.5 gives 1 for a
                // Negative pole and 0 for a Positive one.
                if (Rewired.Utils.MathTools.Abs(value) <= button.axisDeadZone) {
                    return 0f;
                }
                if (button.sourceAxisPole == Rewired.Pole.Positive) {
                    if (value < 0f) {
                        return 0f;
                    }
                } else if (value > 0f) {
                    return 0f;
                }
                return 1f;
            }
            if (button.sourceType != Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat) {
                return 0f;
            }
            StickData hatStick = GetStick(button.sourceStick);
            if (hatStick == null) {
                return 0f;
            }
            int hatIndex = button.sourceHat;
            if (hatIndex < 0 || hatIndex >= hatStick.hatCount || hatIndex >= 4) {
                return 0f;
            }
            int hatValue = hatStick.hats[hatIndex].Value;
            // Directions map to 0 for Up through 7 for UpLeft, clockwise, one step each.
            switch (button.sourceHatDirection) {
            case Rewired.Data.Mapping.HatDirection.Up:
                return HatToButton(hatValue, 0, button.sourceHatType);
            case Rewired.Data.Mapping.HatDirection.UpRight:
                return HatToButton(hatValue, 1, button.sourceHatType);
            case Rewired.Data.Mapping.HatDirection.Right:
                return HatToButton(hatValue, 2, button.sourceHatType);
            case Rewired.Data.Mapping.HatDirection.DownRight:
                return HatToButton(hatValue, 3, button.sourceHatType);
            case Rewired.Data.Mapping.HatDirection.Down:
                return HatToButton(hatValue, 4, button.sourceHatType);
            case Rewired.Data.Mapping.HatDirection.DownLeft:
                return HatToButton(hatValue, 5, button.sourceHatType);
            case Rewired.Data.Mapping.HatDirection.Left:
                return HatToButton(hatValue, 6, button.sourceHatType);
            case Rewired.Data.Mapping.HatDirection.UpLeft:
                return HatToButton(hatValue, 7, button.sourceHatType);
            default:
                return 0f;
            }
        }
        private float HatToButton(int hatValue, int direction, Rewired.Data.Mapping.HatType hatType) {
            // Tests whether a hat value lies on the given direction, with center at 4500 times the
            // direction. An eight-way hat must sit exactly on center. Otherwise the hat counts if
            // it lies strictly within 9000 of center. Example: four-way Right, center 9000, is
            // pressed at 4500, 9000 and 13500, but not at 0 or 18000.
            if (hatValue < 0) {
                return 0f;
            }
            // For unknown controllers, the helper may rewrite hatType, and a false result means
            // the direction is not reported.
            if (hardwareMap.isUnknownController && !Rewired.Utils.InputTools.HandleForced4WayHatsOnUnknownControllers(direction, ref hatType)) {
                return 0f;
            }
            int step = 4500;
            int center = step * direction;
            if (hatType == Rewired.Data.Mapping.HatType.EightWay && hatValue != center) {
                return 0f;
            }
            int wrapThreshold;
            int range;
            if (hatType != Rewired.Data.Mapping.HatType.EightWay) {
                wrapThreshold = 27000;
                range = 9000;
            } else {
                wrapThreshold = 31500;
                range = 4500;
            }
            // Up wraps around: on a four-way hat, 31500 becomes -4500, so UpLeft also counts as
            // Up.
            if (direction == 0 && hatValue > wrapThreshold) {
                hatValue -= 36000;
            }
            if (hatValue >= center + range) {
                return 0f;
            }
            if (hatValue <= center - range) {
                return 0f;
            }
            return 1f;
        }
        private float HatToAxis(int hatValue, Rewired.Data.Mapping.AxisDirection direction) {
            // Vertical gives 1 above 27000 or below 9000, -1 strictly between them, and 0 at
            // exactly 9000 or 27000. Horizontal gives 1 strictly between 0 and 18000, -1 above
            // 18000, and 0 at exactly 0 or 18000. Example: 4500 gives 1 on both axes, and 22500
            // gives -1 on both.
            if (hatValue < 0) {
                return 0f;
            }
            if (direction == Rewired.Data.Mapping.AxisDirection.Vertical) {
                if (hatValue > 27000) {
                    return 1f;
                }
                if (hatValue < 9000) {
                    return 1f;
                }
                if (hatValue < 27000 && hatValue > 9000) {
                    return -1f;
                }
                return 0f;
            }
            if (hatValue > 0 && hatValue < 18000) {
                return 1f;
            }
            if (hatValue > 18000) {
                return -1f;
            }
            return 0f;
        }
        private float NormalizeAxisValue(int value) {
            // Scales the magnitude by 1/65536, keeps the sign and clamps to -1..1. Example: 32768
            // gives 0.5, and -98304 gives -1.
            if (value == 0) {
                return 0f;
            }
            return Rewired.Utils.MathTools.Clamp(Rewired.Utils.MathTools.Abs(value) / 65536f * Rewired.Utils.MathTools.Sign(value), -1f, 1f);
        }
        private StickData GetStick(int index) {
            // Returns null past stickCount or at 4 and above, and callers read 0 for it.
            if (index < 0 || index >= stickCount || index >= 4) {
                return null;
            }
            return sticks[index];
        }
        private ButtonData2[] CreateButtons(int count) {
            // Each hardware button takes its pressure sensitivity from the device.
            ButtonData2[] result = new ButtonData2[count];
            for (int f = 0; f < count; f++) {
                result[f] = new ButtonData2(nativeJoystick.IsButtonPressureSensitive(f));
            }
            return result;
        }
        private ButtonState[] CreateButtonStates(int count) {
            ButtonState[] result = new ButtonState[count];
            // Only OSX maps can mark a mapped button as pressure-sensitive, and only when it comes
            // straight from one in-range hardware button that the device reports as
            // pressure-sensitive. Other maps make every state digital.
            Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base osxMap = hardwareMap.map as Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base;
            if (osxMap == null) {
                for (int g = 0; g < count; g++) {
                    result[g] = new ButtonState(false);
                }
                return result;
            }
            for (int h = 0; h < count; h++) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Button mapButton = osxMap.Buttons_orig[h];
                bool pressureSensitive;
                if (mapButton == null || mapButton.sourceType != Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button || mapButton.requireMultipleButtons) {
                    pressureSensitive = false;
                } else if (mapButton.sourceButton < 0 || mapButton.sourceButton >= hardwareButtonCount) {
                    pressureSensitive = false;
                } else {
                    pressureSensitive = nativeJoystick.IsButtonPressureSensitive(mapButton.sourceButton);
                }
                result[h] = new ButtonState(pressureSensitive);
            }
            return result;
        }
        private void CalibrateAxes() {
            // Only OSX maps are seeded, and only axis-sourced entries with calibrateAxis set.
            // Example: axisZero 0.5 stores 32768, which NormalizeAxisValue reads back as 0.5.
            if (axisCount <= 0) {
                return;
            }
            if (hardwareMap.map.platform != Rewired.InputPlatform.OSX) {
                return;
            }
            Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Axis[] mapAxes = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base)hardwareMap.map).Axes_orig;
            if (mapAxes == null) {
                return;
            }
            for (int b = 0; b < mapAxes.Length; b++) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Axis mapAxis = mapAxes[b];
                if (mapAxis.sourceType != Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis) {
                    continue;
                }
                if (!mapAxis.calibrateAxis) {
                    continue;
                }
                StickData stick = GetStick(mapAxis.sourceStick);
                if (stick == null) {
                    continue;
                }
                float zero = mapAxis.axisZero;
                int zeroValue = (int)(zero * 65536f);
                double timestamp = Rewired.ReInput.realTime;
                switch (mapAxis.sourceAxis) {
                case Rewired.Platforms.OSXAxis.X:
                    stick.xAxis = new AxisSample(zeroValue, timestamp);
                    break;
                case Rewired.Platforms.OSXAxis.Y:
                    stick.yAxis = new AxisSample(zeroValue, timestamp);
                    break;
                case Rewired.Platforms.OSXAxis.Other:
                    // An out-of-range other axis is skipped, leaving its sample at zero.
                    if (mapAxis.sourceOtherAxis < 0 || mapAxis.sourceOtherAxis >= stick.otherAxisCount) {
                        break;
                    }
                    stick.otherAxes[mapAxis.sourceOtherAxis] = new AxisSample(zeroValue, timestamp);
                    break;
                }
            }
        }
        private void LoadHardwareMap() {
            // The lookup receives this joystick's hardware info. When a map is found, its axis and
            // button counts replace the device's for every mapped array.
            hardwareMap = getHardwareJoystickMap(CreateHardwareInfo());
            if (hardwareMap == null) {
                Rewired.Logger.LogError("Default hardware map not found!");
                return;
            }
            axisCount = hardwareMap.axisCount;
            buttonCount = hardwareMap.buttonCount;
        }
        private void FillHardwareInfo(Rewired.BridgedControllerHWInfo info) {
            info.inputManagerSource = nativeJoystick.Source;
            info.inputSource = info.inputManagerSource;
            info.deviceType = Rewired.ControlDeviceType.Joystick;
            info.hardwareIdentifier = nativeJoystick.HardwareIdentifier;
            info.hardwareAxisCount = hardwareAxisCount;
            info.hardwareButtonCount = hardwareButtonCount;
            info.hardwareHatCount = hardwareHatCount;
            info.hw_productName = nativeJoystick.ProductName;
            info.hw_productId = nativeJoystick.ProductId;
            info.hw_manufacturer = nativeJoystick.ManufacturerName;
            info.hw_serialNumber = nativeJoystick.SerialNumber;
            info.hw_vendorId = nativeJoystick.VendorId;
            info.hw_version = (int)nativeJoystick.Version;
            info.hw_supportsVibration = nativeJoystick.SupportsVibration;
            if (nativeJoystick != null) {
                info.hw_localVibrationMotorCount = nativeJoystick.VibrationMotorCount;
                return;
            }
            info.hw_localVibrationMotorCount = 0;
        }
        private void FillBridgedController(Rewired.BridgedController controller) {
            // Base hardware info comes first. Then the mapped counts, the per-button pressure
            // sensitivity from buttonStates, and the unknown-controller hats are added.
            FillHardwareInfo(controller);
            controller.sourceJoystick = this;
            controller.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
            controller.instanceName = nativeJoystick.ProductName;
            controller.productName = nativeJoystick.ProductName;
            controller.isXInputDevice = false;
            controller.axisCount = axisCount;
            controller.buttonCount = buttonCount;
            controller.isButtonPressureSensitive = new bool[buttonCount];
            for (int f = 0; f < buttonCount; f++) {
                controller.isButtonPressureSensitive[f] = buttonStates[f].IsPressureSensitive;
            }
            controller.unknownControllerHats = CreateUnknownControllerHats();
            controller.controllerTypeGuid = hardwareGuid;
            controller.controllerExtension = extension;
        }
        private Rewired.UnknownControllerHat[] CreateUnknownControllerHats() {
            // Unknown controllers get 16 hats, each using 8 consecutive button ids starting at
            // 128. Example: hat 0 uses 128 to 135, and hat 15 uses 248 to 255. Known controllers
            // get null.
            if (!isUnknownController) {
                return null;
            }
            Rewired.UnknownControllerHat[] hats = new Rewired.UnknownControllerHat[16];
            for (int b = 0; b < 16; b++) {
                int firstButton = 128 + b * 8;
                int[] hatButtonIds = new int[8];
                hatButtonIds[0] = firstButton;
                hatButtonIds[1] = firstButton + 1;
                hatButtonIds[2] = firstButton + 2;
                hatButtonIds[3] = firstButton + 3;
                hatButtonIds[4] = firstButton + 4;
                hatButtonIds[5] = firstButton + 5;
                hatButtonIds[6] = firstButton + 6;
                hatButtonIds[7] = firstButton + 7;
                Rewired.UnknownControllerHat.HatButtons hatButtons = new Rewired.UnknownControllerHat.HatButtons(hatButtonIds);
                hats[b] = new Rewired.UnknownControllerHat(hatButtons);
            }
            return hats;
        }
        private void ReadElements() {
            // Runs only for devices implementing IDeviceElementNames. Raw axes and hats are
            // copied, and buttons are set to 1 or 0 without a timestamp, so only the current loop
            // is written.
            IDeviceElementNames elements = nativeJoystick as IDeviceElementNames;
            if (elements == null) {
                return;
            }
            for (int b = 0; b < hardwareAxisCount; b++) {
                hardwareAxisValues[b] = elements.GetAxisValue(b);
            }
            for (int f = 0; f < hardwareButtonCount; f++) {
                buttons[f].SetValue(elements.GetButton(f) ? 1 : 0, 0d, false);
            }
            for (int g = 0; g < hardwareHatValues.Length; g++) {
                hardwareHatValues[g] = elements.GetHatValue(g);
            }
        }
        private float ReadInternalAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base.Axis axis) {
            // An axis source returns the raw hardware value, unscaled. A button source gives 1 or
            // -1 by pole while the button is held. A hat source follows the same hat and range
            // rules as ReadOsxAxis but reads hardwareHatValues.
            Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Element element = axis;
            Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Axis customAxis = axis;
            if (element.sourceType == SourceTypeAxis) {
                int axisIndex = element.sourceAxis;
                if (axisIndex < 0 || axisIndex >= hardwareAxisCount) {
                    return 0f;
                }
                if (axisIndex >= 56) {
                    return 0f;
                }
                return ReadHardwareAxis(axisIndex);
            }
            if (element.sourceType == SourceTypeButton) {
                int buttonIndex = element.sourceButton;
                if (buttonIndex < 0 || buttonIndex >= hardwareButtonCount) {
                    return 0f;
                }
                if (buttonIndex >= 256) {
                    return 0f;
                }
                if (!buttons[buttonIndex].IsPressed) {
                    return 0f;
                }
                if (customAxis.buttonAxisContribution == Rewired.Pole.Positive) {
                    return 1f;
                }
                return -1f;
            }
            if (element.sourceType != SourceTypeHat) {
                return 0f;
            }
            int hatIndex = axis.sourceHat;
            if (hatIndex < 0 || hatIndex >= hardwareHatCount || hatIndex >= 4) {
                return 0f;
            }
            int hatValue = hardwareHatValues[hatIndex];
            if (hatValue < 0) {
                return 0f;
            }
            float value;
            if (axis.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Horizontal) {
                value = HatToAxis(hatValue, Rewired.Data.Mapping.AxisDirection.Horizontal);
            } else {
                value = HatToAxis(hatValue, Rewired.Data.Mapping.AxisDirection.Vertical);
            }
            if (axis.sourceHatRange == Rewired.AxisRange.Positive) {
                if (value < 0f) {
                    return 0f;
                }
            } else if (axis.sourceHatRange != Rewired.AxisRange.Full) {
                if (value > 0f) {
                    return 0f;
                }
            }
            if (customAxis.invert) {
                value *= -1f;
            }
            return value;
        }
        private float ReadHardwareAxis(int index) {
            if (index < 0 || index >= hardwareAxisCount) {
                return 0f;
            }
            return hardwareAxisValues[index];
        }
        private bool ReadInternalButton(Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base.Button button) {
            // A button source reports the hardware button. An axis source must pass the dead zone
            // and lie on the map's pole. A hat source is tested with IsHatDirectionPressed.
            Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Element element = button;
            Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Button customButton = button;
            if (element.sourceType == SourceTypeButton) {
                int buttonIndex = element.sourceButton;
                if (buttonIndex < 0 || buttonIndex >= hardwareButtonCount) {
                    return false;
                }
                if (buttonIndex >= 256) {
                    return false;
                }
                return buttons[buttonIndex].IsPressed;
            }
            if (element.sourceType == SourceTypeAxis) {
                int axisIndex = element.sourceAxis;
                if (axisIndex < 0 || axisIndex >= hardwareAxisCount) {
                    return false;
                }
                if (axisIndex >= 56) {
                    return false;
                }
                float value = ReadHardwareAxis(axisIndex);
                if (Rewired.Utils.MathTools.Abs(value) <= element.axisDeadZone) {
                    return false;
                }
                // Past the dead zone, the sign must match the pole. Example: with dead zone 0.3, a
                // value of 0.6 is pressed for Positive but not for Negative.
                if (customButton.sourceAxisPole == Rewired.Pole.Positive) {
                    return !(value < 0f);
                }
                return !(value > 0f);
            }
            if (element.sourceType != SourceTypeHat) {
                return false;
            }
            int hatIndex = button.sourceHat;
            if (hatIndex < 0 || hatIndex >= hardwareHatCount) {
                return false;
            }
            if (hatIndex >= 4) {
                return false;
            }
            switch (button.sourceHatDirection) {
            case Rewired.Data.Mapping.HatDirection.Up:
                return IsHatDirectionPressed(hardwareHatValues[hatIndex], 0, button.sourceHatType);
            case Rewired.Data.Mapping.HatDirection.UpRight:
                return IsHatDirectionPressed(hardwareHatValues[hatIndex], 1, button.sourceHatType);
            case Rewired.Data.Mapping.HatDirection.Right:
                return IsHatDirectionPressed(hardwareHatValues[hatIndex], 2, button.sourceHatType);
            case Rewired.Data.Mapping.HatDirection.DownRight:
                return IsHatDirectionPressed(hardwareHatValues[hatIndex], 3, button.sourceHatType);
            case Rewired.Data.Mapping.HatDirection.Down:
                return IsHatDirectionPressed(hardwareHatValues[hatIndex], 4, button.sourceHatType);
            case Rewired.Data.Mapping.HatDirection.DownLeft:
                return IsHatDirectionPressed(hardwareHatValues[hatIndex], 5, button.sourceHatType);
            case Rewired.Data.Mapping.HatDirection.Left:
                return IsHatDirectionPressed(hardwareHatValues[hatIndex], 6, button.sourceHatType);
            case Rewired.Data.Mapping.HatDirection.UpLeft:
                return IsHatDirectionPressed(hardwareHatValues[hatIndex], 7, button.sourceHatType);
            default:
                return false;
            }
        }
        private bool IsHatDirectionPressed(int hatValue, int direction, Rewired.Data.Mapping.HatType hatType) {
            // Same rule as HatToButton, but returns a bool and skips the unknown-controller
            // adjustment. Example: eight-way Down, center 18000, is pressed only at exactly 18000.
            if (hatValue < 0) {
                return false;
            }
            int step = 4500;
            int center = step * direction;
            if (hatType == Rewired.Data.Mapping.HatType.EightWay && hatValue != center) {
                return false;
            }
            int wrapThreshold;
            int range;
            if (hatType != Rewired.Data.Mapping.HatType.EightWay) {
                wrapThreshold = 27000;
                range = 9000;
            } else {
                wrapThreshold = 31500;
                range = 4500;
            }
            if (direction == 0 && hatValue > wrapThreshold) {
                hatValue -= 36000;
            }
            if (hatValue >= center + range) {
                return false;
            }
            if (hatValue > center - range) {
                return true;
            }
            return false;
        }

        ~ManagedJoystick() {
            DisposeCore(false);
        }
        public void Dispose() {
            DisposeCore(true);
            System.GC.SuppressFinalize(this);
        }
        protected virtual void DisposeCore(bool disposing) {
            // Only sets the flag; IsActive then turns false and every per-frame method stops.
            // Repeated calls return at once.
            if (disposed) {
                return;
            }
            disposed = true;
        }
        public static int CompareByInputManagerId(ManagedJoystick a, ManagedJoystick b) {
            // Orders by ascending inputManagerId; used for the final order of the joystick list.
            if (a._inputManagerId < b._inputManagerId) {
                return -1;
            } else if (a._inputManagerId > b._inputManagerId) {
                return 1;
            } else {
                return 0;
            }
        }
        public static int CompareByHardwareIndex(ManagedJoystick a, ManagedJoystick b) {
            if (a.hardwareIndex < b.hardwareIndex) {
                return -1;
            } else if (a.hardwareIndex > b.hardwareIndex) {
                return 1;
            } else {
                return 0;
            }
        }
        private static bool HasChanged(float previousValue, float newValue) {
            // Counts as changed when the absolute difference is at least AxisChangeThreshold.
            return Rewired.Utils.MathTools.Abs(newValue - previousValue) >= AxisChangeThreshold;
        }
        /// <summary>
        /// Raw values of one stick of a stick-based device. Which parts exist is fixed at creation
        /// from the native elements.
        /// </summary>
        public class StickData {
            public readonly bool hasXAxis;
            public readonly bool hasYAxis;
            public readonly int otherAxisCount;
            public readonly int hatCount;
            public AxisSample xAxis;
            public AxisSample yAxis;
            public readonly AxisSample[] otherAxes;
            public readonly HatSample[] hats;
            public StickData(HidDeviceElements stick) {
                hasXAxis = stick.XAxis != null;
                hasYAxis = stick.YAxis != null;
                otherAxisCount = stick.OtherAxisCount;
                hatCount = stick.PovCount;
                // otherAxes and hats stay null when their counts are zero, and the setters' range
                // checks throw before touching them.
                if (otherAxisCount > 0) {
                    otherAxes = new AxisSample[otherAxisCount];
                }
                if (hatCount > 0) {
                    hats = new HatSample[hatCount];
                    for (int a = 0; a < hatCount; a++) {
                        // Hats start at -1, which the readers treat as no direction until an event
                        // arrives.
                        hats[a].Value = -1;
                    }
                }
            }
            public void SetOtherAxis(int index, int value, double timestamp) {
                if (index < 0 || index >= otherAxisCount) {
                    throw new System.ArgumentOutOfRangeException("index");
                }
                // AxisSample is a struct, so writing through the array element changes the stored
                // value in place.
                otherAxes[index].Value = value;
                otherAxes[index].Timestamp = timestamp;
            }
            public void SetHat(int index, int value, double timestamp) {
                if (index < 0 || index >= hatCount) {
                    throw new System.ArgumentOutOfRangeException("index");
                }
                hats[index].Value = value;
                hats[index].Timestamp = timestamp;
            }
            /// <summary>
            /// Copies X, Y and the overlapping part of the other axes and hats. Parts missing on
            /// either side are left as they are.
            /// </summary>
            public void CopyStickFrom(StickData other) {
                if (other == null) {
                    return;
                }
                xAxis = other.xAxis;
                yAxis = other.yAxis;
                if (otherAxes != null && other.otherAxes != null) {
                    for (int b = 0; b < Rewired.Utils.MathTools.Min(otherAxes.Length, other.otherAxes.Length); b++) {
                        otherAxes[b] = other.otherAxes[b];
                    }
                }
                if (hats != null && other.hats != null) {
                    for (int f = 0; f < Rewired.Utils.MathTools.Min(hats.Length, other.hats.Length); f++) {
                        hats[f] = other.hats[f];
                    }
                }
            }
        }
        /// <summary>
        /// State of one hardware button, held in a ButtonLoopSet with one slot. Pressure and
        /// IsPressed read the set's current loop.
        /// </summary>
        public class ButtonData2 {
            public readonly bool isPressureSensitive;
            private int rawValue;
            public float pressureValue;
            private Rewired.ButtonLoopSet loopSet;
            public int RawValue {
                get {
                    return rawValue;
                }
            }
            public float Pressure {
                get {
                    // Pressure-sensitive buttons return the stored pressure. Others return 1 or 0
                    // from the current loop's effective value.
                    if (isPressureSensitive) {
                        return pressureValue;
                    }
                    if (!loopSet.Current.effectiveValue[0]) {
                        return 0f;
                    }
                    return 1f;
                }
            }
            public bool IsPressed {
                get {
                    return loopSet.Current.effectiveValue[0];
                }
            }
            public ButtonData2(bool isPressureSensitive) {
                this.isPressureSensitive = isPressureSensitive;
                // The loop set starts with the update loop from the config vars. The manager then
                // sets the loop each frame through SetUpdateLoop.
                loopSet = new Rewired.ButtonLoopSet(Rewired.ReInput.configVars.updateLoop, 1);
            }
            public void SetValue(int value, double timestamp, bool useTimestamp) {
                rawValue = value;
                bool pressed;
                if (isPressureSensitive) {
                    // Pressure-sensitive: a value of 0 or less is released; others scale by
                    // 1/65536 and clamp to 0..1. Example: 32768 gives pressure 0.5 and pressed.
                    // Digital: any positive value is pressed with pressure 1.
                    if (value <= 0) {
                        pressureValue = 0f;
                        pressed = false;
                    } else {
                        pressureValue = Rewired.Utils.MathTools.Clamp(value / 65536f, 0f, 1f);
                        pressed = true;
                    }
                } else {
                    pressed = value > 0;
                    pressureValue = pressed ? 1f : 0f;
                }
                // Timestamped writes go to the loop set as a whole; untimestamped ones go only to
                // its current loop.
                if (useTimestamp) {
                    loopSet.SetValue(0, pressed, timestamp);
                    return;
                }
                loopSet.Current.SetValue(0, pressed);
            }
            public void CopyButtonFrom(ButtonData2 other) {
                if (other == null) {
                    return;
                }
                // Copies the raw value, the pressure and the loop set. isPressureSensitive keeps
                // the value this button was built with.
                rawValue = other.rawValue;
                pressureValue = other.pressureValue;
                loopSet = other.loopSet;
            }
            public void SetUpdateLoop(Rewired.UpdateLoopType updateLoop) {
                loopSet.SetUpdateLoop(updateLoop);
            }
            public void ClearPressedThisFrame() {
                loopSet.Current.ClearWasTrueThisFrame();
            }
            public void ClearFrameFlags() {
                for (int a = 0; a < loopSet.Count; a++) {
                    loopSet[a].ClearWasTrueThisFrame();
                }
            }
        }
        /// <summary>
        /// Pressure of one mapped button, written each frame by ReadButtonsFromMap and read by
        /// FillData and FillBridgedController.
        /// </summary>
        public class ButtonState {
            public float Pressure;
            public readonly bool IsPressureSensitive;
            public ButtonState(bool isPressureSensitive) {
                IsPressureSensitive = isPressureSensitive;
            }
            public void CopyButtonStateFrom(ButtonState other) {
                if (other == null) {
                    return;
                }
                Pressure = other.Pressure;
            }
        }
        /// <summary>
        /// A raw axis value with the time it was stored.
        /// </summary>
        public struct AxisSample {
            public int Value;
            public double Timestamp;
            public AxisSample(int value, double timestamp) {
                Value = value;
                Timestamp = timestamp;
            }
        }
        public struct HatSample {
            public int Value;
            public double Timestamp;
            public HatSample(int value, double timestamp) {
                Value = value;
                Timestamp = timestamp;
            }
        }
    }
    /// <summary>
    /// Records of joysticks that have held ids, searched by device details when joysticks are
    /// rebuilt. Each insert or update removes any other record with the same rewiredId.
    /// </summary>
    private class JoystickRegistry {
        public System.Collections.Generic.List<JoystickRecord> records;
        public JoystickRegistry() {
            records = new System.Collections.Generic.List<JoystickRecord>();
        }
        /// <summary>
        /// Updates the record holding this joystick's rewiredId with its current ids and device
        /// details, or appends a new record if none holds it.
        /// </summary>
        public void Register(ManagedJoystick joystick) {
            if (joystick == null) {
                return;
            }
            int count = records.Count;
            for (int f = 0; f < count; f++) {
                // With requireSameId true, only an equal rewiredId counts, whatever the mode.
                if (!records[f].IsSameDevice(joystick, MatchMode.Strict, true)) {
                    continue;
                }
                JoystickRecord record = records[f];
                record.RewiredId = joystick.rewiredId;
                record.InputManagerId = joystick.inputManagerId;
                record.StickCount = joystick.stickCount;
                record.HardwareAxisCount = joystick.hardwareAxisCount;
                record.HardwareButtonCount = joystick.hardwareButtonCount;
                record.HardwareHatCount = joystick.hardwareHatCount;
                record.ProductName = joystick.nativeJoystick.ProductName;
                record.Manufacturer = joystick.nativeJoystick.ManufacturerName;
                record.SerialNumber = joystick.nativeJoystick.SerialNumber;
                record.VendorId = joystick.nativeJoystick.VendorId;
                record.ProductId = joystick.nativeJoystick.ProductId;
                record.HardwareVersion = joystick.nativeJoystick.Version;
                record.PlatformId = joystick.nativeJoystick.InternalId;
                record.ConnectionType = joystick.nativeJoystick.ConnectionType;
                RemoveDuplicates(joystick.rewiredId, f);
                return;
            }
            Append(joystick);
        }
        /// <summary>
        /// Adds a record copied from the joystick without looking for an existing one, then drops
        /// any other record with the same rewiredId.
        /// </summary>
        public void Append(ManagedJoystick joystick) {
            JoystickRecord record = new JoystickRecord();
            record.RewiredId = joystick.rewiredId;
            record.InputManagerId = joystick.inputManagerId;
            record.StickCount = joystick.stickCount;
            record.HardwareAxisCount = joystick.hardwareAxisCount;
            record.HardwareButtonCount = joystick.hardwareButtonCount;
            record.HardwareHatCount = joystick.hardwareHatCount;
            record.ProductName = joystick.nativeJoystick.ProductName;
            record.Manufacturer = joystick.nativeJoystick.ManufacturerName;
            record.SerialNumber = joystick.nativeJoystick.SerialNumber;
            record.VendorId = joystick.nativeJoystick.VendorId;
            record.ProductId = joystick.nativeJoystick.ProductId;
            record.HardwareVersion = joystick.nativeJoystick.Version;
            record.PlatformId = joystick.nativeJoystick.InternalId;
            record.ConnectionType = joystick.nativeJoystick.ConnectionType;
            records.Add(record);
            RemoveDuplicates(joystick.rewiredId, records.Count - 1);
        }
        /// <summary>
        /// True if any record describes the joystick under the given mode; FindMatch below returns
        /// the first such record, or null.
        /// </summary>
        public bool ContainsMatch(ManagedJoystick joystick, MatchMode mode) {
            int count = records.Count;
            for (int g = 0; g < count; g++) {
                if (records[g].IsSameDevice(joystick, mode, false)) {
                    return true;
                }
            }
            return false;
        }
        public JoystickRecord FindMatch(ManagedJoystick joystick, MatchMode mode) {
            int count = records.Count;
            for (int g = 0; g < count; g++) {
                if (records[g].IsSameDevice(joystick, mode, false)) {
                    return records[g];
                }
            }
            return null;
        }
        private void RemoveDuplicates(int rewiredId, int keepIndex) {
            // Walks backward: removals above keepIndex do not shift it, and removals below happen
            // after it has been passed, so the kept record survives.
            for (int f = records.Count - 1; f >= 0; f--) {
                if (f != keepIndex && records[f].RewiredId == rewiredId) {
                    records.RemoveAt(f);
                }
            }
        }
        /// <summary>
        /// Snapshot of a joystick's ids and device details. PlatformId is stored but not compared
        /// by IsSameDevice.
        /// </summary>
        public class JoystickRecord {
            public int RewiredId;
            public int InputManagerId;
            public int StickCount;
            public int HardwareAxisCount;
            public int HardwareButtonCount;
            public int HardwareHatCount;
            public string ProductName;
            public string Manufacturer;
            public string SerialNumber;
            public int VendorId;
            public int ProductId;
            public long HardwareVersion;
            public long PlatformId;
            public Rewired.HID.DeviceConnectionType ConnectionType;
            /// <summary>
            /// Equal rewiredIds match right away. Otherwise layout and connection type must agree.
            /// Strict mode also compares the serial number, while Loose mode leaves it out, so
            /// Loose accepts more devices.
            /// </summary>
            public bool IsSameDevice(ManagedJoystick joystick, MatchMode mode, bool requireSameId) {
                if (joystick.rewiredId == RewiredId) {
                    return true;
                }
                if (requireSameId) {
                    return false;
                }
                if (StickCount != joystick.stickCount) {
                    return false;
                }
                if (HardwareButtonCount != joystick.hardwareButtonCount) {
                    return false;
                }
                if (HardwareAxisCount != joystick.hardwareAxisCount) {
                    return false;
                }
                if (HardwareHatCount != joystick.hardwareHatCount) {
                    return false;
                }
                if (ConnectionType != joystick.nativeJoystick.ConnectionType) {
                    return false;
                }
                if (mode == MatchMode.Strict) {
                    if (VendorId != joystick.nativeJoystick.VendorId) {
                        return false;
                    }
                    if (ProductId != joystick.nativeJoystick.ProductId) {
                        return false;
                    }
                    if (HardwareVersion != joystick.nativeJoystick.Version) {
                        return false;
                    }
                    if (SerialNumber != joystick.nativeJoystick.SerialNumber) {
                        return false;
                    }
                    if (ProductName != joystick.nativeJoystick.ProductName) {
                        return false;
                    }
                    if (Manufacturer != joystick.nativeJoystick.ManufacturerName) {
                        return false;
                    }
                    return true;
                }
                if (mode == MatchMode.Loose) {
                    if (VendorId != joystick.nativeJoystick.VendorId) {
                        return false;
                    }
                    if (ProductId != joystick.nativeJoystick.ProductId) {
                        return false;
                    }
                    if (HardwareVersion != joystick.nativeJoystick.Version) {
                        return false;
                    }
                    if (ProductName != joystick.nativeJoystick.ProductName) {
                        return false;
                    }
                    if (Manufacturer != joystick.nativeJoystick.ManufacturerName) {
                        return false;
                    }
                    return true;
                }
                // Any mode other than Strict or Loose throws.
                throw new System.NotSupportedException();
            }
        }
        public enum MatchMode : int {
            Strict = 0,
            Loose = 1,
        }
    }
    /// <summary>
    /// One queued element change, reused through a static pool of 24. Every instance from Create
    /// must go back through Release exactly once; ProcessEventQueue and ClearEventQueue do so for
    /// each event they dequeue.
    /// </summary>
    private class PooledInputEvent {
        private const int PoolSize = 24;
        public JoystickEventSource Source;
        public int Kind;
        public int Index;
        public int SubIndex;
        public int Value;
        public double Timestamp;
        private static Rewired.Utils.Classes.Utility.ObjectPool<PooledInputEvent> pool;
        private static System.Func<PooledInputEvent> factory;
        private PooledInputEvent() {
        }
        static PooledInputEvent() {
            factory = new System.Func<PooledInputEvent>(CreateInstance);
            pool = new Rewired.Utils.Classes.Utility.ObjectPool<PooledInputEvent>(PoolSize, factory, null);
        }
        /// <summary>
        /// Every field is overwritten on reuse; Release does not clear them.
        /// </summary>
        public static PooledInputEvent Create(JoystickEventSource source, int kind, int index, int subIndex, int value, double timestamp) {
            PooledInputEvent item = pool.Get();
            item.Source = source;
            item.Kind = kind;
            item.Index = index;
            item.SubIndex = subIndex;
            item.Value = value;
            item.Timestamp = timestamp;
            return item;
        }
        public static void Release(PooledInputEvent item) {
            if (item == null) {
                return;
            }
            pool.Return(item);
        }
        private static PooledInputEvent CreateInstance() {
            return new PooledInputEvent();
        }
    }
    /// <summary>
    /// Values of the kind argument from the monitor, cast back in ProcessEventQueue before
    /// SetStickValue.
    /// </summary>
    private enum StickAxisKind : int {
        XAxis = 0,
        YAxis = 1,
        OtherAxis = 2,
        Hat = 3,
        Button = 4,
    }
}
