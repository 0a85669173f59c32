/*
 * Wraps one IOKit HID device service. The constructor retains the service, creates an IOHIDDevice
 * reference, loads its property dictionary and element tree, derives the connection type and two
 * GUIDs, and may relabel certain pads by product-name prefix. Input then flows in one of two modes
 * chosen before opening. Standard creates a value queue whose callback raises SessionChanged,
 * while Custom starts an input reader whose reports go to the attached driver and raise
 * InputReceived. Open and Close guard a shared _isOpen flag that StartListening, StopListening and
 * SendOutputReport all rely on.
 */
#region Namespaces

using System;
using System.Collections.Generic;

using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Utils;

#endregion

/// <summary>
/// A HID device opened through IOKit.
/// </summary>
internal sealed class HidDevice : IDisposable, IControllerDeviceInfo
{
    #region Private Member Variables

    /// <summary>
    /// Depth passed to the value queue created for Standard listening.
    /// </summary>
    private const uint ValueQueueDepth = 10u;
    /// <summary>
    /// Fallback used by InputReportSize when the property is missing or not positive; that size is
    /// passed to the Custom-mode input reader.
    /// </summary>
    private const int DefaultInputReportSize = 512;
    /// <summary>
    /// Fallback used by OutputReportSize when the property is missing or not positive.
    /// </summary>
    private const int DefaultOutputReportSize = 512;

    /// <summary>
    /// Service handle, also exposed as DeviceId; Dispose sets it to zero once released.
    /// </summary>
    private uint _deviceService;
    /// <summary>
    /// Set only after IOObjectRetain returns, so Dispose releases the service only when this
    /// instance took a reference.
    /// </summary>
    private bool _serviceRetained;
    private IntPtr _deviceRef;
    /// <summary>
    /// Every name, id, version and size getter reads from this dictionary, so they all see any
    /// values the constructor overwrites.
    /// </summary>
    private Dictionary<string, object> _properties;
    private HidUsage _usage;
    private List<HidElement> _elements;
    /// <summary>
    /// Every element in the tree, nested children included, keyed by cookie; filled by
    /// IndexElements.
    /// </summary>
    private Dictionary<uint, HidElement> _elementsByCookie;
    /// <summary>
    /// When true, StartListening opens the device with the seize option.
    /// </summary>
    private bool _seizeRequested;
    private HidValueQueue _session;
    private int _retryCount;
    private readonly int _logicalDeviceIndex;
    private int _elementCount;
    /// <summary>
    /// When set, RefreshElements adds this list to the queue instead of the full element list.
    /// </summary>
    private List<HidElement> _elementOverride;
    /// <summary>
    /// Fixed before opening, because the Mode setter refuses changes while open or listening.
    /// </summary>
    private OperatingMode _mode;
    private bool _isOpen;
    private bool _isListening;
    private DeviceConnectionType _connectionType;
    private readonly Guid _instanceGuid;
    private readonly Guid _classGuid;
    private HIDDeviceDriver _driver;
    private Controller.Extension _extension;
    private HidInputReader _inputReader;
    private HidOutputReportHandler _outputReportHandler;
    /// <summary>
    /// Stays None, like _steamSlot stays -1, unless the constructor relabels the pad;
    /// CompareDevices uses both.
    /// </summary>
    private Choice _variant;
    private bool _disposed;
    private int _steamSlot = -1;

    #endregion

    #region Events

    public event Action<HidValueQueue> SessionChanged;
    public event Action InputReceived;

    #endregion

    #region Constructors and Destructors

