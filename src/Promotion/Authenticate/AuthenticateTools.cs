/*
 * Checks a file's Authenticode signature through WinVerifyTrust. It builds the file info and trust
 * data structures and copies the action GUID and the data into HGlobal blocks owned by
 * UnmanagedPointer. It then calls the native function with no parent window.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.AppBuster.WinApp.Promotion.Authenticate
{
	/// <summary>
	/// P/Invoke signature for WinVerifyTrust.
	/// </summary>
	internal class NativeMethods
	{
		[DllImport("Wintrust.dll", CharSet = CharSet.Unicode, SetLastError = false, CallingConvention = CallingConvention.Winapi)]
		public static extern uint WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWinTrustData);
	}

	/// <summary>
	/// Authenticode verification of files through WinVerifyTrust.
	/// </summary>
	internal static class AuthenticateTools
	{
		public static bool IsTrusted(string fileName)
		{
			// Only a zero return counts as trusted; every other status, including failures to
			// process the file, gives false.
			return WinVerifyTrust(fileName) == 0;
		}

		private static uint WinVerifyTrust(string fileName)
		{
			Guid genericVerifyAction = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
			uint result = 0;

			// The using blocks keep the file info and both unmanaged blocks alive until the native
			// call returns, and they are released in reverse order afterwards.
			using (WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
			using (UnmanagedPointer actionPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))), AllocMethod.HGlobal))
			using (UnmanagedPointer dataPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
			{
				WINTRUST_DATA data = new WINTRUST_DATA(fileInfo);
				IntPtr pAction = actionPtr;
				IntPtr pData = dataPtr;
				Marshal.StructureToPtr(genericVerifyAction, pAction, true);
				Marshal.StructureToPtr(data, pData, true);
				// IntPtr.Zero as hWnd means no parent window. The call runs inside the using block
				// because both pointers are freed when it ends.
				result = NativeMethods.WinVerifyTrust(IntPtr.Zero, pAction, pData);
			}

			return result;
		}
	}
}
