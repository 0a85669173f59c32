internal static class HidDeviceInfoBuilder
{
	public static void PopulateDeviceInfo(nint outDictionary, System.Collections.Generic.Dictionary<string, object> devInfo)
	{
		if(outDictionary == System.IntPtr.Zero)
			throw new System.ArgumentNullException();
		
		if(devInfo == null)
			throw new System.ArgumentNullException();

		// Every property is added with the fallback on, so the dictionary always ends up with all
		// twelve keys, using empty strings or 0L for missing values.
		AddStringProperty(outDictionary, devInfo, "Product", HidDictionaryKeys.ProductKey, true);
		AddStringProperty(outDictionary, devInfo, "Manufacturer", HidDictionaryKeys.ManufacturerKey, true);
		AddStringProperty(outDictionary, devInfo, "SerialNumber", HidDictionaryKeys.SerialNumberKey, true);
		AddStringProperty(outDictionary, devInfo, "Transport", HidDictionaryKeys.TransportKey, true);
		AddNumberProperty(outDictionary, devInfo, "VendorID", HidDictionaryKeys.VendorIdKey, true);
		AddNumberProperty(outDictionary, devInfo, "ProductID", HidDictionaryKeys.ProductIdKey, true);
		AddNumberProperty(outDictionary, devInfo, "VersionNumber", HidDictionaryKeys.VersionNumberKey, true);
		AddNumberProperty(outDictionary, devInfo, "LocationID", HidDictionaryKeys.LocationIdKey, true);
		AddNumberProperty(outDictionary, devInfo, "PrimaryUsagePage", HidDictionaryKeys.PrimaryUsagePageKey, true);
		AddNumberProperty(outDictionary, devInfo, "PrimaryUsage", HidDictionaryKeys.PrimaryUsageKey, true);
		AddNumberProperty(outDictionary, devInfo, "MaxInputReportSize", HidDictionaryKeys.MaxInputReportSizeKey, true);
		AddNumberProperty(outDictionary, devInfo, "MaxOutputReportSize", HidDictionaryKeys.MaxOutputReportSizeKey, true);
	}
	public static System.Collections.Generic.List<object> BuildElementList(nint[] elements, bool isTopLevelElementArray)
	{
		// A null array gives null, not an empty list, so a caller can tell "no array" apart from
		// "no elements".
		if(elements == null)
			return null;

		System.Collections.Generic.List<object> elementsArr = new System.Collections.Generic.List<object>();
		for(int i = 0; i < elements.Length; i++) 
		{ 
			nint element = elements[i];
			if(element == System.IntPtr.Zero) 
				continue;
		
			NativeIndex elementID = CoreFoundationNative2.CFGetTypeID(element);
			// Non-element entries are skipped here, before any HID element call is made on them.
			if((int)elementID != (int)HidNative.IOHIDElementGetTypeID()) 
				continue; // Is not a HID element object.
		
			bool hasParent = HidNative.IOHIDElementGetParent(element) != System.IntPtr.Zero;
			// In the top-level pass, elements that have a parent are skipped because they are
			// reached again through their collection's children; nested calls pass false so that
			// children are kept.
			if(isTopLevelElementArray && hasParent) 
				continue;
		
			uint usagePageVal = HidNative.IOHIDElementGetUsagePage(element);
			uint usageVal = HidNative.IOHIDElementGetUsage(element);
		
			var elementArray = new System.Collections.Generic.Dictionary<string, object>();
			elementArray.Add("UsagePage", usagePageVal);
			elementArray.Add("Usage", usageVal);

			// Adding elementCookie and element reference to allow for faster retrieval later.
			elementArray.Add("ElementCookie", HidNative.GetElementCookie(element).Value);
			elementArray.Add("ElementRefPtr", element);

			elementArray.Add("Name", CfDictionaryHelper.ReadString(HidNative.IOHIDElementGetName(element)));
			elementArray.Add("HasNullState", HidNative.IOHIDElementHasNullState(element));
			elementArray.Add("HasPreferredState", HidNative.IOHIDElementHasPreferredState(element));
			elementArray.Add("IsArray", HidNative.IOHIDElementIsArray(element));
			elementArray.Add("IsRelative", HidNative.IOHIDElementIsRelative(element));
			elementArray.Add("IsWrapping", HidNative.IOHIDElementIsWrapping(element));
			elementArray.Add("ReportSize", HidNative.IOHIDElementGetReportSize(element));
			// Logical min and max are stored as 64-bit values, so a 32-bit range such as 0 to
			// 4294967295 keeps its sign.
			elementArray.Add("Max", HidNative.IOHIDElementGetLogicalMax(element).AsInt64);
			elementArray.Add("Min", HidNative.IOHIDElementGetLogicalMin(element).AsInt64);
		
			// Only collections are recursed into, and the recursion depth follows the device's
			// element tree.
			if(HidNative.IOHIDElementGetType(element) == HidDictionaryKeys.HidElementTypeKeys.Collection)
			{
				nint[] children = CfDictionaryHelper.ReadPointerArray(HidNative.IOHIDElementGetChildren(element));
				if(children != null) 
				{
					System.Collections.Generic.List<object> childDicts = BuildElementList(children, false);
					if(childDicts != null) 
					{ elementArray.Add("Elements", childDicts); }
				}
			}

			elementsArr.Add(elementArray);
		}
		return elementsArr;
	}
	public static void AddStringProperty(nint device, System.Collections.Generic.Dictionary<string, object> dictionary, string key, CfString property, bool useEmptyValueOnMissingProperty = false)
	{
		// Each key is added with Dictionary.Add, so calling this twice with the same key on one
		// dictionary throws.
		if(device == System.IntPtr.Zero || dictionary == null || key == null || key == string.Empty || property == null)
			throw new System.ArgumentNullException();

		if((nint)property == System.IntPtr.Zero)
			throw new System.ArgumentNullException();
		
		nint propVal = HidNative.IOHIDDeviceGetProperty(device, (nint)property);
		// A property that is present but is not a string is treated the same as a missing one.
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
		if(propVal != System.IntPtr.Zero && (int)CoreFoundationNative2.CFGetTypeID(propVal) == (int)CoreFoundationNative2.CFNumberGetTypeID()) 
		{
			// The byte size picks the reader, so 8-byte numbers keep their full range and 4-byte
			// ones are widened; both are stored as long, and any other size throws.
			long valLong = (long)CoreFoundationNative2.CFNumberGetByteSize(propVal);

			if(valLong == 8)
			{
				long val = CoreFoundationNative2.GetInt64FromCFNumber(propVal);
				dictionary.Add(key, val);
			}
			else if(valLong == 4) 
			{
				long val = CoreFoundationNative2.GetInt32FromCFNumber(propVal);
				dictionary.Add(key, val);
			}
			else
				throw new System.Exception("Unexpected number of bytes in CFNumber: " + valLong);
		} 
		else if(useZeroValueOnMissingProperty) 
		{ dictionary.Add(key, 0L); }
	}
}
