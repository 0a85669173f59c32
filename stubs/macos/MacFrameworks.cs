// Stand-in for the macOS frameworks, C# side: points the framework paths that the library's
// DllImports name at the C stand-in library (macos_standin.c) and wraps its control calls, so the
// host's part and the tests can plug stand-in devices in and read back what reached them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace OsxInput.StandIn {
    public static class MacFrameworks {
        private const string Library = "libmacos_standin.so";
        private static readonly string[] FrameworkPaths = {
            "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation",
            "/System/Library/Frameworks/IOKit.framework/IOKit",
            "/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback",
            "/System/Library/Frameworks/CoreServices.framework/Frameworks/OSServices.framework/OSServices",
        };
        private static IntPtr handle;

        public const uint Collection = 513, InputMisc = 1, InputButton = 2;

        /// <summary>Serves every framework path with the stand-in library; safe to call more than once.</summary>
        public static void Install() {
            if (handle != IntPtr.Zero) return;
            handle = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, Library));
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) => Array.IndexOf(FrameworkPaths, name) >= 0 ? handle : IntPtr.Zero;
        }

        /// <summary>Delivers the callbacks that are due, as one pass of the application's main run loop.</summary>
        public static void RunLoop() {
            CFRunLoopRunInMode(IntPtr.Zero, 0, false);
        }

        /// <summary>
        /// Adds a detached gamepad: one collection (page 1, usage 5) holding X, Y, Z and Rz (8 bits,
        /// 0..255, cookies 2-5), a hat (cookie 6, 0..7) and 12 buttons (cookies 11-22); the last two
        /// buttons are 8-bit pressure buttons.
        /// </summary>
        public static int AddGamepad(string className, string product, int vendorId, int productId, string serial, int locationId, int motors) {
            int device = AddDevice(className, product, "Stand-in Maker", serial, "USB", vendorId, productId, 0x0114, locationId, 1, 5, 64, 64, motors);
            AddElement(device, 0, 1, Collection, 1, 5, 0, 0, 0, false, null);
            uint[] axes = { 0x30, 0x31, 0x32, 0x35 };
            for (uint i = 0; i < axes.Length; i++) AddElement(device, 1, 2 + i, InputMisc, 1, axes[i], 8, 0, 255, false, null);
            AddElement(device, 1, 6, InputMisc, 1, 0x39, 4, 0, 7, true, "Hat");
            for (uint i = 0; i < 12; i++) AddElement(device, 1, 11 + i, InputButton, 9, i + 1, i < 10 ? 1u : 8u, 0, i < 10 ? 1 : 255, false, null);
            return device;
        }

        /// <summary>The escape commands that reached the device, each with its input bytes.</summary>
        public static List<(uint command, byte[] bytes)> Escapes(int device) { return Records(device, false); }

        /// <summary>The output reports that reached the device, by report id.</summary>
        public static List<byte[]> OutputReports(int device) { return Records(device, true).ConvertAll(r => r.bytes); }

        private static List<(uint code, byte[] bytes)> Records(int device, bool outputReports) {
            var list = new List<(uint, byte[])>();
            var buffer = new byte[64];
            uint code;
            for (int n, i = 0; (n = standin_record(device, outputReports ? 1 : 0, i, out code, buffer, buffer.Length)) >= 0; i++) list.Add((code, buffer[..n]));
            return list;
        }

        /// <summary>The device's live constant-force effect, if any, and how many it was given in all.</summary>
        public static (bool live, int magnitude, bool playing, int created) Effect(int device) {
            int magnitude, playing, created;
            bool live = standin_effect(device, out magnitude, out playing, out created) != 0;
            return (live, magnitude, playing != 0, created);
        }

        public static (int held, int created, int activityReports) Power() {
            int held, created, activity;
            standin_power(out held, out created, out activity);
            return (held, created, activity);
        }

        public static void SendReport(int device, params byte[] report) { standin_send_report(device, report[0], report, report.Length); }

        [DllImport(Library)] private static extern int CFRunLoopRunInMode(IntPtr mode, double seconds, [MarshalAs(UnmanagedType.U1)] bool returnAfterSourceHandled);
        [DllImport(Library, EntryPoint = "standin_add_device")]
        public static extern int AddDevice(string className, string product, string manufacturer, string serial, string transport, int vendorId, int productId, int version, int locationId, int usagePage, int usage, int maxInputReport, int maxOutputReport, int motors);
        [DllImport(Library, EntryPoint = "standin_add_element")]
        public static extern int AddElement(int device, uint parentCookie, uint cookie, uint elementType, uint usagePage, uint usage, uint reportSize, long logicalMin, long logicalMax, [MarshalAs(UnmanagedType.Bool)] bool nullState, string name);
        [DllImport(Library, EntryPoint = "standin_attach")] public static extern uint Attach(int device);
        [DllImport(Library, EntryPoint = "standin_remove")] public static extern void Remove(int device);
        [DllImport(Library, EntryPoint = "standin_service")] public static extern uint Service(int device);
        [DllImport(Library, EntryPoint = "standin_set_value")] public static extern void SetValue(int device, uint cookie, long value);
        [DllImport(Library)] private static extern void standin_send_report(int device, uint reportId, byte[] data, long length);
        [DllImport(Library)] private static extern int standin_record(int device, int outputReports, int index, out uint code, byte[] bytes, int max);
        [DllImport(Library)] private static extern int standin_effect(int device, out int magnitude, out int playing, out int created);
        [DllImport(Library)] private static extern void standin_power(out int held, out int created, out int activity);
    }
}