    private HidDevice(uint deviceService, int logicalDeviceIndex)
    {
        _deviceService = deviceService;
        _logicalDeviceIndex = logicalDeviceIndex;
        // Any failure here disposes the partly built object and rethrows, so Create returns null;
        // the retain flag is set before creating the reference so that Dispose still releases the
        // service.
        try
        {
            IoKitService.IOObjectRetain(deviceService);
            _serviceRetained = true;
            _deviceRef = HidNative.IOHIDDeviceCreate(CoreFoundationNative2.kCFAllocatorDefault, deviceService);
            if (_deviceRef == IntPtr.Zero)
            {
                throw new Exception();
            }
            // A false result is turned into an exception so that the cleanup path in the catch
            // runs.
            if (!LoadProperties())
            {
                throw new Exception();
            }
            DetermineConnectionType();
        }
        catch
        {
            Logger.LogWarning("Error creating HID device!");
            Dispose();
            throw;
        }

        _seizeRequested = false;
        _session = null;
        _retryCount = 0;

        // Relabelling applies only when LocationID is zero and the vendor id, product id and
        // manufacturer all match these fixed values.
        if (InternalId == 0L && HidVendorId == 1118 && ControllerId == 654 && string.Equals(ManufacturerName, "Microsoft", StringComparison.OrdinalIgnoreCase))
        {
            Choice variant = Choice.None;
            if (ProductName.StartsWith("GamePad-", StringComparison.OrdinalIgnoreCase))
            {
                variant = Choice.First;
            }
            else if (ProductName.StartsWith("StreamingGamePad-", StringComparison.OrdinalIgnoreCase))
            {
                variant = Choice.Second;
            }

            int slot;
            // The text after the prefix must parse as an integer. For example, "GamePad-2" gives
            // slot 2 with variant First, while "GamePad-x" leaves the device unchanged.
            if (variant != Choice.None && int.TryParse(ProductName.Substring(variant == Choice.Second ? "StreamingGamePad-".Length : "GamePad-".Length), out slot))
            {
                _steamSlot = slot;
                _variant = variant;

                // Each key is removed before Add, because Dictionary.Add throws on a duplicate
                // key.
                if (_properties.ContainsKey("Product"))
                {
                    _properties.Remove("Product");
                }
                // The replaced name, ids and manufacturer feed every later getter and both GUIDs
                // below, so those reflect the relabelled identity.
                _properties.Add("Product", "Steam Controller " + slot);

                if (_properties.ContainsKey("VendorID"))
                {
                    _properties.Remove("VendorID");
                }
                // Stored as long because the getters read these keys with
                // GetDictionaryValueSafe<long>.
                _properties.Add("VendorID", 10462L);

                if (_properties.ContainsKey("ProductID"))
                {
                    _properties.Remove("ProductID");
                }
                _properties.Add("ProductID", 4604L);

                if (_properties.ContainsKey("Manufacturer"))
                {
                    _properties.Remove("Manufacturer");
                }
                _properties.Add("Manufacturer", "Valve Corporation");
            }
        }

        // Depends only on vendor and product id, read after any relabelling.
        _instanceGuid = MiscTools.CreateHIDProductGuid(HidVendorId, ControllerId);

        string manufacturer = ManufacturerName ?? string.Empty;
        string product = ProductName ?? string.Empty;
        string hardwareName = HardwareName ?? string.Empty;
        string serialNumber = SerialNumber ?? string.Empty;
        // Hashes the identity fields together with the logical index, so two logical devices on
        // the same service get different values.
        _classGuid = MiscTools.CreateGuidHashSHA1(string.Concat(new object[]
        {
            manufacturer,
            product,
            HidVendorId,
            ControllerId,
            hardwareName,
            Version.ToString(),
            serialNumber,
            logicalDeviceIndex
        }));
    }

    /// <summary>
    /// Dispose(false) skips the release block, so native handles are freed only through Dispose().
    /// </summary>
    ~HidDevice()
    {
        Dispose(false);
    }

    #endregion

    #region Properties

    public OperatingMode Mode
    {
        get { return _mode; }
        set
        {
            if (_mode == value)
            {
                return;
            }
            // Refused while open or listening, because StopListening picks its stop path from the
            // current mode.
            if (_isListening || _isOpen)
            {
                Logger.LogWarning("Mode cannot be changed while device is open!");
                return;
            }
            _mode = value;
        }
    }

    public int ElementCount
    {
        get { return _elementCount; }
    }

    public int LogicalDeviceIndex
    {
        get { return _logicalDeviceIndex; }
    }

