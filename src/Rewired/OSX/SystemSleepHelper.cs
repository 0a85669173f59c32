/*
 * Keeps macOS from idling the display while controller input keeps arriving. Callers report input
 * with HadInput and must call Update regularly. When the reported OS version is 10.7 or later,
 * Update holds an IOKit PreventUserIdleDisplaySleep assertion from new input until 30 seconds pass
 * without input. Otherwise it tells OSServices a user is active at most once per 30 seconds. After
 * Dispose or finalization, HadInput and Update do nothing.
 */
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

		/// <summary>
		/// Chosen once per process by the static constructor; false selects the OSServices path.
		/// </summary>
		static readonly bool useIOPM;
		double lastActivityTime;
		/// <summary>
		/// Time of the last OSServices activity call or assertion release; only input after it
		/// starts a new assertion or activity call.
		/// </summary>
		double lastUserActivityTime;
		bool isPreventingSleep;
		uint assertionId;
		bool isDisposed;

		static SystemSleepHelper()
		{
			ReturnSuccess = System.IntPtr.Zero; // Success return code is 0
			AssertionName = new CfString("Controller Input");
			
			bool isVersionSupported;
			// Example: 10.6 gives false, 10.7 and 10.15 give true, and 11.0 passes through the
			// major check.
			var OSVer = System.Environment.OSVersion.Version;
			if(OSVer.Major > 10) { isVersionSupported = true; }
			else { isVersionSupported = OSVer.Major == 10 ? OSVer.Minor >= 7 : false; }
			useIOPM = isVersionSupported;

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
			// The body runs at most once per call, since it sets lastUserActivityTime to timeNow.
			// Example: input at 5 s and Update at 40 s call UpdateSystemActivity; input at 41 s
			// then waits for an Update at 70 s or later.
			while(lastActivityTime > lastUserActivityTime && (timeNow - lastUserActivityTime) >= 30) 
			{
				UpdateSystemActivity(0); // kUserActivity_Exists
				lastUserActivityTime = timeNow;
			}
		}
		void UpdateSleepAssertion() // Controls preventing idle and allowing idle when inactivity changes
		{
			if(isPreventingSleep) 
			{
				// Example: with the last input at 100 s, the assertion is held until the first
				// Update at 130 s or later.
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
			
			// No details and a timeout of 0 are passed; on failure isPreventingSleep stays false
			// and the next Update tries again.
			nint err = IOPMAssertionCreateWithDescription((nint)AssertionTypePreventUserIdleDisplaySleep, (nint)AssertionName, System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, 0, System.IntPtr.Zero, out assertionId);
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
			// On failure the assertion still counts as held, so the next Update tries to release
			// it again.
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
