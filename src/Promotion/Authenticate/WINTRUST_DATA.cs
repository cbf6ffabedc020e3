using System;
using System.Runtime.InteropServices;

namespace MelsaRa.AppBuster.WinApp.Promotion.Authenticate
{
	/// <summary>
	/// The Win32 WINTRUST_DATA for WinVerifyTrust on one file: no UI, no revocation check, no
	/// state kept. The file info is copied into unmanaged memory that pFile points to; the struct
	/// is a plain value with no Dispose, so that block stays allocated for the process.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct WINTRUST_DATA
	{
		public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
		{
			cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
			pPolicyCallbackData = IntPtr.Zero;
			pSIPClientData = IntPtr.Zero;
			dwUIChoice = UiChoice.NoUI;
			fdwRevocationChecks = RevocationCheckFlags.None;
			dwUnionChoice = UnionChoice.File;
			pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
			Marshal.StructureToPtr(fileInfo, pFile, false);
			dwStateAction = StateAction.Ignore;
			hWVTStateData = IntPtr.Zero;
			pwszURLReference = null;
			dwProvFlags = TrustProviderFlags.RevocationCheckNone;
			dwUIContext = UIContext.Execute;
			pSignatureSettings = IntPtr.Zero;
		}

		public uint cbStruct;
		public IntPtr pPolicyCallbackData;
		public IntPtr pSIPClientData;
		public UiChoice dwUIChoice;
		public RevocationCheckFlags fdwRevocationChecks;
		public UnionChoice dwUnionChoice;
		public IntPtr pFile;
		public StateAction dwStateAction;
		public IntPtr hWVTStateData;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pwszURLReference;
		public TrustProviderFlags dwProvFlags;
		public UIContext dwUIContext;
		public IntPtr pSignatureSettings;
	}
}
