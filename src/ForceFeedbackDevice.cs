using System;
using System.Runtime.InteropServices;
using Rewired.Utils;

/// <summary>
/// Drives one constant-force effect whose strength follows actuator 0's vibration level.
/// </summary>
internal class ForceFeedbackDevice : ForceFeedbackDeviceBase, IForceFeedbackDevice {

    public ForceFeedbackDevice(IntPtr deviceRef, FFDeviceCapabilities capabilities) : base(deviceRef, capabilities) {}    

    protected override void Commit() {
        // The effect is rebuilt before the base commit so the current vibration value is what gets
        // sent.
        InitFFWithEffect();
        base.Commit();
    }

    protected override bool ReleaseFFDevice() {
        ReleaseFFDeviceWithEffect();
        return base.ReleaseFFDevice();  
    }

    public void SetVibration(int actuatorIndex, float value, bool stopDevice) {
        // An out-of-range actuator or a device without force feedback is ignored without error.
        if(actuatorIndex < 0 || actuatorIndex >= Order) return;
        if(!HasDevice) return;                                
        // With stopDevice set, every actuator is zeroed first so only this actuator keeps a level.
        if(stopDevice) Array.Clear(valueBuffer, 0, valueBuffer.Length);
        valueBuffer[actuatorIndex] = MathTools.Clamp01(value);
        needsCommit = true;            
    }

    public void StopVibration() {
        if(!HasDevice) return;
        if(Order == 0) return;
        
        Array.Clear(valueBuffer, 0, valueBuffer.Length);
        StopEffect();
        ReleaseFFDeviceWithEffect();
    }
    
    private void InitFFWithEffect() {

        if(!HasDevice) return;
        if(Order == 0) return;

        // Any previous effect is unloaded and released first, so only one native effect exists per
        // device.
        ReleaseFFDeviceWithEffect();

        // Create the effect.
        EffectDescriptor axesParam = new EffectDescriptor();
        ConstantForce effect = new ConstantForce();
        axesParam.Size = (uint)Marshal.SizeOf(axesParam);
        // UInt32.MaxValue means no trigger button, so the effect runs only when started from code.
        axesParam.TriggerButton = UInt32.MaxValue;
        // Maps 0..1 to 0..10000, e.g. 0.5 gives 5000; the clamp holds even for out-of-range input.
        effect.Value = MathTools.Clamp((int)(valueBuffer[0] * 10000.0f), 0, 10000);
        // Pinning keeps the struct from moving while the native call reads it through AxesPointer.
        GCHandle gcHandle = GCHandle.Alloc(effect, GCHandleType.Pinned);

        axesParam.AxesPointer = gcHandle.AddrOfPinnedObject();
        try {
            if(ForceFeedbackNative.FFDeviceCreateEffect(deviceHandle, NativeConstants.FactoryUuid01, ref axesParam, ref contextHandle) != ErrorCode.CodeZero || contextHandle == IntPtr.Zero) throw new Exception();
        } catch {
            ReleaseFFDeviceWithEffect();
            return;
        } finally {
            // The handle is freed after creation in every case; the native side must not keep the
            // pointer.
            GC.KeepAlive(gcHandle);
            gcHandle.Free();
        }
        DownloadEffect();
        // The effect must be downloaded to the device before it can start; it plays one iteration.
        StartEffect(1, 0);
    }

    // Control vibration.
    private bool StartEffect(uint numIterations, EffectStartFlags flags) {
        if(!HasDevice || !HasContext) return false;
        try {
            return ForceFeedbackNative.FFEffectStart(contextHandle, numIterations, flags) == ErrorCode.CodeZero;
        } catch {}
        return false;                        
    }
    private bool StopEffect() {
        if(!HasDevice || !HasContext) return false;
        try {
            return ForceFeedbackNative.FFEffectStop(contextHandle) == ErrorCode.CodeZero;
        } catch {}
        return false;           
    }
    private bool UnloadEffect() {
        if(!HasDevice || !HasContext) return false;
        try {
            return ForceFeedbackNative.FFEffectUnload(contextHandle) == ErrorCode.CodeZero;
        } catch {}
        return false;
    }
    private bool DownloadEffect() {
        if(!HasDevice || !HasContext) return false;
        try {
            return ForceFeedbackNative.FFEffectDownload(contextHandle) == ErrorCode.CodeZero;
        } catch {}
        return false;
    }      
    private bool ReleaseFFDeviceWithEffect() {
        if(!HasDevice || !HasContext) return false;
        UnloadEffect();
        try {
            return ForceFeedbackNative.FFDeviceReleaseEffect(deviceHandle, contextHandle) == ErrorCode.CodeZero;
        } catch {}
        finally {
            // The reference is cleared even if release fails, so the effect is never released
            // twice.
            contextHandle = IntPtr.Zero;
        }
        return false;
    }

}
