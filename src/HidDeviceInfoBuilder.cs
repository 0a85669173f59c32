/// <summary>
/// Builds plain dictionaries and lists that describe a native HID device and its elements, reading
/// each value through IOKit HID and Core Foundation calls. PopulateDeviceInfo fills a caller's
/// dictionary with fixed keys through AddStringProperty and AddNumberProperty. Those two add an
/// empty string or 0L when a property is absent or has another type. BuildElementList turns element
/// pointers into one dictionary per HID element and recurses into collections to nest their
/// children under "Elements".
/// </summary>
internal static class HidDeviceInfoBuilder
{
	public static void PopulateDeviceInfo(nint device, System.Collections.Generic.Dictionary<string, object> devInfo)
	{
		if(device == System.IntPtr.Zero)
			throw new System.ArgumentNullException();
		
		if(devInfo == null)
			throw new System.ArgumentNullException();

		// Every helper call uses Dictionary.Add, so devInfo must not already hold any of these
		// keys or an ArgumentException is thrown; passing true guarantees all twelve keys exist
		// afterward, e.g. a device without a serial number gets "SerialNumber" set to "".
		AddStringProperty(device, devInfo, "Product", HidDictionaryKeys.ProductKey, true);
		AddStringProperty(device, devInfo, "Manufacturer", HidDictionaryKeys.ManufacturerKey, true);
		AddStringProperty(device, devInfo, "SerialNumber", HidDictionaryKeys.SerialNumberKey, true);
		AddStringProperty(device, devInfo, "Transport", HidDictionaryKeys.TransportKey, true);
		AddNumberProperty(device, devInfo, "VendorID", HidDictionaryKeys.VendorIdKey, true);
		AddNumberProperty(device, devInfo, "ProductID", HidDictionaryKeys.ProductIdKey, true);
		AddNumberProperty(device, devInfo, "VersionNumber", HidDictionaryKeys.VersionNumberKey, true);
		AddNumberProperty(device, devInfo, "LocationID", HidDictionaryKeys.LocationIdKey, true);
		AddNumberProperty(device, devInfo, "PrimaryUsagePage", HidDictionaryKeys.PrimaryUsagePageKey, true);
		AddNumberProperty(device, devInfo, "PrimaryUsage", HidDictionaryKeys.PrimaryUsageKey, true);
		AddNumberProperty(device, devInfo, "MaxInputReportSize", HidDictionaryKeys.MaxInputReportSizeKey, true);
		AddNumberProperty(device, devInfo, "MaxOutputReportSize", HidDictionaryKeys.MaxOutputReportSizeKey, true);
	}
	/// <summary>
	/// Returns null only for a null array; if every entry is skipped the result is an empty list.
	/// </summary>
	public static System.Collections.Generic.List<object> BuildElementList(nint[] elements, bool isTopLevelElementArray)
	{
		if(elements == null)
			return null;

		System.Collections.Generic.List<object> elementInfos = new System.Collections.Generic.List<object>();
		for(int i = 0; i < elements.Length; i++) 
		{ 
			nint element = elements[i];
			if(element == System.IntPtr.Zero) 
				continue;
		
			NativeIndex typeId = CoreFoundationNative2.CFGetTypeID(element);
			// Comparing Core Foundation type IDs drops any non-element object that appears in the
			// array before HID element calls are made on it.
			if((int)typeId != (int)HidNative.IOHIDElementGetTypeID()) 
				continue; // Is not a HID element object.
		
			bool hasParent = HidNative.IOHIDElementGetParent(element) != System.IntPtr.Zero;
			// At top level, elements with a parent are skipped because they reappear nested under
			// their parent collection; recursive calls pass false so those children are kept
			// there.
			if(isTopLevelElementArray && hasParent) 
				continue;
		
			uint usagePageVal = HidNative.IOHIDElementGetUsagePage(element);
			uint usageVal = HidNative.IOHIDElementGetUsage(element);
		
			var elementInfo = new System.Collections.Generic.Dictionary<string, object>();
			elementInfo.Add("UsagePage", usagePageVal);
			elementInfo.Add("Usage", usageVal);

			// Adding elementCookie and element reference to allow for faster retrieval later.
			elementInfo.Add("ElementCookie", HidNative.GetElementCookie(element).Value);
			// The raw pointer is stored as is; nothing here retains it.
			elementInfo.Add("ElementRefPtr", element);

			elementInfo.Add("Name", CfDictionaryHelper.ReadString(HidNative.IOHIDElementGetName(element)));
			elementInfo.Add("HasNullState", HidNative.IOHIDElementHasNullState(element));
			elementInfo.Add("HasPreferredState", HidNative.IOHIDElementHasPreferredState(element));
			elementInfo.Add("IsArray", HidNative.IOHIDElementIsArray(element));
			elementInfo.Add("IsRelative", HidNative.IOHIDElementIsRelative(element));
			elementInfo.Add("IsWrapping", HidNative.IOHIDElementIsWrapping(element));
			elementInfo.Add("ReportSize", HidNative.IOHIDElementGetReportSize(element));
			// Logical limits are widened to Int64, so "Max" and "Min" always hold long values.
			elementInfo.Add("Max", HidNative.IOHIDElementGetLogicalMax(element).AsInt64);
			elementInfo.Add("Min", HidNative.IOHIDElementGetLogicalMin(element).AsInt64);
		
			if(HidNative.IOHIDElementGetType(element) == HidDictionaryKeys.HidElementTypeKeys.Collection)
			{
				nint[] children = CfDictionaryHelper.ReadPointerArray(HidNative.IOHIDElementGetChildren(element));
				if(children != null) 
				{
					// Recursion depth follows the collection nesting, and a child collection
					// repeats this same branch for its own children.
					System.Collections.Generic.List<object> childDicts = BuildElementList(children, false);
					if(childDicts != null) 
					{ elementInfo.Add("Elements", childDicts); }
				}
			}

			elementInfos.Add(elementInfo);
		}
		return elementInfos;
	}
	public static void AddStringProperty(nint device, System.Collections.Generic.Dictionary<string, object> dictionary, string key, CfString property, bool useEmptyValueOnMissingProperty = false)
	{
		if(device == System.IntPtr.Zero || dictionary == null || key == null || key == string.Empty || property == null)
			throw new System.ArgumentNullException();

		if((nint)property == System.IntPtr.Zero)
			throw new System.ArgumentNullException();
		
		nint propVal = HidNative.IOHIDDeviceGetProperty(device, (nint)property);
		// The type check means a property stored as a non-string counts as missing and falls back
		// to the empty string only when the flag is set.
		if(propVal != System.IntPtr.Zero && (int)CoreFoundationNative2.CFGetTypeID(propVal) == CfString.GetTypeID())
			dictionary.Add(key, CfString.StringFromCFString(propVal));
		else if(useEmptyValueOnMissingProperty) 
			dictionary.Add(key, string.Empty);
	}
	public static void AddNumberProperty(nint device, System.Collections.Generic.Dictionary<string, object> dictionary, string key, CfString property, bool useZeroValueOnMissingProperty = false)
	{
		if(device == System.IntPtr.Zero || dictionary == null || key == null || key == string.Empty || property == null)
			throw new System.ArgumentNullException();

		if((nint)property == System.IntPtr.Zero)
			throw new System.ArgumentNullException();

		nint propVal = HidNative.IOHIDDeviceGetProperty(device, (nint)property);
		// A property that is present but not a CFNumber is treated like a missing one.
		if(propVal != System.IntPtr.Zero && (int)CoreFoundationNative2.CFGetTypeID(propVal) == (int)CoreFoundationNative2.CFNumberGetTypeID()) 
		{
			// The byte size picks the reader: 8 reads Int64, 4 reads Int32 widened to long, so
			// every stored number is a long; e.g. a 4-byte VendorID of 1452 is stored as 1452L,
			// while any other size such as 2 throws.
			long byteSize = (long)CoreFoundationNative2.CFNumberGetByteSize(propVal);

			if(byteSize == 8)
			{
				long val = CoreFoundationNative2.GetInt64FromCFNumber(propVal);
				dictionary.Add(key, val);
			}
			else if(byteSize == 4) 
			{
				long val = CoreFoundationNative2.GetInt32FromCFNumber(propVal);
				dictionary.Add(key, val);
			}
			else
				throw new System.Exception("Unexpected number of bytes in CFNumber: " + byteSize);
		} 
		else if(useZeroValueOnMissingProperty) 
		{ dictionary.Add(key, 0L); }
	}
}
