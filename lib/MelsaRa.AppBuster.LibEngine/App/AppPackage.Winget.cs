namespace MelsaRa.AppBuster.LibEngine.App;

public partial class AppPackage
{
  /// <summary>
  /// The winget package that upgrades this app, once the update check matched one.
  /// </summary>
  public string? WingetPackageId { get; set; }

  public string? WingetAvailableVersion { get; set; }

  public bool IsWingetUpdateAvailable => !string.IsNullOrEmpty(WingetPackageId) && !string.IsNullOrEmpty(WingetAvailableVersion);
}
