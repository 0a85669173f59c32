/*
 * Exposes the native pointer behind a device object.
 */
using System;

internal interface IDeviceHandle {
    IntPtr Handle { get; }
}
