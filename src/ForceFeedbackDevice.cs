/*
 * Drives controller rumble through a native force-feedback API using one constant-force effect.
 * SetVibration only records clamped per-actuator levels and sets needsCommit. Commit then throws
 * away any existing effect and creates a new one whose magnitude comes from motorLevels[0]. It
 * downloads and starts that effect once, then defers to the base class. StopVibration zeroes the
 * levels, stops the effect and releases it. Each native wrapper returns false instead of throwing
 * when the device or effect is absent or the call fails.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Utils;

internal class ForceFeedbackDevice : ForceFeedbackDeviceBase, IForceFeedbackDevice {

    public ForceFeedbackDevice(IntPtr deviceRef, FFDeviceCapabilities capabilities) : base(deviceRef, capabilities) {}    

    protected override void Commit() {
        // The effect is rebuilt from the current levels before the base commit runs.
        InitFFWithEffect();
        base.Commit();
    }

    protected override bool ReleaseFFDevice() {
        // The effect is released before the base releases the device, so the effect handle is not
        // left tied to a released device.
        ReleaseFFDeviceWithEffect();
        return base.ReleaseFFDevice();  
    }

    public void SetVibration(int actuatorIndex, float value, bool stopOtherMotors) {
        // An out-of-range actuator index is ignored silently rather than raising an error.
        if(actuatorIndex < 0 || actuatorIndex >= ActuatorCount) return;
        if(!HasDevice) return;                                
        // With stopOtherMotors set, every actuator is zeroed first so only this actuator keeps a
        // level.
        if(stopOtherMotors) Array.Clear(motorLevels, 0, motorLevels.Length);
        motorLevels[actuatorIndex] = MathTools.Clamp01(value);
        // No native call happens here; the new level reaches the hardware only when Commit
        // rebuilds the effect.
        needsCommit = true;            
    }

    public void StopVibration() {
        if(!HasDevice) return;
        if(ActuatorCount == 0) return;
        
        Array.Clear(motorLevels, 0, motorLevels.Length);
        StopEffect();
        ReleaseFFDeviceWithEffect();
    }
    
    private void InitFFWithEffect() {

        if(!HasDevice) return;
        if(ActuatorCount == 0) return;

        // Releasing first keeps at most one live effect, because the create call below overwrites
        // effectHandle.
        ReleaseFFDeviceWithEffect();

        // Create the effect.
        EffectDescriptor descriptor = new EffectDescriptor();
        ConstantForce effect = new ConstantForce();
        descriptor.Size = (uint)Marshal.SizeOf(descriptor);
        descriptor.TriggerButton = UInt32.MaxValue;
        // Only the first actuator's level drives the single effect; for example, a level of 0.75
        // gives 7500, and 1.0 gives the maximum of 10000.
        effect.Value = MathTools.Clamp((int)(motorLevels[0] * 10000.0f), 0, 10000);
        // Pinning keeps the struct from moving while the native call reads it through AxesPointer.
        GCHandle gcHandle = GCHandle.Alloc(effect, GCHandleType.Pinned);

        descriptor.AxesPointer = gcHandle.AddrOfPinnedObject();
        try {
            // A non-zero error code or a null handle is turned into an exception so that both
            // cases take the same cleanup path.
            if(ForceFeedbackNative.FFDeviceCreateEffect(deviceHandle, NativeConstants.ConstantForceEffectTypeId, ref descriptor, ref effectHandle) != ErrorCode.CodeZero || effectHandle == IntPtr.Zero) throw new Exception();
        } catch {
            ReleaseFFDeviceWithEffect();
            return;
        } finally {
            GC.KeepAlive(gcHandle);
            gcHandle.Free();
        }
        DownloadEffect();
        // The effect is started for a single iteration with no start flags.
        StartEffect(1, 0);
    }

    // Control vibration.
    private bool StartEffect(uint numIterations, EffectStartFlags flags) {
        if(!HasDevice || !HasEffect) return false;
        try {
            return ForceFeedbackNative.FFEffectStart(effectHandle, numIterations, flags) == ErrorCode.CodeZero;
        } catch {}
        return false;                        
    }
    private bool StopEffect() {
        if(!HasDevice || !HasEffect) return false;
        try {
            return ForceFeedbackNative.FFEffectStop(effectHandle) == ErrorCode.CodeZero;
        } catch {}
        return false;           
    }
    private bool UnloadEffect() {
        if(!HasDevice || !HasEffect) return false;
        try {
            return ForceFeedbackNative.FFEffectUnload(effectHandle) == ErrorCode.CodeZero;
        } catch {}
        return false;
    }
    private bool DownloadEffect() {
        if(!HasDevice || !HasEffect) return false;
        try {
            return ForceFeedbackNative.FFEffectDownload(effectHandle) == ErrorCode.CodeZero;
        } catch {}
        return false;
    }      
    private bool ReleaseFFDeviceWithEffect() {
        if(!HasDevice || !HasEffect) return false;
        // The effect is unloaded from the device before its handle is released.
        UnloadEffect();
        try {
            return ForceFeedbackNative.FFDeviceReleaseEffect(deviceHandle, effectHandle) == ErrorCode.CodeZero;
        } catch {}
        finally {
            // The handle is zeroed even if the native release throws, so later calls never reuse a
            // stale handle.
            effectHandle = IntPtr.Zero;
        }
        return false;
    }

}
