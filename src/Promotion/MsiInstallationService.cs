/*
 * Runs msiexec silently on a local MSI and writes a verbose log next to it. While it runs, the
 * process is polled every 250 ms and progress is estimated from elapsed time. The exit code is
 * then mapped to success and reboot flags. _msiProcess is the state that InstallAsync and
 * CancelInstallation share. The static members find an installed product in HKLM and derive its
 * executable path.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace MelsaRa.AppBuster.WinApp.Promotion;

/// <summary>
/// Runs the ShutUp10 Premium MSI silently via msiexec.
/// </summary>
public sealed class MsiInstallationService
{
	private const int MsiExitSuccess = 0;
	/// <summary>
	/// 0, 1641 and 3010 all count as success; 1641 and 3010 additionally set RebootRequired.
	/// </summary>
	private const int MsiExitRebootInitiated = 1641;
	private const int MsiExitRebootRequired = 3010;

	private const string InstallRegistryKeyPath = @"SOFTWARE\O&O Software\ShutUp10";
	private const string InstallPathValueName = "InstallPath";
	private const string InstalledExeName = "OOSU10PE.exe";
	private const string DefaultDisplayName = "O&O ShutUp10 Premium";

	/// <summary>
	/// Non-null only while InstallAsync runs, so that CancelInstallation can reach the running
	/// process.
	/// </summary>
	private Process? _msiProcess;

	/// <summary>
	/// Runs msiexec /i /qn for a local MSI file.
	/// </summary>
	public async Task<MsiInstallResult> InstallAsync(string msiFilePath, IProgress<MsiInstallProgress> progress, CancellationToken cancellationToken)
	{
		if (!File.Exists(msiFilePath))
		{
			throw new FileNotFoundException("MSI file not found.", msiFilePath);
		}

		cancellationToken.ThrowIfCancellationRequested();

		var workingDir = Path.GetDirectoryName(msiFilePath);
		// For C:\Dl\setup.msi the log is C:\Dl\OOSU10_Install.log. A bare file name has an empty
		// directory, so the log goes to the temp path instead.
		var logFilePath = Path.Combine(string.IsNullOrEmpty(workingDir) ? Path.GetTempPath() : workingDir, "OOSU10_Install.log");

		// /qn shows no UI, /norestart suppresses the reboot, and /l*v writes the verbose log. The
		// MSI path and log path are quoted so that spaces survive.
		var startInfo = new ProcessStartInfo
		{
			FileName = "msiexec",
			Arguments = $"/i \"{msiFilePath}\" /qn /norestart /l*v \"{logFilePath}\"",
			UseShellExecute = false,
			CreateNoWindow = true
		};

		_msiProcess = Process.Start(startInfo);

		if (_msiProcess == null)
		{
			throw new InvalidOperationException("Failed to start msiexec process.");
		}

		try
		{
			const int estimatedDurationSeconds = 30;
			var lastPercent = 0;
			var startTime = DateTime.UtcNow;

			while (!_msiProcess.HasExited)
			{
				cancellationToken.ThrowIfCancellationRequested();

				var elapsed = (DateTime.UtcNow - startTime).TotalSeconds;
				// Assumes about 30 seconds: 7.4 s truncates to 24%, 15 s gives 50%, and from 28.5
				// s on the value stays at 95. Only increases are reported.
				var estimatedPercent = Math.Min(95, (int)((elapsed / estimatedDurationSeconds) * 100));

				if (estimatedPercent > lastPercent)
				{
					lastPercent = estimatedPercent;
					progress.Report(new MsiInstallProgress { PercentComplete = estimatedPercent });
				}

				// Task.Delay with the token throws on cancellation, so a cancel during the wait
				// also reaches the catch.
				await Task.Delay(250, cancellationToken);
			}

			var exitCode = _msiProcess.ExitCode;
			var success = IsSuccessExitCode(exitCode);
			var rebootRequired = IsRebootExitCode(exitCode);

			if (success)
			{
				// 100% is reported only on success; after a failure the last estimate stays.
				progress.Report(new MsiInstallProgress { PercentComplete = 100 });
			}

			return new MsiInstallResult
			{
				Success = success,
				ExitCode = exitCode,
				RebootRequired = rebootRequired,
				LogFilePath = logFilePath
			};
		}
		catch (OperationCanceledException)
		{
			// Kills msiexec before rethrowing, while _msiProcess is still set; the finally then
			// disposes it.
			CancelInstallation();
			throw;
		}
		finally
		{
			// Clearing the field turns any later CancelInstallation call into a no-op.
			_msiProcess.Dispose();
			_msiProcess = null;
		}
	}

	/// <summary>
	/// Kills the running msiexec process.
	/// </summary>
	public void CancelInstallation()
	{
		try
		{
			// Checks for both null and already exited. Kill can still throw if the process exits
			// in between, and the catch ignores that.
			if (_msiProcess is { HasExited: false })
			{
				_msiProcess.Kill(entireProcessTree: true);
			}
		}
		catch
		{
			// Best-effort cancel; ignore failures when process already exited.
		}
	}

	/// <summary>
	/// Determines whether the installed MSI exit code should be treated as success.
	/// </summary>
	internal static bool IsSuccessExitCode(int exitCode) =>
		exitCode == MsiExitSuccess ||
		exitCode == MsiExitRebootInitiated ||
		exitCode == MsiExitRebootRequired;

	/// <summary>
	/// Determines whether the installed MSI exit code indicates a reboot is pending.
	/// </summary>
	internal static bool IsRebootExitCode(int exitCode) =>
		exitCode is MsiExitRebootInitiated or MsiExitRebootRequired;

	/// <summary>
	/// Detects whether ShutUp10 Premium is already installed on this system.
	/// </summary>
	public static InstalledProduct? DetectInstalledProduct()
	{
		// Both sources are read. The product-key install path takes priority over the uninstall
		// entry's location. Name and version come only from the uninstall entry, and the default
		// name is used when only the product key exists.
		var installPath = TryReadInstallPathFromProductKey();
		var uninstallInfo = TryDetectFromUninstallRegistry();

		if (installPath == null && uninstallInfo == null)
		{
			return null;
		}

		return new InstalledProduct
		{
			DisplayName = uninstallInfo?.DisplayName ?? DefaultDisplayName,
			DisplayVersion = uninstallInfo?.DisplayVersion,
			InstallLocation = installPath ?? uninstallInfo?.InstallLocation
		};
	}

	/// <summary>
	/// Detects the full path of the installed ShutUp10 Premium executable, or <see langword="null"/>
	/// if the product is not installed or the executable cannot be found.
	/// </summary>
	public static string? DetectInstalledExePath()
	{
		// Returns a path only when the executable exists there. Exceptions from Path.Combine or
		// File.Exists, such as invalid path characters, give null.
		var installLocation = DetectInstalledProduct()?.InstallLocation;
		if (string.IsNullOrWhiteSpace(installLocation))
		{
			return null;
		}

		try
		{
			var exePath = Path.Combine(installLocation, InstalledExeName);
			return File.Exists(exePath) ? exePath : null;
		}
		catch
		{
			return null;
		}
	}

	private static string? TryReadInstallPathFromProductKey()
	{
		try
		{
			using var key = Registry.LocalMachine.OpenSubKey(InstallRegistryKeyPath);
			// A value that is not a string becomes null through the as cast, and a whitespace-only
			// value is treated as absent.
			var value = key?.GetValue(InstallPathValueName) as string;
			return string.IsNullOrWhiteSpace(value) ? null : value;
		}
		catch
		{
			return null;
		}
	}

	private static InstalledProduct? TryDetectFromUninstallRegistry()
	{
		try
		{
			// The 64-bit view is searched first, then the 32-bit view.
			var views = new[] { RegistryView.Registry64, RegistryView.Registry32 };

			foreach (var view in views)
			{
				using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
				using var uninstallKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");

				if (uninstallKey == null)
				{
					continue;
				}

				foreach (var subKeyName in uninstallKey.GetSubKeyNames())
				{
					using var subKey = uninstallKey.OpenSubKey(subKeyName);

					if (subKey == null)
					{
						continue;
					}

					var displayName = subKey.GetValue("DisplayName") as string;

					// The first subkey whose DisplayName contains ShutUp10, ignoring case, wins.
					// Any exception aborts the whole search, and the method returns null.
					if (displayName == null || !displayName.Contains("ShutUp10", StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}

					return new InstalledProduct
					{
						DisplayName = displayName,
						DisplayVersion = subKey.GetValue("DisplayVersion") as string,
						InstallLocation = GetInstallDirectoryFromUninstallEntry(subKey)
					};
				}
			}
		}
		catch
		{
			// Registry access may fail on restricted systems.
		}

		return null;
	}

	/// <summary>
	/// Tries in order: InstallLocation, UninstallPath, Uninstall-Path, then the directory of the
	/// executable named in UninstallString.
	/// </summary>
	private static string? GetInstallDirectoryFromUninstallEntry(RegistryKey subKey)
	{
		var installLocation = subKey.GetValue("InstallLocation") as string;

		if (!string.IsNullOrWhiteSpace(installLocation))
		{
			return installLocation;
		}

		var uninstallPath = subKey.GetValue("UninstallPath") as string;

		if (string.IsNullOrWhiteSpace(uninstallPath))
		{
			uninstallPath = subKey.GetValue("Uninstall-Path") as string;
		}

		if (!string.IsNullOrWhiteSpace(uninstallPath))
		{
			return uninstallPath;
		}

		var uninstallString = subKey.GetValue("UninstallString") as string;

		if (string.IsNullOrWhiteSpace(uninstallString))
		{
			return null;
		}

		var exePath = GetExecutablePathFromCommand(uninstallString);

		if (!string.IsNullOrWhiteSpace(exePath))
		{
			return Path.GetDirectoryName(exePath);
		}

		return null;
	}

	private static string? GetExecutablePathFromCommand(string commandLine)
	{
		var trimmed = commandLine.Trim();

		if (trimmed.Length == 0)
		{
			return null;
		}

		if (trimmed[0] == '"')
		{
			var closingQuote = trimmed.IndexOf('"', 1);
			// With no closing quote IndexOf returns -1 and the result is null. For "\"\"" the
			// result is an empty string, which the caller also treats as missing.
			return closingQuote < 1 ? null : trimmed.Substring(1, closingQuote - 1);
		}

		var spaceIndex = trimmed.IndexOf(' ');
		// An unquoted path is cut at the first space, so C:\Program Files\x.exe yields C:\Program.
		return spaceIndex < 0 ? trimmed : trimmed.Substring(0, spaceIndex);
	}

	public sealed class InstalledProduct
	{
		public string DisplayName { get; init; } = DefaultDisplayName;
		public string? DisplayVersion { get; init; }
		public string? InstallLocation { get; init; }

		/// <summary>
		/// DisplayName followed by a space and DisplayVersion, or DisplayName alone when the
		/// version is blank.
		/// </summary>
		public string Description => string.IsNullOrWhiteSpace(DisplayVersion)
			? DisplayName
			: $"{DisplayName} {DisplayVersion}";
	}
}

/// <summary>
/// Snapshot of MSI silent-installation progress.
/// </summary>
public sealed class MsiInstallProgress
{
	public int PercentComplete { get; init; }
	public string Stage { get; init; } = string.Empty;
}

/// <summary>
/// Result of an MSI silent installation.
/// </summary>
public sealed class MsiInstallResult
{
	public bool Success { get; init; }
	public int ExitCode { get; init; }
	public bool RebootRequired { get; init; }
	public string LogFilePath { get; init; }
}
