/*
 * Supplies fixed numbers for native interop: plain unsigned and signed constants, a block of
 * negative int codes, twelve UUID handles built from sixteen bytes each, and three helpers that
 * compute values from an index. The UUID getters pass IntPtr.Zero as the allocator, together with
 * the raw bytes, to CoreFoundationNative3.CFUUIDGetConstantUUIDWithBytes and return the pointer it
 * gives back. Nothing here holds state, so members can be read in any order.
 */
using System;

/// <summary>
/// The class is static and internal, so its members are reached only as NativeConstants members
/// inside this assembly, and the const fields are compiled into callers as literal values.
/// </summary>
internal static class NativeConstants {
    /// <summary>
    /// This equals uint.MaxValue, 4294967295, with all 32 bits set.
    /// </summary>
    public const uint MaxUInt = 0xffffffffu;
    public const uint Value100 = 100u;
    public const uint Value10000 = 10000u;
    public const uint Value1000000 = 1000000u;
    public const uint Value2 = 2u;
    public const uint Value0 = 0u;
    public const uint Value4 = 4u;
    public const uint Value8 = 8u;
    public const uint Value12 = 12u;
    public const uint Value16 = 16u;
    public const uint Value20 = 20u;
    /// <summary>
    /// Value48 through Value79 form an unbroken run of 32 consecutive numbers, and GetIndexedCode
    /// produces the same numbers from indexes 0 through 31.
    /// </summary>
    public const uint Value48 = 48u;
    public const uint Value49 = 49u;
    public const uint Value50 = 50u;
    public const uint Value51 = 51u;
    public const uint Value52 = 52u;
    public const uint Value53 = 53u;
    public const uint Value54 = 54u;
    public const uint Value55 = 55u;
    public const uint Value56 = 56u;
    public const uint Value57 = 57u;
    public const uint Value58 = 58u;
    public const uint Value59 = 59u;
    public const uint Value60 = 60u;
    public const uint Value61 = 61u;
    public const uint Value62 = 62u;
    public const uint Value63 = 63u;
    public const uint Value64 = 64u;
    public const uint Value65 = 65u;
    public const uint Value66 = 66u;
    public const uint Value67 = 67u;
    public const uint Value68 = 68u;
    public const uint Value69 = 69u;
    public const uint Value70 = 70u;
    public const uint Value71 = 71u;
    public const uint Value72 = 72u;
    public const uint Value73 = 73u;
    public const uint Value74 = 74u;
    public const uint Value75 = 75u;
    public const uint Value76 = 76u;
    public const uint Value77 = 77u;
    public const uint Value78 = 78u;
    public const uint Value79 = 79u;
    /// <summary>
    /// The int constants repeat some of the uint values (0, 4, 8, 12) as int, so they can be used
    /// where a signed type is required without a cast.
    /// </summary>
    public const int IntValue0 = 0;
    public const int IntValue1 = 1;
    public const int IntValue3 = 3;
    public const int IntValue4 = 4;
    public const int IntValue8 = 8;
    public const int IntValue12 = 12;
    /// <summary>
    /// The codes are written as negative decimals because each one is a 32-bit value with the top
    /// bit set, which an int can only hold as a negative number.
    /// </summary>
    public const int ErrorCode01 = -2147221164;
    public const int ErrorCode02 = -2147483645;
    public const int ErrorCode03 = -2147483644;
    public const int ErrorCode04 = -2147483640;
    public const int ErrorCode05 = -2147483646;
    public const int ErrorCode06 = -2147483647;
    public const int ErrorCode07 = -2147483638;
    public const int ErrorCode08 = -2147220991;
    public const int ErrorCode09 = -2147220990;
    public const int ErrorCode10 = -2147220989;
    public const int ErrorCode11 = -2147220988;
    public const int ErrorCode12 = -2147220986;
    public const int ErrorCode13 = -2147220984;
    public const int ErrorCode14 = -2147220983;
    public const int ErrorCode15 = -2147220736;
    public const int ErrorCode16 = -2147220735;
    public const int ErrorCode17 = -2147220734;
    public const int ErrorCode18 = -2147220733;
    public const int ErrorCode19 = -2147220732;
    public const int ErrorCode20 = -2147220731;
    public const int ErrorCode21 = -2147220730;
    public const int ErrorCode22 = -2147220729;

    /// <summary>
    /// The getter calls into native code on every read and keeps no cached pointer, so code that
    /// reads it in a loop pays for the call each time unless it stores the result.
    /// </summary>
    public static IntPtr ConstantForceEffectTypeId {
        get {
            // The twelve effect type UUIDs differ only in the fourth byte, which counts up from 96
            // to 107. Keep the other fifteen bytes identical when adding or editing one.
            return CoreFoundationNative3.
CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 96, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0);
        }
    }

    public static IntPtr RampForceEffectTypeId {
        get {
            return CoreFoundationNative3.
CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 97, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0);
        }
    }

    public static IntPtr SquareEffectTypeId {
        get {
            return CoreFoundationNative3.
CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 98, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0);
        }
    }

    public static IntPtr SineEffectTypeId {
        get {
            return CoreFoundationNative3.
CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 99, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0);
        }
    }

    public static IntPtr TriangleEffectTypeId {
        get {
            return CoreFoundationNative3.
CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 100, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0);
        }
    }

    public static IntPtr SawtoothUpEffectTypeId {
        get {
            return CoreFoundationNative3.
CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 101, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0);
        }
    }

    public static IntPtr SawtoothDownEffectTypeId {
        get {
            return CoreFoundationNative3.
CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 102, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0);
        }
    }

    public static IntPtr SpringEffectTypeId {
        get {
            return CoreFoundationNative3.
CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 103, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0);
        }
    }

    public static IntPtr DamperEffectTypeId {
        get {
            return CoreFoundationNative3.
CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 104, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0);
        }
    }

    public static IntPtr InertiaEffectTypeId {
        get {
            return CoreFoundationNative3.
CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 105, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0);
        }
    }

    public static IntPtr FrictionEffectTypeId {
        get {
            return CoreFoundationNative3.
CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 106, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0);
        }
    }

    public static IntPtr CustomForceEffectTypeId {
        get {
            return CoreFoundationNative3.
CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 107, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0);
        }
    }

    /// <summary>
    /// The result is 24 plus four per index, so index 0 gives 24 and index 2 gives 32. The
    /// arithmetic is unsigned, so a negative index cannot be passed.
    /// </summary>
    public static uint GetPrimaryOffset(uint index) {
        return (24 + (index * 4));
    }

    /// <summary>
    /// This uses the same four-byte step but starts at 32, so GetSecondaryOffset(0) equals
    /// GetPrimaryOffset(2), and the two series overlap from index 2 of the primary series onward.
    /// </summary>
    public static uint GetSecondaryOffset(uint index) {
        return (32 + (index * 4));
    }

    /// <summary>
    /// The index is added to Value48, so index 0 gives 48 and index 31 gives 79, the last named
    /// constant. Larger indexes return numbers that match no constant here.
    /// </summary>
    public static uint GetIndexedCode(uint index) {
        return Value48 + index;
    }
}
