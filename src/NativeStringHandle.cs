/*
 * Pairs a native string pointer with managed text, passed on through implicit conversions; nothing
 * here derives one value from the other or frees the pointer.
 */
using System;

internal struct NativeStringHandle {
    private IntPtr handle;
    private string stringValue;
  public IntPtr Handle  {
    get {
      return handle;
    }
  }
  public string StringValue  {
    get {
      return stringValue;
    }
  }
  public NativeStringHandle(IntPtr handle, string csString) {
    this.handle = handle;
    stringValue = csString;
  }

  public static implicit operator IntPtr (NativeStringHandle obj) {
    return obj.handle;
  }

  public static implicit operator string (NativeStringHandle obj) {
    return obj.stringValue;
  }
}
