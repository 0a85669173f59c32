/*
 * Holds one IOHIDValue reference and caches its element's cookie during Initialize, so Cookie
 * needs no further native calls. Release drops the reference through CFRelease. Native failures
 * are swallowed and surface as 0 or IntPtr.Zero.
 */
using System;

internal struct HidValue {
    private IntPtr _valueRef;
    private uint _elementCookie;

    public void Initialize(IntPtr valueRef) {
        _valueRef = valueRef;
        _elementCookie = 0u;

        // A null value leaves the cookie at 0 and skips the element lookup.
        if (_valueRef == IntPtr.Zero) return;
        IntPtr elementRef = this.Element;
        if (elementRef != IntPtr.Zero) {
            try { _elementCookie = HidNative.GetElementCookie(elementRef); } catch { }
        }
    }

    public void Release() {
        // Because this is a struct, each copy keeps its own pointer, and releasing one copy does
        // not clear the others.
        if (_valueRef != IntPtr.Zero) {
            try { CoreFoundationNative2.CFRelease(_valueRef); } catch { }
            _valueRef = IntPtr.Zero;
        }
    }

    public uint Cookie { get { return _elementCookie; } }

    /// <summary>
    /// Evaluate the IOHIDValue to an integer value
    /// </summary>
    public int IntegerValue {
        get {
            try { return (int)HidNative.IOHIDValueGetIntegerValue(_valueRef); } catch { return 0; }
        }
    }

    /// <summary>
    /// Get the reference to the IOHIDElement of this value.
    /// </summary>
    public IntPtr Element {
        get {
            try { return HidNative.IOHIDValueGetElement(_valueRef); } catch { return IntPtr.Zero; }
        }
    }
}
