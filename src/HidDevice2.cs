using UnityEngine;
using System;
using Rewired;

internal abstract class HidDevice2 : System.IDisposable, IControllerDeviceInfo, JoystickEventSource {


    /// <summary>
    /// A unique internal ID used within Rewired to keep track of Joystick instances. Not the same as joystick ID reported by Unity.
    /// </summary>
    protected readonly int InstanceId;

    /// <summary>
    /// The HID device.
    /// </summary>
    protected readonly HidDevice HidDevice;
    private bool isDisposed;
    /// <summary>
    /// Starts at 0, so the first instance gets id 0.
    /// </summary>
    private static int nextInstanceId;

    /// <summary>
    /// This should be called by subclasses to register the specified listener to be called
    /// after an element's value changes.
    /// </summary>
    /// <param name="listener">Listener to be called after an element's value changes.</param>
    public abstract void SetElementChangedDelegate(IElementChangeListener listener);

    /// <summary>
    /// This should be called by subclasses after instantiation to have them re-update all elements.
    /// This is needed to ensure dpad elements get the correct value
    /// if they have already been enumerated.
    /// </summary>
    public abstract void UpdateValueOfAllElements();

    public abstract bool IsButtonPressureSensitive(int buttonIndex);

    /// <summary>
    /// The kind of joystick.
    /// </summary>
    public abstract JoystickKind Kind
    {
        get;
    }

    /// <summary>
    /// The source of all data from this joystick.
    /// </summary>
    /// <value>From where does this device get its input data from.</value>
    public abstract Rewired.InputSource Source
    {
        get;
    }

    /// <summary>
    /// The number of axes.
    /// </summary>
    public abstract int AxisCount
    {
        get;
    }

    public abstract int ButtonCount
    {
        get;
    }

    public abstract int PovCount
    {
        get;
    }

    public abstract bool SupportsVibration
    {
        get;
    }

    public abstract int VibrationMotorCount
    {
        get;
    }

    #region Vibration


