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
namespace Rewired.OSX
{
	public class SystemSleepHelper : System.IDisposable
	{
		#region External SystemSleepHelper functions

		const uint NullAssertionId = 0;
		const uint AssertionLevelOn = 255;

		static nint ReturnSuccess;
		private static readonly CfString AssertionName;
		private static readonly CfString AssertionTypePreventUserIdleDisplaySleep;
		
		[System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/CoreServices.framework/Frameworks/OSServices.framework/OSServices", EntryPoint="UpdateSystemActivity", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] [CustomObfuscation(rename=false)]
		static extern short UpdateSystemActivity(byte OverallAct);
		[System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint="IOPMAssertionRelease", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] [CustomObfuscation(rename=false)]
		static extern nint IOPMAssertionRelease(uint AssertionID);
		[System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint="IOPMAssertionCreateWithDescription", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] [CustomObfuscation(rename=false)]
		static extern nint IOPMAssertionCreateWithDescription(nint AssertionType, nint Name, nint Details, nint HumanReadableReason, nint LocalizationBundlePath, double Timeout, nint TimeoutAction, out uint AssertionID);
	
		#endregion

		static readonly bool useIOPM;
		double lastActivityTime;
		double lastUserActivityTime;
		bool isPreventingSleep;
		uint assertionId;
		bool isDisposed;

		static SystemSleepHelper()
		{
			ReturnSuccess = System.IntPtr.Zero; // Success return code is 0
			AssertionName = new CfString("Controller Input");
			
			bool isVersionSupported;
			var OSVer = System.Environment.OSVersion.Version;
			// IOPM assertions are used on 10.7 and later (any major above 10 counts); older
			// systems fall back to UpdateSystemActivity.
			if(OSVer.Major > 10) { isVersionSupported = true; }
			else { isVersionSupported = OSVer.Major == 10 ? OSVer.Minor >= 7 : false; }
			useIOPM = isVersionSupported;

			// The assertion type string is created only when the IOPM path is used, and only that
			// path reads it.
			if(useIOPM)
				AssertionTypePreventUserIdleDisplaySleep = new CfString("PreventUserIdleDisplaySleep");
		}

		public void HadInput() // Used to track input, allowing us to prevent user idle for elapsed time after this function is called
		{
			if(isDisposed)
				return;

			lastActivityTime = Rewired.Utils.Classes.Utility.Stopwatch.Global.elapsedSeconds;
		}

		public void Update()
		{
			if(isDisposed)
				return;
			
			if(useIOPM)
				UpdateSleepAssertion();
			else
				UpdateUserActivity();
		}

		void UpdateUserActivity() // Resets the user idle time at most once every 30 seconds after input
		{
			double timeNow = Rewired.Utils.Classes.Utility.Stopwatch.Global.elapsedSeconds;
			// The loop body sets lastUserActivityTime to timeNow, so the condition fails on the
			// next check and this runs at most once per call; input only counts if it came after
			// the last reset.
			while(lastActivityTime > lastUserActivityTime && (timeNow - lastUserActivityTime) >= 30) 
			{
				// Passing 0 reports user activity, which resets the system idle timer as if the
				// user had touched the keyboard or mouse.
				UpdateSystemActivity(0); // kUserActivity_Exists
				lastUserActivityTime = timeNow;
			}
		}
		void UpdateSleepAssertion() // Controls preventing idle and allowing idle when inactivity changes
		{
			if(isPreventingSleep) 
			{
				// The assertion is held until 30 seconds pass with no input, measured from the
				// last HadInput call.
				if(Rewired.Utils.Classes.Utility.Stopwatch.Global.elapsedSeconds - lastActivityTime >= 30)
					ReleaseSleepAssertion();
			}
			else if(lastActivityTime > lastUserActivityTime)
				CreateSleepAssertion();
		}
		void CreateSleepAssertion()
		{
			if(isPreventingSleep)
				return;
			
			// A timeout of 0 and no timeout action mean the assertion stays in force until it is
			// released explicitly in ReleaseSleepAssertion.
			nint err = IOPMAssertionCreateWithDescription((nint)AssertionTypePreventUserIdleDisplaySleep, (nint)AssertionName, System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, 0, System.IntPtr.Zero, out assertionId);
			// On failure isPreventingSleep stays false, so the next Update tries again while
			// lastActivityTime is still newer.
			if(err == ReturnSuccess) 
			{
				isPreventingSleep = true;
			}
		}
		void ReleaseSleepAssertion()
		{
			if(!isPreventingSleep)
				return;

			nint err = IOPMAssertionRelease(assertionId);
			// If the release fails, the id and the flag are kept so a later Update or Dispose can
			// try again.
			if(err == ReturnSuccess) 
			{ 
				isPreventingSleep = false;
				lastUserActivityTime = Rewired.Utils.Classes.Utility.Stopwatch.Global.elapsedSeconds;
				assertionId = NullAssertionId;
			}
		}

		public void Dispose()
		{
			Dispose(true);

			System.GC.SuppressFinalize(this);
		}
		void Dispose(bool disposing)
		{
			if(isDisposed)
				return;
			
			// The finalizer passes false and still releases the native assertion it holds.
			if(useIOPM)
				ReleaseSleepAssertion();
			
			isDisposed = true;
		}

		~SystemSleepHelper()
		{
			Dispose(false);
		}

		enum AssertionState : byte
		{
			Inactive = 0,
			Idle = 1,
			Active = 2,
			Locked = 3,
			Suspended = 4,
		}
	}
}
