/*
 * Holds a pointer-sized integer, such as the report length the input report callback receives,
 * whose width follows the process; implicit conversions let it compare and cast as int or long.
 */
using System;

internal struct NativeIndex {
    private IntPtr pointer;
  public int AsInt32  {
    get {
      return pointer.ToInt32();
    }
  }
  public long AsInt64  {
    get {
      return pointer.ToInt64();
    }
  }
  private NativeIndex(IntPtr value) {
    pointer = value;
  }

  /// <summary>
  /// In a 64-bit process ToInt32 throws OverflowException for values outside the int range, while
  /// the long conversion cannot overflow.
  /// </summary>
  public static implicit operator int (NativeIndex index) {
    return index.pointer.ToInt32();
  }

  public static implicit operator NativeIndex(int value) {
    return new NativeIndex(new System.IntPtr(value));
  }

  public static implicit operator long (NativeIndex index) {
    return index.pointer.ToInt64();
  }
  public override bool Equals(object obj) {
    if(obj == null) {
      return false;
    }

    if ( !(obj is NativeIndex )) {
      return false;
    }

    NativeIndex other = (NativeIndex) obj;
    return pointer == other.pointer;
  }
  public bool IsSameAs(NativeIndex a) {
    return pointer == a.pointer;
  }
  public override int GetHashCode() {
    return pointer.GetHashCode();
  }
}
