/*
 * Describes one connected controller device by its ids, names, guids, version, driver and
 * extension. It also declares the update calls, with or without an update loop, the finish call,
 * start and stop listening, and disposal that an implementation must provide.
 */
using System;

internal interface IControllerDeviceInfo
{
    uint DeviceId { get; }
    Rewired.HID.DeviceConnectionType ConnectionType { get; }
    string ProductName { get; }
    string ManufacturerName { get; }
    int DeviceIndex { get; }
    int ControllerId { get; }
    Guid InstanceGuid { get; }
    Guid ClassGuid { get; }
    Rewired.HID.Drivers.HIDDeviceDriver Driver { get; }
    Rewired.Controller.Extension Extension { get; }
    string HardwareName { get; }
    string SerialNumber { get; }
    long Version { get; }
    ushort ProductId { get; }
    ushort VendorId { get; }
    long InternalId { get; }

    void Update();
    void Update(Rewired.UpdateLoopType updateLoop);
    void UpdateFinished();
    void StartListening();
    void StopListening();
    void Dispose();
}
