/*
 * Wraps a native force-feedback device handle and holds one motor level per actuator, sending
 * output from the per-frame Update only when needsCommit is set. Disposal releases the native
 * device at most once, from either Dispose or the finalizer, and clears the handle even if the
 * native call throws.
 */
using System;
using UnityEngine;


using Rewired;
using Rewired.Config;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Platforms;
using Rewired.Platforms.Custom;
using Rewired.ComponentControls;
using Rewired.ComponentControls.Effects;
using Rewired.ComponentControls.Data;

internal abstract class ForceFeedbackDeviceBase : IDisposable, IUpdatableResource
{
	protected IntPtr deviceHandle;

	protected FFDeviceCapabilities capabilities;

	protected IntPtr effectHandle;

	protected float[] motorLevels;

	protected bool needsCommit;

	private bool disposed;

	protected bool HasDevice { get { return deviceHandle != IntPtr.Zero; } }

	protected bool HasEffect { get { return effectHandle != IntPtr.Zero; } }

	public int ActuatorCount { get { return (int)capabilities.Axes; } }

	public ForceFeedbackDeviceBase(IntPtr deviceRef, FFDeviceCapabilities capabilities)
	{
		deviceHandle = deviceRef;
		this.capabilities = capabilities;
		// One level per actuator; the capabilities count the actuators as axes.
		motorLevels = new float[(int)capabilities.Axes];
	}

	public virtual void Update()
	{
		if (needsCommit)
		{
			Commit();
		}
	}

	protected virtual void Commit()
	{
		// The base only clears the flag, so Update stops calling Commit until needsCommit is set
		// again.
		needsCommit = false;
	}

	protected virtual bool ReleaseFFDevice()
	{
		try
		{
			// Success means the native call returned ErrorCode.CodeZero; a thrown exception falls
			// through to return false.
			return ForceFeedbackNative.FFReleaseDevice(deviceHandle) == ErrorCode.CodeZero;
		}
		catch
		{
		}
		finally
		{
			// This runs on every path, so HasDevice reads false afterwards whatever the release
			// result.
			deviceHandle = IntPtr.Zero;
		}
		return false;
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	~ForceFeedbackDeviceBase()
	{
		Dispose(false);
	}

	protected virtual void Dispose(bool disposing)
	{
		// Repeated Dispose calls return here, so the native release runs at most once.
		if (disposed)
		{
			return;
		}
		ReleaseFFDevice();
		disposed = true;
	}
}
