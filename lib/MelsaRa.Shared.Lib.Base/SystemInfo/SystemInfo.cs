using System.Runtime.InteropServices;
using MelsaRa.Shared.Lib.Base.Support;
using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.Base.SystemInfo;

public static class WindowsVersion
{
  /// <summary>
  /// Windows 10 and 11 (both report 10.0).
  /// </summary>
  public static bool IsWindows10 => OperatingSystem.IsWindowsVersionAtLeast(10);

  /// <summary>
  /// Windows 8 and 8.1.
  /// </summary>
  public static bool IsWindows8 =>
    OperatingSystem.IsWindowsVersionAtLeast(6, 2) && !OperatingSystem.IsWindowsVersionAtLeast(10);
}

/// <summary>
/// Windows' own description of itself, from HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion.
/// </summary>
public static class SystemInfo
{
  private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

  /// <summary>
  /// The edition, e.g. "Windows 11 Pro"; builds from 22000 on still call themselves Windows 10 there.
  /// </summary>
  public static string ProductName
  {
    get
    {
      var name = Read("ProductName");
      return Build >= 22000 ? name.Replace("Windows 10", "Windows 11") : name;
    }
  }

  /// <summary>
  /// The feature release, e.g. "23H2" (older builds: "2009" and before).
  /// </summary>
  public static string ReleaseId => Read("DisplayVersion") is { Length: > 0 } display ? display : Read("ReleaseId");

  /// <summary>
  /// Build and revision, e.g. "22631.4602".
  /// </summary>
  public static string OSBuildText
  {
    get
    {
      var ubr = RegistryWrapper.Read(Registry.LocalMachine, CurrentVersionKey, "UBR");
      return ubr != null ? $"{Read("CurrentBuild")}.{ubr}" : Read("CurrentBuild");
    }
  }

  /// <summary>
  /// The code name of the build branch, e.g. "ge_release".
  /// </summary>
  public static string Codename => Read("BuildBranch");

  /// <summary>
  /// "64-bit operating system, x64-based processor" and the like.
  /// </summary>
  public static string SystemTypeText =>
    $"{(Environment.Is64BitOperatingSystem ? "64" : "32")}-bit operating system, {RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()}-based processor";

  private static int Build => int.TryParse(Read("CurrentBuild"), out var build) ? build : 0;

  private static string Read(string valueName) =>
    RegistryWrapper.Read(Registry.LocalMachine, CurrentVersionKey, valueName)?.ToString() ?? string.Empty;
}