    int IControllerDeviceInfo.DeviceIndex
    {
        get { return _logicalDeviceIndex; }
    }

    public Dictionary<string, object> Properties
    {
        get { return _properties; }
    }

    public int InputReportSize
    {
        get
        {
            // Reads MaxInputReportSize; a missing, zero or negative value gives 512.
            int size = (int)CollectionTools.GetDictionaryValueSafe<long>(_properties, "MaxInputReportSize");
            if (size <= 0)
            {
                size = DefaultInputReportSize;
            }
            return size;
        }
    }

    public int OutputReportSize
    {
        get
        {
            int size = (int)CollectionTools.GetDictionaryValueSafe<long>(_properties, "MaxOutputReportSize");
            if (size <= 0)
            {
                size = DefaultOutputReportSize;
            }
            return size;
        }
    }

    public List<HidElement> Elements
    {
        get { return _elements; }
    }

    public HidUsage Usage
    {
        get { return _usage; }
    }

    public HidValueQueue Session
    {
        get { return _session; }
    }

    public bool HasElements
    {
        get
        {
            // Returns false after disposal even though _elements itself is not cleared.
            if (_disposed)
            {
                return false;
            }
            return _elements != null && _elements.Count != 0;
        }
    }

    public IntPtr DeviceRef
    {
        get { return _deviceRef; }
    }

    public bool SeizeRequested
    {
        get { return _seizeRequested; }
        set { _seizeRequested = value; }
    }

    public bool IsListening
    {
        get { return _isListening; }
    }

    public int RetryCount
    {
        get { return _retryCount; }
        set { _retryCount = value; }
    }

    public Choice Variant
    {
        get { return _variant; }
    }

    public int SteamSlot
    {
        get { return _steamSlot; }
    }

    public uint DeviceId
    {
        get { return _deviceService; }
    }

    public DeviceConnectionType ConnectionType
    {
        get { return _connectionType; }
    }

    public string ProductName
    {
        get
        {
            string product = CollectionTools.GetDictionaryValueSafe<string>(_properties, "Product");
            return StringTools.SanitizeDeviceString(product);
        }
    }

    public string ManufacturerName
    {
        get { return StringTools.SanitizeDeviceString(CollectionTools.GetDictionaryValueSafe<string>(_properties, "Manufacturer")); }
    }

    public int HidVendorId
    {
        get { return (int)CollectionTools.GetDictionaryValueSafe<long>(_properties, "VendorID"); }
    }

    public int ControllerId
    {
        get { return (int)CollectionTools.GetDictionaryValueSafe<long>(_properties, "ProductID"); }
    }

    public Guid InstanceGuid
    {
        get { return _instanceGuid; }
    }

    public Guid ClassGuid
    {
        get { return _classGuid; }
    }

    public HIDDeviceDriver Driver
    {
        get { return _driver; }
        set { _driver = value; }
    }

    public Controller.Extension Extension
    {
        get { return _extension; }
        set { _extension = value; }
    }

    /// <summary>
    /// LocationID is the first sort key in CompareDevices and one of the relabelling conditions.
    /// </summary>
    public long InternalId
    {
        get { return CollectionTools.GetDictionaryValueSafe<long>(_properties, "LocationID"); }
    }

    public string HardwareName
    {
        get { return StringTools.SanitizeDeviceString(CollectionTools.GetDictionaryValueSafe<string>(_properties, "SerialNumber")); }
    }

    public string SerialNumber
    {
        get { return StringTools.SanitizeDeviceString(CollectionTools.GetDictionaryValueSafe<string>(_properties, "SerialNumber")); }
    }

    public long Version
    {
        get { return CollectionTools.GetDictionaryValueSafe<long>(_properties, "VersionNumber"); }
    }

    public ushort PrimaryUsagePage
    {
        get { return (ushort)CollectionTools.GetDictionaryValueSafe<long>(_properties, "PrimaryUsagePage"); }
    }

    public ushort PrimaryUsage
    {
        get { return (ushort)CollectionTools.GetDictionaryValueSafe<long>(_properties, "PrimaryUsage"); }
    }

