using System.Reflection;

namespace MelsaRa.Shared.Lib.Base.Config;

/// <summary>
/// The running product: its executable and its version.
/// </summary>
public static class Product
{
  /// <summary>
  /// The executable of the process, or null when it cannot be determined.
  /// </summary>
  public static string? ExecutablePath => Environment.ProcessPath;

  /// <summary>
  /// Major.Minor.Build of the program (the entry assembly).
  /// </summary>
  public static string VersionString
  {
    get
    {
      var version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
      return $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
    }
  }
}
