/*
 * Mirrors the native file-info structure with sequential Unicode layout. The file path is
 * marshaled as a Unicode string pointer. An optional subject GUID is copied into an HGlobal block,
 * which Dispose releases.
 */
using System;
using System.Runtime.InteropServices;

namespace MelsaRa.AppBuster.WinApp.Promotion.Authenticate
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct WINTRUST_FILE_INFO : IDisposable
	{
		public WINTRUST_FILE_INFO(String fileName, Guid subject)
		{
			// The native side reads cbStruct as this structure's own marshaled size.
			cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));

			pcwszFilePath = fileName;

			// Guid.Empty, which AuthenticateTools passes, leaves pgKnownSubject zero, so nothing
			// is allocated.
			if (subject != System.Guid.Empty)
			{
				pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(System.Guid)));
				Marshal.StructureToPtr(subject, pgKnownSubject, true);
			}
			else
			{
				pgKnownSubject = System.IntPtr.Zero;
			}
			hFile = System.IntPtr.Zero;
		}

		public uint cbStruct;

		[MarshalAs(UnmanagedType.LPTStr)]
		public string pcwszFilePath;

		public IntPtr hFile;
		public IntPtr pgKnownSubject;

		#region IDisposable Support
		public void Dispose()
		{
			Dispose(true);
		}

		private void Dispose(bool disposing)
		{
			// Frees only a block that the constructor allocated; a zero pointer means nothing to
			// release.
			if (this.pgKnownSubject != System.IntPtr.Zero)
			{
				Marshal.DestroyStructure(this.pgKnownSubject, typeof(System.Guid));
				Marshal.FreeHGlobal(this.pgKnownSubject);
			}
		}
		#endregion
	}
}
