/*
 * Three logging helpers add the prefix "[OSXDEBUG] " and pass the message to Rewired's Logger as a
 * log, a warning or an error. A null message logs the bare prefix. Calls compile away unless
 * OSXDEBUG is defined.
 */
using System;

internal static class DebugLogger {
    [System.Diagnostics.Conditional("OSXDEBUG")]
    public static void DebugLog(System.Object message) {
        if (message == null) {
            message = string.Empty;
        }

        Rewired.Logger.Log("[OSXDEBUG] " + message, true);
    }

    [System.Diagnostics.Conditional("OSXDEBUG")]
    public static void DebugWarn(object message) {
        if (message == null) {
            message = string.Empty;
        }

        Rewired.Logger.LogWarning("[OSXDEBUG] " + message, true);
    }

    [System.Diagnostics.Conditional("OSXDEBUG")]
    public static void DebugError(object message) {
        if (message == null) {
            message = string.Empty;
        }

        Rewired.Logger.LogError("[OSXDEBUG] " + message, true);
    }
}