    /// <summary>
    /// Sets the force feedback vibration motor speed.
    /// Not all controllers have vibration functionality.
    /// </summary>
    /// <param name="motorIndex">Motor index. Should be 0 or greater.</param>
    /// <param name="motorLevel">Motor level. Should be 0.0f to 1.0f.</param>
    /// <param name="stopOtherMotors">Whether the other motors should be stopped.</param>
    public abstract void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors);

    /// <summary>
    /// Stops the vibration on all motors.
    /// </summary>
    public abstract void StopVibration();

    #endregion

    #region Construction, Initialization, and Destruction

    /// <summary>
    /// Initializes a new instance of the <see cref="HidDevice2"/> class.
    /// </summary>
    /// <param name="hidDevice">HID device to interface with this joystick.</param>
    protected HidDevice2(HidDevice hidDevice)
    {
        // Assigned before the try so the field already holds the argument if the check below
        // throws.
        this.HidDevice = hidDevice;

        try
        {
            if (this.HidDevice == null)
            {
                // A null device is turned into an exception here so that it takes the same
                // logging, dispose and rethrow path as any other construction failure.
                throw new System.ArgumentNullException();
            }
        }
        catch
        {
            Rewired.Logger.LogWarning("Error creating HID joystick!");
            // Marks the half-built instance disposed and suppresses its finalizer; with a null
            // device there is nothing to release, so only the flag changes.
            this.Dispose();
            throw;
        }

        // Taken only after the device check succeeds, so a failed construction never uses up an
        // instance id.
        this.InstanceId = HidDevice2.GetNextInstanceId();
    }

    /// <summary>
    /// Gets a value indicating whether the device is enabled.
    /// </summary>
    /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
    public virtual bool IsEnabled
    {
        // False once disposed, when there is no device, or when the device reports no elements.
        get { return !this.isDisposed && this.HidDevice != null && this.HidDevice.HasElements; }
    }

    /// <summary>
    /// Indicates whether this Joystick instance matches another. Two will match if one is a replacement
    /// for the other.
    /// </summary>
    /// <returns>True if they match. False if they don't.</returns>
    /// <param name="other">Other.</param>
    /// <param name="compareInternalId">Whether the internal ids must match as well.</param>
    public virtual bool Matches(HidDevice2 other, bool compareInternalId)
    {
        // A null device never matches.
        if (other == null) return false;

        // Compare identification

        if (this.AxisCount != other.AxisCount || this.ButtonCount != other.ButtonCount)
        {
            return false;
        }

        // Every identity field must be equal, including Version and ArrivalIndex. The string
        // fields use value equality, and two null names count as equal.
        if (this.PovCount != other.PovCount || this.HardwareId != other.HardwareId || this.ControllerId != other.ControllerId || this.Version != other.Version || this.HardwareName != other.HardwareName || this.ProductName != other.ProductName || this.ManufacturerName != other.ManufacturerName || this.ArrivalIndex != other.ArrivalIndex)
        {
            return false;
        }

        // Optionally the internal ids must match too
        if (!compareInternalId) return true;
        // Only checked when the caller asks for it, so a device that comes back with a new
        // internal id can still match when compareInternalId is false.
        if (this.InternalId != other.InternalId)
        {
            return false;
        }

        return true;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Internal ID used to keep track of this joystick internally. This is
    /// not the same as the ID returned by Unity.
    /// </summary>
    public int Id
    {
        get { return this.InstanceId; }
    }

    /// <summary>
    /// Gets a unique identifier for a device based on certain characteristics of the device. May not be possible on all platforms.
    /// </summary>
    /// <value>The hardware identifier string.</value>
    public string HardwareIdentifier
    {
        // Platform, source, product name, hardware id and controller id are joined with no
        // separator, in that order, before formatting. The same device on the same platform
        // therefore always gives the same string.
        get { return Rewired.Utils.InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}", Rewired.ReInput.currentPlatform.ToString(), this.Source, this.ProductName, this.HardwareId, this.ControllerId)); }
    }

    /// <summary>
    /// Gets the device id.
    /// </summary>
    public uint DeviceId
    {
        get { return this.HidDevice.DeviceId; }
    }

    /// <summary>
    /// The connection type used by the device.
    /// </summary>
    public Rewired.HID.DeviceConnectionType ConnectionType
    {
        get { return this.HidDevice.ConnectionType; }
    }

    /// <summary>
    /// The product name.
    /// </summary>
    public string ProductName
    {
        get { return this.HidDevice.ProductName; }
    }

    /// <summary>
    /// The manufacturer name.
    /// </summary>
    public string ManufacturerName
    {
        get { return this.HidDevice.ManufacturerName; }
    }

    /// <summary>
    /// The hardware id.
    /// </summary>
    public int HardwareId
    {
        get { return this.HidDevice.HidVendorId; }
    }

    /// <summary>
    /// The controller ID.
    /// </summary>
    public int ControllerId
    {
        get { return this.HidDevice.ControllerId; }
    }

    /// <summary>
    /// The instance GUID.
    /// </summary>
    public System.Guid InstanceGuid
    {
        get { return this.HidDevice.InstanceGuid; }
    }

    /// <summary>
    /// The class GUID.
    /// </summary>
    public System.Guid ClassGuid
    {
        get { return this.HidDevice.ClassGuid; }
    }

    /// <summary>
    /// The HID device driver.
    /// </summary>
    public Rewired.HID.Drivers.HIDDeviceDriver Driver
    {
        get { return this.HidDevice.Driver; }
    }

    /// <summary>
    /// The extension containing driver information.
    /// </summary>
    public Rewired.Controller.Extension Extension
    {
        get { return this.HidDevice.Extension; }
    }

    /// <summary>
    /// The hardware name.
    /// </summary>
    public string HardwareName
    {
        get { return this.HidDevice.HardwareName; }
    }

    /// <summary>
    /// The serial number.
    /// </summary>
    public string SerialNumber
    {
        get { return this.HidDevice.SerialNumber; }
    }

    /// <summary>
    /// The device's version number.
    /// </summary>
    public long Version
    {
        get { return this.HidDevice.Version; }
    }

    /// <summary>
    /// The product ID.
    /// </summary>
    public ushort ProductId
    {
        get { return (ushort)this.HidDevice.ControllerId; }
    }

    /// <summary>
    /// The vendor ID.
    /// </summary>
    public ushort VendorId
    {
        get { return (ushort)this.HidDevice.HidVendorId; }
    }

    /// <summary>
    /// The internal ID of the device.
    /// </summary>
    public long InternalId
    {
        get { return this.HidDevice.InternalId; }
    }

    /// <summary>
    /// The logical index of the device.
    /// </summary>
    public int ArrivalIndex
    {
        // ArrivalIndex is the device's logical index, not a count of arrivals kept here.
        get { return this.HidDevice.LogicalDeviceIndex; }
    }

    int IControllerDeviceInfo.DeviceIndex
    {
        get { return this.ArrivalIndex; }
    }

    #endregion

    #region General

    /// <summary>
    /// Updates this instance for the update loop type specified by Rewired.ReInput.currentUpdateLoop.
    /// </summary>
    public virtual void Update()
    {
        // Uses whichever update loop Rewired is running at the moment of the call.
        this.Update(Rewired.ReInput.currentUpdateLoop);
    }

    /// <summary>
    /// Updates this instance for a specific update loop type.
    /// </summary>
    /// <param name="updateLoopType">Update loop type to update.</param>
    public virtual void Update(Rewired.UpdateLoopType updateLoopType)
    {
        this.HidDevice.Update(updateLoopType);
    }

    /// <summary>
    /// Called after all Update methods are called for each update loop type.
    /// </summary>
    public virtual void UpdateFinished()
    {
        // Meant to run once all per-loop Update calls for the frame are done.
        this.HidDevice.UpdateFinished();
    }

    /// <summary>
    /// Starts listening for incoming data from this device.
    /// </summary>
    public virtual void StartListening()
    {
        this.HidDevice.StartListening();
    }

    /// <summary>
    /// Stops listening for incoming data from this device.
    /// </summary>
    public virtual void StopListening()
    {
        this.HidDevice.StopListening();
    }

    #endregion

    #region Destructor / Dispose

    /// <summary>
    /// Destructor.
    /// </summary>
    ~HidDevice2()
    {
        this.Dispose(false);
    }

    /// <summary>
    /// Releases unmanaged resources and performs other cleanup operations before this instance
    /// is reclaimed by garbage collection.
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        // Cleanup has already run, so the finalizer would have nothing left to do.
        System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Called by derived classes and destructor for cleanup.
    /// </summary>
    /// <param name="calledFromUser">Called from user.</param>
    protected virtual void Dispose(bool calledFromUser)
    {
        // Repeated calls, and the finalizer running after an explicit Dispose, do nothing.
        if(this.isDisposed) return;

        // If the Dispose method is called by the user, release all unmanaged and managed resources        
        if(calledFromUser && this.HidDevice != null)
        {
            this.HidDevice.Dispose();
        }

        // Set even when there was no device, so IsEnabled reports false afterwards.
        this.isDisposed = true;
    }

    #endregion


    private static int GetNextInstanceId()
    {
        int result = HidDevice2.nextInstanceId;
        // Hands out the current value, then advances it; after int.MaxValue is returned the
        // counter wraps to 0, so ids repeat only after 2^31 instances.
        if (HidDevice2.nextInstanceId >= int.MaxValue)
        {
            HidDevice2.nextInstanceId = 0;
        }
        else
        {
            HidDevice2.nextInstanceId++;
        }
        return result;
    }

    /// <summary>
    /// Sorter that uses unique identifiers to sort in a consistent order between devices.
    /// </summary>
    /// <param name="a">The Joystick instance to sort.</param>
    /// <param name="b">The Joystick instance to compare with.</param>
    /// <returns>The comparison result.</returns>
    public static int Compare(HidDevice2 a, HidDevice2 b)
    {
        // Orders by InternalId first and by ArrivalIndex only on a tie, giving the same order on
        // every run for the same devices. Plain comparisons avoid subtracting two long ids, whose
        // difference may not fit in the int result. Both arguments must be non-null.
        if (a.InternalId > b.InternalId)
        {
            return 1;
        }
        if (a.InternalId < b.InternalId)
        {
            return -1;
        }
        if (a.ArrivalIndex > b.ArrivalIndex)
        {
            return 1;
        }
        if (a.ArrivalIndex < b.ArrivalIndex)
        {
            return -1;
        }
        // Equal InternalId and ArrivalIndex count as the same position.
        return 0;
    }
}
