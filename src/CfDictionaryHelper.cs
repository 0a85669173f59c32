/*
 * Copies values out of a native Core Foundation dictionary, looked up by a CfString key, into a
 * managed Dictionary<string, object> under a chosen managed name. The Add methods first check for
 * the key with CFDictionaryContainsKey and only then call the matching Get method with required
 * set. So a present key is read, and a missing key either adds a typed default or adds nothing.
 * The Get methods throw when a required key is absent. The extractors at the end take a value
 * pointer already in hand, check its Core Foundation type ID, and fall back to zero, false or an
 * empty string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal static class CfDictionaryHelper {

    /// <summary>
    /// Example: with required false and the key absent, dict is left unchanged; with required true
    /// it gets keyName mapped to 0u. Because Dictionary.Add is used, a second call with the same
    /// keyName throws ArgumentException rather than overwriting the entry.
    /// </summary>
    public static void AddUIntValue(Dictionary<string, object> dict, IntPtr cfDict, string keyName, CfString cfKeyRef, bool required = false) {
        // An empty keyName is rejected along with the null arguments, and every one of these cases
        // raises the same ArgumentNullException with no parameter name.
        if (dict == null || keyName == null || keyName == string.Empty || cfDict == IntPtr.Zero || cfKeyRef == null || (IntPtr)cfKeyRef == IntPtr.Zero) throw new ArgumentNullException();
        if(CoreFoundationNative2.CFDictionaryContainsKey(cfDict, (IntPtr)cfKeyRef))            dict.Add(keyName, GetUIntValue(cfDict, cfKeyRef, true));
        else if(required) {
            dict.Add(keyName, 0u);
        }
    }

    /// <summary>
    /// Same pattern as AddUIntValue; the default boxed for a required missing key is 0L, so readers
    /// of dict can cast the entry to long in both cases.
    /// </summary>
    public static void AddLongValue(Dictionary<string, object> dict, IntPtr cfDict, string keyName, CfString cfKeyRef, bool required = false) {
        if (dict == null || keyName == null || keyName == string.Empty|| cfDict == IntPtr.Zero || cfKeyRef == null || (IntPtr)cfKeyRef == IntPtr.Zero) throw new ArgumentNullException();
        if(CoreFoundationNative2.CFDictionaryContainsKey(cfDict, (IntPtr)cfKeyRef))            dict.Add(keyName, GetLongValue(cfDict, cfKeyRef, true));
        else if(required) {
            dict.Add(keyName, 0L);
        }
    }

    /// <summary>
    /// A missing required key is stored as false, which cannot be told apart from a present key
    /// whose boolean is false.
    /// </summary>
    public static void AddBoolValue(Dictionary<string, object> dict, IntPtr cfDict, string keyName, CfString cfKeyRef, bool required = false) {
        if (dict == null || keyName == null || keyName == string.Empty || cfDict == IntPtr.Zero || cfKeyRef == null || (IntPtr)cfKeyRef == IntPtr.Zero) throw new ArgumentNullException();
        if(CoreFoundationNative2.CFDictionaryContainsKey(cfDict, (IntPtr)cfKeyRef))            dict.Add(keyName, GetBoolValue(cfDict, cfKeyRef, true));
        else if(required) {
            dict.Add(keyName, false);
        }
    }

    /// <summary>
    /// The stored IntPtr is the raw value pointer taken from the native dictionary; a missing
    /// required key is stored as IntPtr.Zero.
    /// </summary>
    public static void AddPointerValue(Dictionary<string, object> dict, IntPtr cfDict, string keyName, CfString cfKeyRef, bool required = false) {
        if (dict == null || keyName == null || keyName == string.Empty || cfDict == IntPtr.Zero || cfKeyRef == null || (IntPtr)cfKeyRef == IntPtr.Zero) throw new ArgumentNullException();
        if(CoreFoundationNative2.CFDictionaryContainsKey(cfDict, (IntPtr)cfKeyRef))            dict.Add(keyName, GetPointerValue(cfDict, cfKeyRef, true));
        else if(required) {
            dict.Add(keyName, IntPtr.Zero);
        }
    }

    /// <summary>
    /// A missing required key is stored as string.Empty rather than null.
    /// </summary>
    public static void AddStringValue(Dictionary<string, object> dict, IntPtr cfDict, string keyName, CfString cfKeyRef, bool required = false) {
        if (dict == null || keyName == null || keyName == string.Empty || cfDict == IntPtr.Zero || cfKeyRef == null || (IntPtr)cfKeyRef == IntPtr.Zero) throw new ArgumentNullException();
        if (CoreFoundationNative2.CFDictionaryContainsKey(cfDict, (IntPtr)cfKeyRef))
            dict.Add(keyName, GetStringValue(cfDict, cfKeyRef, true));
        else if(required) {
            dict.Add(keyName, string.Empty);
        }
    }

    // Deals with dictionary conversions

    #region Getters

    public static uint GetUIntValue(IntPtr cfDict, CfString key, bool required = true) {
        if (cfDict == IntPtr.Zero || key == null || (IntPtr)key == IntPtr.Zero) throw new ArgumentNullException();
        // CFDictionaryGetValue returns IntPtr.Zero when the key is absent, and the required check
        // below relies on that.
        IntPtr value = CoreFoundationNative2.CFDictionaryGetValue(cfDict, (IntPtr)key);
        if (value == IntPtr.Zero && required)
            throw new Exception("Dictionary key \"" + key.Value + "\" not found!");
        return CoreFoundationNative2.GetUInt32FromCFNumber(value);
    }

    public static long GetLongValue(IntPtr cfDict, CfString key, bool required = true) {
        if (cfDict == IntPtr.Zero || key == null || (IntPtr)key == IntPtr.Zero) throw new ArgumentNullException();
        IntPtr value = CoreFoundationNative2.CFDictionaryGetValue(cfDict, (IntPtr)key);
        if (value == IntPtr.Zero && required)
            throw new Exception("Dictionary key \"" + key.Value + "\" not found!");
        // The CFNumber's storage size picks the reader: 8 bytes is read as Int64, and 4 bytes is
        // read as Int32 and widened. For example, a 32-bit number holding -5 gives byteSize 4 and
        // returns -5L. Any other size, such as 2, falls through to the exception.
        int byteSize = (int)CoreFoundationNative2.CFNumberGetByteSize(value);
        if (byteSize == 8) return CoreFoundationNative2.GetInt64FromCFNumber(value); // 64-bit value
        if (byteSize == 4) return CoreFoundationNative2.GetInt32FromCFNumber(value); // 32-bit value
        throw new Exception("Unexpected number of bytes in CFNumber: " + byteSize);
    }

    public static bool GetBoolValue(IntPtr cfDict, CfString key, bool required = true) {
        if (cfDict == IntPtr.Zero || key == null || (IntPtr)key == IntPtr.Zero) throw new ArgumentNullException();
        IntPtr value = CoreFoundationNative2.CFDictionaryGetValue(cfDict, (IntPtr)key);
        // Unlike the UInt and Long getters, a missing optional key returns false here without
        // touching the native value.
        if (value == IntPtr.Zero) {
            if (required)
                throw new Exception("Dictionary key \"" + key.Value + "\" not found!");
            return false;
        }
        // The boolean object's value is read. No type check is made here, unlike ReadBoolean.
        return CoreFoundationNative2.CFBooleanGetValue(value);
    }

    public static string GetStringValue(IntPtr cfDict, CfString key, bool required = true) {
        if (cfDict == IntPtr.Zero || key == null || (IntPtr)key == IntPtr.Zero) throw new ArgumentNullException();
        IntPtr value = CoreFoundationNative2.CFDictionaryGetValue(cfDict, (IntPtr)key);
        if (value == IntPtr.Zero)
            if (required)
                throw new Exception("Dictionary key \"" + key.Value + "\" not found!");
        return CfString.StringFromCFString(value);
    }

    public static IntPtr GetPointerValue(IntPtr cfDict, CfString key, bool required = true) {
        if (cfDict == IntPtr.Zero || key == null || (IntPtr)key == IntPtr.Zero) throw new ArgumentNullException();
        IntPtr value = CoreFoundationNative2.CFDictionaryGetValue(cfDict, (IntPtr)key);
        // The pointer is returned as stored; with required false, a missing key yields
        // IntPtr.Zero.
        if (value == IntPtr.Zero && required)
            throw new Exception("Dictionary key \"" + key.Value + "\" not found!");
        return value;
    }

    #endregion

    #region Extractors

    // Extractors

    public static uint NumberToUInt(IntPtr cfValue) {
        // Validate inputs
        if (cfValue == IntPtr.Zero) return 0;

        // Check if the value is a number
        if ((int)CoreFoundationNative2.CFGetTypeID(cfValue) != (int)CoreFoundationNative2.CFNumberGetTypeID())
            return 0;

        // Only CFNumber objects reach this read; a null pointer or any other type, such as a
        // string object, yields 0.
        return CoreFoundationNative2.GetUInt32FromCFNumber(cfValue);
    }

    public static long NumberToLong(IntPtr cfValue) {
        // Validate inputs
        if (cfValue == IntPtr.Zero) return 0;

        // Check if the value is a number
        if ((int)CoreFoundationNative2.CFGetTypeID(cfValue) != (int)CoreFoundationNative2.CFNumberGetTypeID())
            return 0;

        // The value is always read as a 64-bit integer here, without the byte-size check that
        // GetLongValue makes.
        return CoreFoundationNative2.GetInt64FromCFNumber(cfValue);
    }

    /// <summary>
    /// Returns false for a null pointer, for a non-boolean object and for a stored false alike, so
    /// callers cannot tell these cases apart.
    /// </summary>
    public static bool ReadBoolean(IntPtr cfValue) {
        // Validate inputs
        if (cfValue == IntPtr.Zero) return false;

        // Check if the value is a boolean
        if ((int)CoreFoundationNative2.CFGetTypeID(cfValue) != (int)CoreFoundationNative2.CFBooleanGetTypeID())
            return false;
        return CoreFoundationNative2.CFBooleanGetValue(cfValue);
    }

    public static string ReadString(IntPtr cfValue) {
        // Validate inputs
        if (cfValue == IntPtr.Zero) return string.Empty;

        // Check if the value is a string
        if ((int)CoreFoundationNative2.CFGetTypeID(cfValue) != CfString.GetTypeID())
            return string.Empty;

        // Non-string values, detected by comparing against CfString.GetTypeID, give string.Empty
        // rather than null.
        return CfString.StringFromCFString(cfValue);
    }

    public static IntPtr[] ReadPointerArray(IntPtr cfArray) { // returns new IntPtr[]{} if empty; null if cfArray is null
        if(cfArray == IntPtr.Zero) return null;
        // The native count is cast to int to size the managed array. Each element is then fetched
        // by index through the NativeIndex conversion, so the result keeps the native array's
        // order.
        int arraySize = (int)CoreFoundationNative2.CFArrayGetCount(cfArray);
        IntPtr[] array = new IntPtr[arraySize];
        for(int i = 0; i < array.Length; i++) {
            array[i] = CoreFoundationNative2.CFArrayGetValueAtIndex(cfArray, (NativeIndex)i);
        }
        return array;
    }

    #endregion

}
