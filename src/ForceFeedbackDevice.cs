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
        if(actuatorIndex < 0 || actuatorIndex >= actuatorCount) return;
        if(!hasFF) return;                                
        // With stopDevice set, every actuator is zeroed first so only this actuator keeps a level.
        if(stopDevice) Array.Clear(_vib, 0, _vib.Length);
        _vib[actuatorIndex] = MathTools.Clamp01(value);
        _needsCommit = true;            
    }

    public void StopVibration() {
        if(!hasFF) return;
        if(actuatorCount == 0) return;
        
        Array.Clear(_vib, 0, _vib.Length);
        StopEffect();
        ReleaseFFDeviceWithEffect();
    }
    
    private void InitFFWithEffect() {

        if(!hasFF) return;
        if(actuatorCount == 0) return;

        // Any previous effect is unloaded and released first, so only one native effect exists per
        // device.
        ReleaseFFDeviceWithEffect();

        // Create the effect.
        EffectDescriptor axesParam = new EffectDescriptor();
        ConstantForce effect = new ConstantForce();
        axesParam.length = (uint)Marshal.SizeOf(axesParam);
        // UInt32.MaxValue means no trigger button, so the effect runs only when started from code.
        axesParam.triggerButton = UInt32.MaxValue;
        // Maps 0..1 to 0..10000, e.g. 0.5 gives 5000; the clamp holds even for out-of-range input.
        effect.lMagnitude = MathTools.Clamp((int)(_vib[0] * 10000.0f), 0, 10000);
        // Pinning keeps the struct from moving while the native call reads it through ptrToAxes.
        GCHandle gcHandle = GCHandle.Alloc(effect, GCHandleType.Pinned);

        axesParam.ptrToAxes = gcHandle.AddrOfPinnedObject();
        try {
            if(ForceFeedbackNative.FFDeviceCreateEffect(_deviceRef, NativeConstants.FactoryUuid01, ref axesParam, ref _effectRef) != ErrorCode.CodeZero || _effectRef == IntPtr.Zero) throw new Exception();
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
        StartEffect(1, EffectStartFlags.None);
    }

    // Control vibration.
    private bool StartEffect(uint numIterations, EffectStartFlags flags) {
        if(!hasFF || !hasEffect) return false;
        try {
            return ForceFeedbackNative.FFEffectStart(_effectRef, numIterations, flags) == ErrorCode.CodeZero;
        } catch {}
        return false;                        
    }
    private bool StopEffect() {
        if(!hasFF || !hasEffect) return false;
        try {
            return ForceFeedbackNative.FFEffectStop(_effectRef) == ErrorCode.CodeZero;
        } catch {}
        return false;           
    }
    private bool UnloadEffect() {
        if(!hasFF || !hasEffect) return false;
        try {
            return ForceFeedbackNative.FFEffectUnload(_effectRef) == ErrorCode.CodeZero;
        } catch {}
        return false;
    }
    private bool DownloadEffect() {
        if(!hasFF || !hasEffect) return false;
        try {
            return ForceFeedbackNative.FFEffectDownload(_effectRef) == ErrorCode.CodeZero;
        } catch {}
        return false;
    }      
    private bool ReleaseFFDeviceWithEffect() {
        if(!hasFF || !hasEffect) return false;
        UnloadEffect();
        try {
            return ForceFeedbackNative.FFDeviceReleaseEffect(_deviceRef, _effectRef) == ErrorCode.CodeZero;
        } catch {}
        finally {
            // The reference is cleared even if release fails, so the effect is never released
            // twice.
            _effectRef = IntPtr.Zero;
        }
        return false;
    }

}
