// Stand-in for the outside input framework's utility classes (namespaces Rewired.Utils.*): the
// members the library calls, doing their real work.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Rewired.Utils {
    public static class MathTools {
        public static int Abs(int value) { return value < 0 ? -value : value; }
        public static float Abs(float value) { return value < 0f ? -value : value; }
        public static bool Approximately(float a, float b) { return Abs(b - a) < Math.Max(1E-06f * Math.Max(Abs(a), Abs(b)), float.Epsilon * 8f); }
        public static int Clamp(int value, int min, int max) { return value < min ? min : (value > max ? max : value); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : (value > max ? max : value); }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static int Sign(int value) { return value < 0 ? -1 : 1; }
        public static float Sign(float value) { return value < 0f ? -1f : 1f; }
    }

    public static class ArrayTools {
        public static void Fill<T>(T[] array, T value) {
            if (array == null) return;
            for (int i = 0; i < array.Length; i++) array[i] = value;
        }
    }

    public static class CollectionTools {
        /// <summary>A missing key, or a value of another type, gives the type's default.</summary>
        public static T GetDictionaryValueSafe<T>(Dictionary<string, object> dictionary, string key) {
            object value;
            if (dictionary == null || key == null || !dictionary.TryGetValue(key, out value) || !(value is T)) return default(T);
            return (T)value;
        }

        public static TValue GetDictionaryValueSafe<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key) {
            TValue value;
            if (dictionary == null || !dictionary.TryGetValue(key, out value)) return default(TValue);
            return value;
        }
    }

    public static class StringTools {
        /// <summary>Drops control characters and surrounding white space; null gives an empty string.</summary>
        public static string SanitizeDeviceString(string value) {
            if (value == null) return string.Empty;
            var builder = new StringBuilder(value.Length);
            foreach (char c in value) {
                if (!char.IsControl(c)) builder.Append(c);
            }
            return builder.ToString().Trim();
        }
    }

    public static class MiscTools {
        /// <summary>A product GUID built from the vendor and product ids, so equal pads share it.</summary>
        public static Guid CreateHIDProductGuid(int vendorId, int productId) {
            var bytes = new byte[16];
            bytes[0] = 0x03;
            bytes[4] = (byte)vendorId;
            bytes[5] = (byte)(vendorId >> 8);
            bytes[8] = (byte)productId;
            bytes[9] = (byte)(productId >> 8);
            return new Guid(bytes);
        }

        /// <summary>A name-based GUID: the first 16 bytes of the SHA-1 of the UTF-8 text, marked version 5.</summary>
        public static Guid CreateGuidHashSHA1(string text) {
            byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
            var bytes = new byte[16];
            Array.Copy(hash, bytes, 16);
            bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
            bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
            return new Guid(bytes);
        }
    }

    public static class InputTools {
        /// <summary>Identifier strings keep letters and digits only, so spacing never makes two ids differ.</summary>
        public static string FormatHardwareIdentifierString(string value) {
            if (value == null) return string.Empty;
            var builder = new StringBuilder(value.Length);
            foreach (char c in value) {
                if (char.IsLetterOrDigit(c)) builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Hats of unknown controllers are read as 4-way: diagonal directions (odd) are turned off
        /// and the others read with the 4-way rule.
        /// </summary>
        public static bool HandleForced4WayHatsOnUnknownControllers(int direction, ref Data.Mapping.HatType hatType) {
            if (direction % 2 != 0) return false;
            hatType = Data.Mapping.HatType.FourWay;
            return true;
        }
    }
}

namespace Rewired.Utils.Attributes {
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}

namespace Rewired.Utils.Classes.Data {
    /// <summary>A block of unmanaged bytes, zeroed on creation and freed on Dispose.</summary>
    public sealed class NativeBuffer : IDisposable {
        private IntPtr pointer;
        private readonly int length;

        public NativeBuffer(int length) {
            this.length = length;
            pointer = Marshal.AllocHGlobal(length);
            for (int i = 0; i < length; i++) Marshal.WriteByte(pointer, i, 0);
        }

        public IntPtr Pointer { get { return pointer; } }
        public int Length { get { return length; } }

        public byte this[int index] {
            get { CheckIndex(index); return Marshal.ReadByte(pointer, index); }
            set { CheckIndex(index); Marshal.WriteByte(pointer, index, value); }
        }

        public void Write(byte value, int index) { this[index] = value; }

        private void CheckIndex(int index) {
            if (pointer == IntPtr.Zero) throw new ObjectDisposedException("NativeBuffer");
            if (index < 0 || index >= length) throw new IndexOutOfRangeException();
        }

        public static implicit operator IntPtr(NativeBuffer buffer) { return buffer == null ? IntPtr.Zero : buffer.pointer; }

        public void Dispose() {
            if (pointer == IntPtr.Zero) return;
            Marshal.FreeHGlobal(pointer);
            pointer = IntPtr.Zero;
        }
    }
}

namespace Rewired.Utils.Classes.Utility {
    /// <summary>Hands out ids for objects, so native callbacks can carry an id instead of a pointer.</summary>
    public sealed class ObjectInstanceTracker {
        public static readonly ObjectInstanceTracker Default = new ObjectInstanceTracker();
        private readonly Dictionary<uint, object> instances = new Dictionary<uint, object>();
        private uint nextId = 1;

        public uint Register(object instance) {
            lock (instances) {
                uint id = nextId++;
                instances[id] = instance;
                return id;
            }
        }

        public bool TryGetInstance<T>(uint id, out T instance) where T : class {
            lock (instances) {
                object value;
                instance = instances.TryGetValue(id, out value) ? value as T : null;
                return instance != null;
            }
        }

        public void Unregister(uint id) {
            lock (instances) instances.Remove(id);
        }
    }

    public sealed class ObjectPool<T> where T : class {
        private readonly Stack<T> items = new Stack<T>();
        private readonly int maxSize;
        private readonly Func<T> factory;
        private readonly Action<T> onReturn;

        public ObjectPool(int maxSize, Func<T> factory, Action<T> onReturn) {
            this.maxSize = maxSize;
            this.factory = factory;
            this.onReturn = onReturn;
        }

        public T Get() {
            lock (items) {
                if (items.Count > 0) return items.Pop();
            }
            return factory();
        }

        public void Return(T item) {
            if (item == null) return;
            if (onReturn != null) onReturn(item);
            lock (items) {
                if (items.Count < maxSize) items.Push(item);
            }
        }
    }

    /// <summary>Seconds since start, plus whatever the host has advanced the clock by.</summary>
    public sealed class Stopwatch {
        public static readonly Stopwatch Global = new Stopwatch();
        private readonly System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        private double advancedSeconds;

        public double elapsedSeconds { get { return watch.Elapsed.TotalSeconds + advancedSeconds; } }

        public void Advance(double seconds) { advancedSeconds += seconds; }
    }

    /// <summary>
    /// Messages are handled in order on worker threads of their own. When the queue holds capacity
    /// messages, Enqueue waits for room if blockWhenFull is set and otherwise drops the oldest.
    /// Dispose stops the workers; messages still queued are dropped.
    /// </summary>
    public sealed class ThreadedMessageQueue<T> : IDisposable {
        private readonly Queue<T> queue = new Queue<T>();
        private readonly int capacity;
        private readonly int idleWaitMilliseconds;
        private readonly bool blockWhenFull;
        private readonly Action<T> handler;
        private readonly Thread[] workers;
        private bool disposed;

        public ThreadedMessageQueue(int threadCount, int capacity, int idleWaitMilliseconds, bool blockWhenFull, Action<T> handler) {
            this.capacity = Math.Max(1, capacity);
            this.idleWaitMilliseconds = idleWaitMilliseconds > 0 ? idleWaitMilliseconds : Timeout.Infinite;
            this.blockWhenFull = blockWhenFull;
            this.handler = handler;
            workers = new Thread[Math.Max(1, threadCount)];
            for (int i = 0; i < workers.Length; i++) {
                workers[i] = new Thread(Run) { IsBackground = true, Name = "ThreadedMessageQueue" };
                workers[i].Start();
            }
        }

        public void Enqueue(T message) {
            lock (queue) {
                if (disposed) return;
                while (queue.Count >= capacity) {
                    if (!blockWhenFull) queue.Dequeue();
                    else if (!Monitor.Wait(queue, 1000) || disposed) return;
                }
                queue.Enqueue(message);
                Monitor.PulseAll(queue);
            }
        }

        private void Run() {
            while (true) {
                T message;
                lock (queue) {
                    while (queue.Count == 0 && !disposed) Monitor.Wait(queue, idleWaitMilliseconds);
                    if (disposed) return;
                    message = queue.Dequeue();
                    Monitor.PulseAll(queue);
                }
                handler(message);
            }
        }

        public void Dispose() {
            lock (queue) {
                if (disposed) return;
                disposed = true;
                queue.Clear();
                Monitor.PulseAll(queue);
            }
            foreach (Thread worker in workers) {
                if (worker != Thread.CurrentThread) worker.Join();
            }
        }
    }
}
