using System.Globalization;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MelsaRa.AppBuster.LibEngine.MSI;

/// <summary>
/// Reads the desktop programs from the Uninstall keys of the machine (64- and 32-bit views) and of
/// the user.
/// </summary>
public partial class ProductBuilder
{
  public const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

  /// <summary>
  /// One entry of an Uninstall key, as the registry holds it.
  /// </summary>
  public class ProductProperties
  {
    /// <summary>
    /// The entry's key, e.g. "HKEY_LOCAL_MACHINE\SOFTWARE\…\Uninstall\{GUID}".
    /// </summary>
    public string? SourceKeyPath { get; init; }
    public string? DisplayName { get; init; }
    public string? DisplayVersion { get; init; }
    public string? Publisher { get; init; }
    public string? InstallLocation { get; init; }
    public DateTime? InstallDate { get; init; }
    public string? UninstallString { get; init; }
    public string? QuietUninstallString { get; init; }
    public string? ModifyPath { get; init; }
    public string? AboutLink { get; init; }
    public string? HelpLink { get; init; }
    public bool NoModify { get; init; }
    public bool NoRemove { get; init; }
    /// <summary>
    /// Marked as part of the system (SystemComponent = 1): updates and hidden parts.
    /// </summary>
    public bool SystemComponent { get; init; }
    /// <summary>
    /// Updates and hotfixes name the product they belong to.
    /// </summary>
    public string? ParentKeyName { get; init; }
  }

  [GeneratedRegex(@"/[XxIi]\s*(\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\})")]
  private static partial Regex MsiProductCode();

  /// <summary>
  /// The product code of an msiexec command line ("MsiExec.exe /X{…}" gives "{…}"); empty for
  /// any other command.
  /// </summary>
  public static string GetProductGuidFromUninstallStringPublic(string? uninstallString)
  {
    if (string.IsNullOrEmpty(uninstallString))
      return string.Empty;
    var match = MsiProductCode().Match(uninstallString);
    return match.Success ? match.Groups[1].Value.ToUpperInvariant() : string.Empty;
  }

  /// <summary>
  /// Every entry with a display name, from HKLM (both views) and HKCU.
  /// </summary>
  [SupportedOSPlatform("windows")]
  public static List<ProductProperties> ReadUninstallEntries()
  {
    var products = new List<ProductProperties>();
    (RegistryHive hive, RegistryView view)[] sources =
      [(RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry32), (RegistryHive.CurrentUser, RegistryView.Default)];
    foreach (var (hive, view) in sources)
    {
      using var root = RegistryKey.OpenBaseKey(hive, view);
      using var uninstall = root.OpenSubKey(UninstallKeyPath, false);
      if (uninstall == null)
        continue;
      foreach (var name in uninstall.GetSubKeyNames())
      {
        try
        {
          using var entry = uninstall.OpenSubKey(name, false);
          if (entry?.GetValue("DisplayName") is not string { Length: > 0 } displayName)
            continue;
          var sourceKeyPath = KeyPathInView(entry.Name, view, Environment.Is64BitOperatingSystem);
          // The 64- and 32-bit views show the same key on 32-bit Windows.
          if (products.Any(p => p.SourceKeyPath == sourceKeyPath))
            continue;
          products.Add(new ProductProperties
          {
            SourceKeyPath = sourceKeyPath,
            DisplayName = displayName,
            DisplayVersion = entry.GetValue("DisplayVersion") as string,
            Publisher = entry.GetValue("Publisher") as string,
            InstallLocation = entry.GetValue("InstallLocation") as string,
            InstallDate = ParseInstallDate(entry.GetValue("InstallDate") as string),
            UninstallString = entry.GetValue("UninstallString") as string,
            QuietUninstallString = entry.GetValue("QuietUninstallString") as string,
            ModifyPath = entry.GetValue("ModifyPath") as string,
            AboutLink = entry.GetValue("URLInfoAbout") as string,
            HelpLink = entry.GetValue("HelpLink") as string,
            NoModify = IsSet(entry.GetValue("NoModify")),
            NoRemove = IsSet(entry.GetValue("NoRemove")),
            SystemComponent = IsSet(entry.GetValue("SystemComponent")),
            ParentKeyName = entry.GetValue("ParentKeyName") as string,
          });
        }
        catch (Exception)
        {
          // An entry that cannot be read is passed over.
        }
      }
    }
    return products;
  }

  /// <summary>
  /// The path of a key as read through <paramref name="view"/>: on 64-bit Windows the 32-bit view's
  /// keys lie below WOW6432Node, which RegistryKey.Name leaves out.
  /// </summary>
  internal static string KeyPathInView(string keyName, RegistryView view, bool is64BitWindows)
  {
    const string Software = @"\SOFTWARE\";
    var at = keyName.IndexOf(Software, StringComparison.OrdinalIgnoreCase);
    return view == RegistryView.Registry32 && is64BitWindows && at >= 0
      ? keyName.Insert(at + Software.Length, @"WOW6432Node\")
      : keyName;
  }

  private static bool IsSet(object? value) => value is int i ? i != 0 : value is string s && s.Trim() == "1";

  /// <summary>
  /// The Uninstall keys write the date as yyyyMMdd.
  /// </summary>
  internal static DateTime? ParseInstallDate(string? value) =>
    DateTime.TryParseExact(value?.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
}
