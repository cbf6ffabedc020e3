using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace MelsaRa.AppBuster.WinApp.Promotion;

/// <summary>
/// Runs <c>ShellExecute open</c> under the interactive desktop user (Explorer's token) via the
/// <c>ShellWindows</c> COM object: <c>FindWindowSW(0, Empty, SWC_DESKTOP, 0, SWFO_NEEDDISPATCH)</c>
/// returns the desktop window, whose <c>Document.Application.ShellExecute</c> starts the process.
/// When no Explorer desktop window exists, the launch fails and <see langword="false"/> is returned.
/// </summary>
internal static class UnelevatedProcessLauncher
{
	/// <summary>Window type value that selects the desktop window.</summary>
	private const int SWC_DESKTOP = 8;

	private const int SWFO_NEEDDISPATCH = 0x0001;
	private const int SW_SHOWNORMAL = 1;

	/// <summary>Whether the current process is running elevated (administrator token).</summary>
	internal static bool IsCurrentProcessElevated()
	{
		// Under UAC the Administrator role is reported only for an elevated token, so a filtered
		// admin token gives false.
		using var identity = WindowsIdentity.GetCurrent();
		return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
	}

	/// <summary>
	/// Launches the given executable as the Explorer user (<c>SW_SHOWNORMAL</c>) through late-bound
	/// COM calls. Returns <see langword="false"/> when the desktop window or its shell objects are unavailable.
	/// </summary>
	internal static bool LaunchAsDesktopUser(string executablePath, string arguments)
	{
		// Only the four caught exception types become false. Any other exception reaches the
		// caller.
		try
		{
			// ShellWindows COM CLSID.
			var shellType = Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39"));
			if (shellType == null)
			{
				return false;
			}

			object? shell = Activator.CreateInstance(shellType);
			if (shell == null)
			{
				return false;
			}

			try
			{
				// SWFO_NEEDDISPATCH asks for an IDispatch result, which the late-bound
				// InvokeMember calls below need.
				object? shellWindow = shellType.InvokeMember(
					"FindWindowSW",
					BindingFlags.InvokeMethod,
					null,
					shell,
					[0, string.Empty, SWC_DESKTOP, 0, SWFO_NEEDDISPATCH]);

				if (shellWindow == null)
				{
					return false;
				}

				try
				{
					// The desktop window's Document exposes the shell Application object,
					// whose ShellExecute runs in Explorer's process.
					object? document = shellWindow.GetType().InvokeMember(
						"Document",
						BindingFlags.GetProperty,
						null,
						shellWindow,
						null);

					if (document == null)
					{
						return false;
					}

					try
					{
						object? application = document.GetType().InvokeMember(
							"Application",
							BindingFlags.GetProperty,
							null,
							document,
							null);

						if (application == null)
						{
							return false;
						}

						try
						{
							// Arguments are file, parameters, working directory (empty for the
							// default), verb and show mode.
							application.GetType().InvokeMember(
								"ShellExecute",
								BindingFlags.InvokeMethod,
								null,
								application,
								[executablePath, arguments, string.Empty, "open", SW_SHOWNORMAL]);
							// True means the shell accepted the call without error, not that the
							// program started.
							return true;
						}
						finally
						{
							// Each COM object is released by its own finally, in reverse order of
							// acquisition, early returns included.
							Marshal.ReleaseComObject(application);
						}
					}
					finally
					{
						Marshal.ReleaseComObject(document);
					}
				}
				finally
				{
					Marshal.ReleaseComObject(shellWindow);
				}
			}
			finally
			{
				Marshal.ReleaseComObject(shell);
			}
		}
		catch (Exception ex) when (ex is COMException or InvalidComObjectException or MissingMethodException or TargetInvocationException)
		{
			return false;
		}
	}
}