    /// <summary>
    /// Narrowing casts, so ids outside 0 to 65535 wrap.
    /// </summary>
    ushort IControllerDeviceInfo.ProductId
    {
        get { return (ushort)ControllerId; }
    }

    ushort IControllerDeviceInfo.VendorId
    {
        get { return (ushort)HidVendorId; }
    }

    #endregion

    #region Methods

    #region Public Methods

    public HidElement GetElement(uint cookie)
    {
        // The cookie index includes nested elements, so any element in the tree can be found here.
        return CollectionTools.GetDictionaryValueSafe<uint, HidElement>(_elementsByCookie, cookie);
    }

    public int GetElementValue(HidElement element)
    {
        // Returns 0 both for a null element and when the native read throws, so a 0 cannot be told
        // apart from a failed read.
        if (element == null)
        {
            return 0;
        }
        try
        {
            IntPtr value;
            HidNative.IOHIDDeviceGetValue(_deviceRef, element.ElementRef, out value);
            return (int)HidNative.IOHIDValueGetIntegerValue(value);
        }
        catch
        {
            return 0;
        }
    }

    public void SetElementOverride(List<HidElement> elements)
    {
        _elementOverride = elements;
    }

    /// <summary>
    /// Called from StartStandardListening after the queue callback is set and before the queue is
    /// scheduled. It does nothing in synchronous mode or without a queue.
    /// </summary>
    public void RefreshElements()
    {
        if (!HidDeviceMonitor.IsUpdateAsync)
        {
            return;
        }
        if (_session == null)
        {
            return;
        }
        if (_elementOverride != null)
        {
            _session.AddElements(_elementOverride);
            return;
        }
        _session.AddElements(Elements, true);
    }

    /// <summary>
    /// The extension is created from the driver right away, so driver must not be null. Dispose
    /// later disposes both the driver and the handler.
    /// </summary>
    public void AttachDriver(HidOutputReportHandler outputReportHandler, HIDDeviceDriver driver)
    {
        _outputReportHandler = outputReportHandler;
        _driver = driver;
        _extension = driver.CreateControllerExtension();
    }

    public bool SendOutputReport(OutputReport report)
    {
        // Only Custom mode may write.
        if (_mode != OperatingMode.Custom)
        {
            Logger.LogWarning("Cannot write output report in the current device mode.");
            return false;
        }

        // If the device was closed, it is opened just for this write and closed afterwards,
        // leaving the open state as it was.
        bool openedHere = false;
        if (!_isOpen)
        {
            if (!Open())
            {
                return false;
            }
            openedHere = true;
        }

        bool result = WriteReport(ref report);
        if (openedHere)
        {
            Close();
        }
        return result;
    }

    public string DescribeDevice()
    {
        string text = "";
        text += "Device Primary Usage Page = " + Usage.UsagePage + " (0x" + Usage.UsagePage.ToString("x") + ")\n";
        text += "Device Primary Usage = " + Usage.UsageId + " (0x" + Usage.UsageId.ToString("x") + ")\n";
        text += "Device Ref = " + _deviceRef + "\n";
        text += "Device Service = " + _deviceService + "\n";
        text += "Logical Device Number = " + _logicalDeviceIndex + "\n";
        return text;
    }

    public void Update()
    {
        Update(ReInput.currentUpdateLoop);
    }

    /// <summary>
    /// Runs the driver's per-loop work, then calls Initialize on the input reader if one exists.
    /// </summary>
    public void Update(UpdateLoopType updateLoop)
    {
        if (_driver != null)
        {
            _driver.Update(updateLoop);
        }
        if (_inputReader != null)
        {
            _inputReader.Initialize();
        }
    }

    public void UpdateFinished()
    {
    }

