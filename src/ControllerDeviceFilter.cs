/*
 * Decides by vendor and product id whether a controller is ignored. It uses two comma-separated
 * lists read from SDL_GAMECONTROLLER_IGNORE_DEVICES and SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT.
 * Both lists load lazily the first time UseFix is read, through IsDeviceIgnored or
 * EnsureInitialized, and are not reloaded by UseFix again. When the except-list has any entry it
 * takes precedence: a device is ignored unless it is on that list or has vendor 0x28DE. The plain
 * ignore-list is checked only when the except-list is empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rewired;

internal static class ControllerDeviceFilter
{
    private const string _libName = "libsteam_api";
    private const ushort _valveVendorId = 0x28DE;

    /// <summary>
    /// _cachedUseFix records that UseFix has been evaluated. _useFix is then always true.
    /// </summary>
    private static bool _useFix;
    private static bool _cachedUseFix;

    private static readonly List<PidVid> _ignoreDevicesPidVids = new List<PidVid>();
    private static readonly List<PidVid> _ignoreDevicesExceptPidVids = new List<PidVid>();

    private static bool UseFix
    {
        get
        {
            if(_cachedUseFix) return _useFix;
            // The cached flag is set before LoadIgnoreLists runs. The UseFix reads inside
            // ParseVidPidsFromEnvironmentVar then return at once instead of starting another load.
            _cachedUseFix = true;
            _useFix = true;
            if(_useFix) LoadIgnoreLists();
            return _useFix;
        }
    }

    ////////////////////////////////////////////////////

    internal static bool IsDeviceIgnored(ushort vendorId, ushort productId) {
        if(!UseFix) return false; // fix not enabled
        int count1 = _ignoreDevicesExceptPidVids.Count;
        if(count1 > 0) {
            // Ignore all device match except pid/vids listed
            if(vendorId == _valveVendorId) return false; // safety check - never ignore Valve devices
            for(int i = 0; i < count1; i++) {
                var pidVid = _ignoreDevicesExceptPidVids[i];
                if(pidVid.productId == productId && pidVid.vendorId == vendorId) {
                    return false;
                }
            }
            return true;
        }
        // Only ignore pid/vids that match
        int count2 = _ignoreDevicesPidVids.Count;
        for(int i = 0; i < count2; i++) {
            var pidVid = _ignoreDevicesPidVids[i];
            if(pidVid.productId == productId && pidVid.vendorId == vendorId) {
                return true;
            }
        }
        return false;
    }

    ////////////////////////////////////////////////////

    internal static void EnsureInitialized() {
        // The discarded read exists only to trigger the lazy load.
        _ = UseFix;
    }

    internal static void LoadIgnoreLists() {
        ParseVidPidsFromEnvironmentVar(Environment.GetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES"), _ignoreDevicesPidVids);
        ParseVidPidsFromEnvironmentVar(Environment.GetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT"), _ignoreDevicesExceptPidVids);
    }

    private static void ParseVidPidsFromEnvironmentVar(string envVar, List<PidVid> pidVidList) {
        if(!UseFix) return;
        // Clearing first makes a repeated load replace the list instead of appending to it.
        pidVidList.Clear();

        if(string.IsNullOrEmpty(envVar)) return;
        // Split device string, which will be in format of: 0xVID/0xPID,0xVID/0xPID,...
        string[] split = envVar.Split(',');
        if(split.Length == 0) return;

        // Loop through each numeric pair and convert to ushort
        for(int i = 0; i < split.Length; i++) {
            // Remove VID/PID identifiers
            string s = split[i];
            // "0x" is removed before the non-hex strip. Otherwise the 0 would survive and
            // "0x1234/0xABCD" would become ten characters. With the order here it becomes
            // "1234ABCD".
            s = System.Text.RegularExpressions.Regex.Replace(s, "0x", ""); // remove 0x
            s = System.Text.RegularExpressions.Regex.Replace(s, "[^a-fA-F0-9]", ""); // strip non-hex characters

            if(string.IsNullOrEmpty(s)) continue;

            // Must be 8 characters (two sets of four hex digits, vendor/product)
            if(s.Length != 8) continue;

            // The first four digits are the vendor and the last four the product, so "1234ABCD"
            // gives vendor 0x1234 and product 0xABCD. Any entry that throws while parsing is
            // skipped.
            try {
                // Convert hex-to-ushort
                var pidVid = new PidVid(
                    ushort.Parse(s.Substring(4, 4), System.Globalization.NumberStyles.AllowHexSpecifier), // productId
                    ushort.Parse(s.Substring(0, 4), System.Globalization.NumberStyles.AllowHexSpecifier) // vendorId
                );
                pidVidList.Add(pidVid);
            }
            catch(Exception) {
                continue;
            }
        }
    }

    /// <summary>
    /// Calls to this method, and the evaluation of their arguments, are compiled away unless
    /// DEBUG_THIS is defined.
    /// </summary>
    [Conditional("DEBUG_THIS")]
    private static void DebugLog(object o)
    {
        Logger.Log(o, true);
    }
}
