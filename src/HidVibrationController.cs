/*
 * Drives the rumble motors of a force-feedback device by sending escape requests through
 * ForceFeedbackNative. Callers set per-motor levels in the 0..1 range and mark a commit. Commit
 * turns the first two levels into bytes and queues a MotorPacket, which ProcessPacket later writes
 * into the two-byte data buffer and sends as a Pulse command. One unmanaged request block,
 * pointing at that data buffer, is reused for every command, so each write and send happens under
 * syncObj. The device is armed on construction, and armed again before a packet once five seconds
 * have passed; Update resends nonzero levels every 1.5 seconds.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;

internal class HidVibrationController : ForceFeedbackDeviceBase, IForceFeedbackDevice
{
    private const int MotorCount = 2;
    private const uint ArmInputSize = 1u;
    private const uint PulseInputSize = 2u;
    private const uint WriteByteInputSize = 1u;
    private const uint RefreshInputSize = 0u;
    private const float RefreshInterval = 1.5f;
    private const float RearmInterval = 5f;
    private const int QueueLength = 60;

    /// <summary>
    /// Unscaled time after which CheckRefresh resends nonzero levels; each SendMotorLevels call
    /// pushes it forward.
    /// </summary>
    private double refreshTime;
    /// <summary>
    /// Real time at which ProcessPacket next arms the device before sending a pulse.
    /// </summary>
    private double nextArmTime;
    /// <summary>
    /// Guards the request and data buffers, which every command shares. Monitor locks are
    /// reentrant, so the nested locks taken by Arm and SendCommand inside a caller's lock do not
    /// block.
    /// </summary>
    private object syncObj;
    private NativeBuffer requestBuffer;
    private NativeBuffer dataBuffer;
    private ThreadedMessageQueue<MotorPacket> packetQueue;
    private bool disposed;

    /// <summary>
    /// Builds the request block once. Its size field and its input pointer to the two-byte data
    /// buffer stay fixed, and only the input size and command code change per send.
    /// </summary>
    public unsafe HidVibrationController(IntPtr deviceRef, FFDeviceCapabilities capabilities) : base(deviceRef, capabilities) {
        this.syncObj = new object();
        this.dataBuffer = new NativeBuffer(MotorCount);
        this.requestBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IoControlRequest)));
        var request = (IoControlRequest*)(void*)this.requestBuffer.Pointer;
        request->StructSize = (uint)Marshal.SizeOf(typeof(IoControlRequest));
        request->InputBuffer = (IntPtr)this.dataBuffer;
        this.Arm();
        this.nextArmTime = ReInput.realTime + RearmInterval;
        this.packetQueue = new ThreadedMessageQueue<MotorPacket>(1, QueueLength, 0, false, new Action<MotorPacket>(this.ProcessPacket));
    }

    /// <summary>
    /// Only stores the clamped levels and sets needsCommit, so nothing reaches the device until
    /// Commit runs. A device with one actuator ignores the right level.
    /// </summary>
    public void SetMotors(float leftMotorLevel, float rightMotorLevel) {
        if(!HasDevice) return;
        if(this.ActuatorCount == 0) return;
        this.motorLevels[0] = MathTools.Clamp01(leftMotorLevel);
        if(this.ActuatorCount > 1) this.motorLevels[1] = MathTools.Clamp01(rightMotorLevel);
        this.needsCommit = true;
    }

    public void WriteCommandByte(byte value) {
        if(!HasDevice) return;
        lock(this.syncObj) {
            this.dataBuffer.Write(value, 0);
            this.SendCommand(CommandType.WriteByte);
        }
    }

    public void RequestRefresh() {
        if(!HasDevice) return;
        lock(this.syncObj) {
            this.SendCommand(CommandType.Refresh);
        }
    }

    public override void Update() {
        base.Update();
        this.CheckRefresh();
    }

    /// <summary>
    /// Queues the current levels rather than sending them, then lets the base class finish its
    /// commit.
    /// </summary>
    protected override void Commit() {
        this.SendMotorLevels(true);
        base.Commit();
    }

    /// <summary>
    /// Out-of-range indexes are ignored. With stopOthers every level is zeroed first, so only the
    /// given motor keeps a value.
    /// </summary>
    public void SetVibration(int motorIndex, float motorLevel, bool stopOthers) {
        if(!HasDevice) return;
        if(motorIndex < 0 || motorIndex >= this.ActuatorCount) return;
        if(stopOthers) Array.Clear(this.motorLevels, 0, this.motorLevels.Length);
        this.motorLevels[motorIndex] = MathTools.Clamp01(motorLevel);
        this.needsCommit = true;
    }

    /// <summary>
    /// Zeroes every level and commits right away, so the stop goes through the packet queue like
    /// any other change.
    /// </summary>
    public void StopVibration() {
        if(!HasDevice) return;
        if(this.ActuatorCount == 0) return;
        Array.Clear(this.motorLevels, 0, this.motorLevels.Length);
        this.Commit();
    }

    /// <summary>
    /// Zeroes the levels and sends them synchronously on the calling thread instead of through the
    /// queue. Dispose relies on this after it has disposed the queue.
    /// </summary>
    public void CommitAndFlush() {
        if(!HasDevice) return;
        if(this.ActuatorCount == 0) return;

        Array.Clear(this.motorLevels, 0, this.motorLevels.Length);
        lock(this.syncObj) {
            base.Commit();
            SendMotorLevels(false);
        }
    }

    // Performs the data transfer
    private void SendMotorLevels(bool deferred = true) {
        if(!HasDevice) return;
        if(this.ActuatorCount == 0) return;

        if(!deferred) {
            lock(this.syncObj) {
                this.Arm();

                for(int i = 0; i < this.motorLevels.Length && i < this.dataBuffer.Length; i++) {
                    this.dataBuffer.Write((byte)MathTools.Clamp((int)(this.motorLevels[i] * 255.0f), 0, 255), i);
                }

                this.SendCommand(CommandType.Pulse);
            } // lock syncObj
        } else {
            float motor1Level = this.ActuatorCount > 0 ? this.motorLevels[0] : 0.0f;
            float motor2Level = this.ActuatorCount > 1 ? this.motorLevels[1] : 0.0f;

            var packet = new MotorPacket(
                (byte)MathTools.Clamp((int)(motor1Level * 255.0f), 0, 255),
                (byte)MathTools.Clamp((int)(motor2Level * 255.0f), 0, 255));
            packetQueue.Enqueue(packet);
        }

        // Either path postpones the next refresh by 1.5 seconds.
        this.refreshTime = ReInput.unscaledTime + RefreshInterval;
    }

    /// <summary>
    /// Writes 1 into the first data byte and sends Arm, whose input size is one byte, so only that
    /// byte is passed.
    /// </summary>
    private void Arm() {
        lock(this.syncObj) {
            this.dataBuffer[0] = (byte)1;
            this.SendCommand(CommandType.Arm);
        } // lock syncObj
    }

    /// <summary>
    /// Runs on each Update. Once the refresh time has passed and any level is above zero, it
    /// commits again, which queues the same levels and sets the next refresh 1.5 seconds later.
    /// All-zero levels end the cycle.
    /// </summary>
    private void CheckRefresh() {
        if(!HasDevice) return;
        if(this.ActuatorCount == 0) return;
        if(ReInput.unscaledTime < this.refreshTime) return;

        bool anyActive = false;
        for(int i = 0; i < this.motorLevels.Length; i++) {
            if(this.motorLevels[i] < 0f || MathTools.Approximately(this.motorLevels[i], 0f)) continue;
            anyActive = true;
            break;
        }
        if(!anyActive) return;

        this.Commit();
    }

    /// <summary>
    /// Tells the device how many leading bytes of the data buffer belong to each command; Refresh
    /// takes none. Unknown codes throw.
    /// </summary>
    private uint GetInputBufferSize(CommandType command) {
        switch(command) {
            case CommandType.Arm: return ArmInputSize;
            case CommandType.Pulse: return PulseInputSize;
            case CommandType.WriteByte: return WriteByteInputSize;
            case CommandType.Refresh: return RefreshInputSize;
            default: throw new ArgumentOutOfRangeException("command");
        }
    }

    /// <summary>
    /// Called by the packet queue for each queued packet. Rearming comes first, so the arm byte
    /// written by Arm is overwritten by both motor bytes before the Pulse is sent.
    /// </summary>
    private void ProcessPacket(MotorPacket packet) {
        lock(this.syncObj) {
            double now = ReInput.realTime;
            if(now >= this.nextArmTime) {
                this.Arm();
                this.nextArmTime = now + RearmInterval;
            }
            this.dataBuffer[0] = packet.LeftMotor;
            this.dataBuffer[1] = packet.RightMotor;
            this.SendCommand(CommandType.Pulse);
        } // lock syncObj
    }

    // Sends feedback commands to controller
    private unsafe void SendCommand(CommandType command) {
        if(!HasDevice) return;
        lock(this.syncObj) {
            var request = (IoControlRequest*)(void*)this.requestBuffer.Pointer;
            request->InputBufferSize = GetInputBufferSize(command);
            request->Command = (uint)command;
            try {
                ForceFeedbackNative.FFDeviceEscape(this.deviceHandle, (IntPtr)this.requestBuffer);
            } catch(Exception) { }
        } // lock syncObj
    }

    ~HidVibrationController() {
        Dispose(false);
    }

    /// <summary>
    /// The queue is disposed before flushing, so no ProcessPacket can touch the buffers after they
    /// are freed. The zero levels then go out directly, and the buffers are released under the
    /// lock. Finalization only marks the object disposed and defers to the base class.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if(this.disposed) return;
        if(disposing) {
            if(this.packetQueue != null) this.packetQueue.Dispose();
            this.CommitAndFlush();
            lock(this.syncObj) {
                if(this.dataBuffer != null) this.dataBuffer.Dispose();
                if(this.requestBuffer != null) this.requestBuffer.Dispose();
            }
        }
        this.disposed = true;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Motor levels already converted to bytes in the 0..255 range.
    /// </summary>
    private struct MotorPacket {
        public byte LeftMotor;
        public byte RightMotor;
        public MotorPacket(byte leftMotor, byte rightMotor)
        {
            LeftMotor = leftMotor;
            RightMotor = rightMotor;
        }
    }

    /// <summary>
    /// Each value is written as the request's command code.
    /// </summary>
    private enum CommandType : uint
    {
        Arm = 0,
        Pulse = 1,
        WriteByte = 2,
        Refresh = 3,
    }

    private enum ButtonCode : byte
    {
        Button00 = 0,
        Button01 = 1,
        Button02 = 2,
        Button03 = 3,
        Button04 = 4,
        Button05 = 5,
        Button06 = 6,
        Button07 = 7,
        Button08 = 8,
        Button09 = 9,
        Button10 = 10,
        Button11 = 11,
    }
}