    /// <summary>
    /// Opens the device first, then starts the path for the current mode, so Mode must be set
    /// before this call. An unrecognised mode returns with _isListening still false.
    /// </summary>
    public void StartListening()
    {
        if (_isListening)
        {
            return;
        }

        // The seize option asks IOKit for exclusive access to the device.
        uint options = _seizeRequested ? (uint)HidNative.HidOpenOptions.SeizeDevice : HidNative.NoOptions;
        if (!Open(options))
        {
            Logger.LogError("Error opening HID device! This device will not function.");
            return;
        }

        switch (_mode)
        {
            case OperatingMode.Standard:
                StartStandardListening();
                break;
            case OperatingMode.Custom:
                StartCustomListening();
                break;
            default:
                return;
        }
        _isListening = true;
    }

    public void StopListening()
    {
        if (!_isListening)
        {
            return;
        }

        // The mode's stop path runs before Close.
        switch (_mode)
        {
            case OperatingMode.Standard:
                StopStandardListening();
                break;
            case OperatingMode.Custom:
                StopCustomListening();
                break;
            default:
                return;
        }
        Close();
        // Cleared last because both stop helpers return early when _isListening is false.
        _isListening = false;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Returns null instead of throwing; a failed constructor has already disposed itself.
    /// </summary>
    public static HidDevice Create(uint deviceService, int logicalDeviceIndex)
    {
        HidDevice device;
        try
        {
            device = new HidDevice(deviceService, logicalDeviceIndex);
        }
        catch
        {
            device = null;
        }
        return device;
    }

    /// <summary>
    /// Orders by location, then logical index. On a tie, a relabelled pad (with a slot) comes
    /// before one that was not relabelled, two relabelled pads of different variants order by
    /// variant, and slots compare numerically, so slot 1 comes before slot 2. Two pads that were
    /// not relabelled compare equal on a tie.
    /// </summary>
    public static int CompareDevices(HidDevice a, HidDevice b)
    {
        if (a.InternalId > b.InternalId)
        {
            return 1;
        }
        if (a.InternalId < b.InternalId)
        {
            return -1;
        }
        if (a.LogicalDeviceIndex > b.LogicalDeviceIndex)
        {
            return 1;
        }
        if (a.LogicalDeviceIndex < b.LogicalDeviceIndex)
        {
            return -1;
        }
        if (a.Variant == Choice.None && b.Variant == Choice.None)
        {
            return 0;
        }
        if (a.Variant != b.Variant && a.Variant != Choice.None && b.Variant != Choice.None)
        {
            return a.Variant.CompareTo(b.Variant);
        }
        if (a.SteamSlot >= 0 && b.SteamSlot < 0)
        {
            return -1;
        }
        if (b.SteamSlot >= 0 && a.SteamSlot < 0)
        {
            return 1;
        }
        return a.SteamSlot.CompareTo(b.SteamSlot);
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Fills _properties, builds the element tree and cookie index, and sets the primary usage. Any
    /// exception is logged and becomes a false result, which the constructor turns into a failure.
    /// </summary>
    private bool LoadProperties()
    {
        bool result = false;
        try
        {
            _properties = new Dictionary<string, object>();
            HidDeviceInfoBuilder.PopulateDeviceInfo(_deviceRef, _properties);

            IntPtr[] elementRefs = null;
            IntPtr elementsArray = HidNative.IOHIDDeviceCopyMatchingElements(_deviceRef, IntPtr.Zero, HidNative.NoOptions);
            // Fails unless the call returned a CFArray.
            if (elementsArray == IntPtr.Zero || (int)CoreFoundationNative2.CFGetTypeID(elementsArray) != (int)CoreFoundationNative2.CFArrayGetTypeID())
            {
                throw new Exception("Error creating all device elements array!");
            }

            NativeIndex count = CoreFoundationNative2.CFArrayGetCount(elementsArray);
            // Copies the element refs into a managed array before the CF array is released.
            elementRefs = new IntPtr[(int)count];
            for (int i = 0; i < (int)count; i++)
            {
                elementRefs[i] = CoreFoundationNative2.CFArrayGetValueAtIndex(elementsArray, (NativeIndex)i);
            }
            CoreFoundationNative2.CFRelease(elementsArray);

            List<object> elementInfos = HidDeviceInfoBuilder.BuildElementList(elementRefs, true);
            if (elementInfos == null)
            {
                throw new Exception("No elements found in device.");
            }

            _elements = HidElement.CreateElements(elementInfos);
            _elementCount = _elements.Count;
            // Indexing throws if the key is missing, and the long unboxing throws if it holds
            // another type; either case sends control to the catch.
            ushort usagePage = (ushort)(long)_properties["PrimaryUsagePage"];
            ushort usage = (ushort)(long)_properties["PrimaryUsage"];
            _usage = new HidUsage(usagePage, usage);
            _elementsByCookie = new Dictionary<uint, HidElement>();
            IndexElements(_elements);
            result = true;
        }
        catch (Exception ex)
        {
            string message = "An exception was thrown while trying to communicate with HID devices.\n";
            message += "If this is a Mac App Store application, you must request the correct entitlements to allow the application to communicate with HID devices. See Troubleshooting in the documentation for more information.\n\n";
            message = message + ex;
            Logger.LogError(message);
        }
        return result;
    }

    /// <summary>
    /// Walks the tree depth first. A repeated cookie keeps the element visited last, because the
    /// indexer overwrites.
    /// </summary>
    private void IndexElements(List<HidElement> elements)
    {
        for (int i = 0; i < elements.Count; i++)
        {
            HidElement element = elements[i];
            _elementsByCookie[element.Cookie] = element;
            List<HidElement> children = element.Children;
            if (children != null)
            {
                IndexElements(children);
            }
        }
    }

    /// <summary>
    /// Creates a queue of depth 10, hooks its callback to raise SessionChanged, adds elements and
    /// then schedules it on the current run loop.
    /// </summary>
    private void StartStandardListening()
    {
        if (_isListening)
        {
            return;
        }
        if (!HidDeviceMonitor.IsUpdateAsync)
        {
            return;
        }

        _session = CreateSession(ValueQueueDepth);
        if (_session == null)
        {
            // On a failed queue the device is closed again, undoing the open done in
            // StartListening.
            Close();
            return;
        }
        _session.SetValueCallback(new Action<HidValueQueue>(OnSessionChanged));
        RefreshElements();
        _session.ScheduleOnCurrentRunLoop();
    }

    private void StopStandardListening()
    {
        if (!_isListening)
        {
            return;
        }
        // The queue is disposed only under the same asynchronous condition under which it was
        // created.
        if (HidDeviceMonitor.IsUpdateAsync && _session != null)
        {
            _session.Dispose();
            _session = null;
        }
    }

    private void StartCustomListening()
    {
        if (_isListening)
        {
            return;
        }
        // The reader is null on the first start and after each stop, so a new one sized by
        // InputReportSize is built then.
        if (_inputReader == null)
        {
            try
            {
                _inputReader = new HidInputReader(_deviceRef, InputReportSize);
            }
            catch
            {
                return;
            }
        }
        try
        {
            _inputReader.Start();
        }
        catch
        {
            return;
        }
        // The handler is attached only after Start succeeds; on any failure above, the method
        // returns with _isListening false.
        _inputReader.InputReportReceived += new HidInputReader.InputReportHandler(OnInputReport);
        _isListening = true;
    }

    private void StopCustomListening()
    {
        if (!_isListening)
        {
            return;
        }
        if (_inputReader == null)
        {
            return;
        }
        // Stop and Dispose errors are swallowed so cleanup always reaches the lines that clear the
        // reader and the flag.
        try
        {
            _inputReader.Stop();
        }
        catch
        {
        }
        // A new delegate removes the earlier subscription because delegate equality compares
        // target and method.
        _inputReader.InputReportReceived -= new HidInputReader.InputReportHandler(OnInputReport);
        try
        {
            _inputReader.Dispose();
        }
        catch
        {
        }
        _inputReader = null;
        _isListening = false;
    }

    /// <summary>
    /// Rejects invalid reports and any call outside Custom mode or while closed. Otherwise it sends
    /// the buffer as an Output report with the report's id and length, and only an IOKit return
    /// code of 0 counts as success.
    /// </summary>
    private bool WriteReport(ref OutputReport report)
    {
        if (!report.IsValid)
        {
            return false;
        }
        if (_mode != OperatingMode.Custom)
        {
            return false;
        }
        if (!_isOpen)
        {
            return false;
        }
        try
        {
            int result = HidNative.IOHIDDeviceSetReport(_deviceRef, HidReportKind.Output, (NativeIndex)report.reportId, report.buffer, (NativeIndex)report.reportLength);
            return result == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the string stored under "Transport". Both Bluetooth variants map to Bluetooth, and
    /// anything else, including an empty value, maps to Unknown.
    /// </summary>
    private void DetermineConnectionType()
    {
        string transport = StringTools.SanitizeDeviceString(CollectionTools.GetDictionaryValueSafe<string>(_properties, "Transport"));
        if (transport.Equals("USB", StringComparison.OrdinalIgnoreCase))
        {
            _connectionType = DeviceConnectionType.USB;
        }
        else if (transport.Equals("Bluetooth", StringComparison.OrdinalIgnoreCase) || transport.Equals("BluetoothLowEnergy", StringComparison.OrdinalIgnoreCase))
        {
            _connectionType = DeviceConnectionType.Bluetooth;
        }
        else
        {
            _connectionType = DeviceConnectionType.Unknown;
        }
    }

    private bool Open()
    {
        return Open(HidNative.NoOptions);
    }

    private bool Open(uint options)
    {
        // Already open returns true without reopening, so any options passed then are ignored.
        if (_isOpen)
        {
            return true;
        }
        try
        {
            int result = HidNative.IOHIDDeviceOpen(_deviceRef, options);
            if (result != 0)
            {
                return false;
            }
            _isOpen = true;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void Close()
    {
        if (!_isOpen)
        {
            return;
        }
        try
        {
            // Closes only if the reference still has the IOHIDDevice type id. Errors are ignored,
            // and _isOpen is cleared either way.
            if ((int)HidNative.IOHIDDeviceGetTypeID() == (int)CoreFoundationNative2.CFGetTypeID(_deviceRef))
            {
                HidNative.IOHIDDeviceClose(_deviceRef, HidNative.NoOptions);
            }
        }
        catch
        {
        }
        _isOpen = false;
    }

    private HidValueQueue CreateSession(uint depth)
    {
        return HidValueQueue.Create(_deviceRef, depth);
    }

    private void OnSessionChanged(HidValueQueue session)
    {
        if (SessionChanged != null)
        {
            SessionChanged(session);
        }
    }

    /// <summary>
    /// Runs from the reader's report event. It passes the raw buffer to the driver first and then
    /// raises InputReceived; the report id is not forwarded.
    /// </summary>
    private void OnInputReport(uint reportId, IntPtr buffer, int length, double timestamp)
    {
        if (_driver != null)
        {
            _driver.ParseInputReport(buffer, length, timestamp);
        }
        if (InputReceived != null)
        {
            InputReceived();
        }
    }

    /// <summary>
    /// Disposes the driver and output handler before StopListening stops input and closes the
    /// device. The device reference is released before the retained service.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }

        if (disposing)
        {
            if (_driver != null)
            {
                _driver.Dispose();
            }
            if (_outputReportHandler != null)
            {
                _outputReportHandler.Dispose();
            }

            StopListening();

            if (_deviceRef != IntPtr.Zero)
            {
                CoreFoundationNative2.CFRelease(_deviceRef);
                _deviceRef = IntPtr.Zero;
            }
            if (_deviceService != 0u && _serviceRetained)
            {
                IoKitService.IOObjectRelease(_deviceService);
                _deviceService = 0u;
            }
            _properties = null;
        }

        _disposed = true;
    }

    #endregion

    #endregion

    /// <summary>
    /// Standard reads element values through a value queue. Custom reads raw input reports and is
    /// the only mode allowed to write output reports.
    /// </summary>
    public enum OperatingMode : int
    {
        Standard = 0,
        Custom = 1,
    }
}
