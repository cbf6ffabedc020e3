using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.Shared.Lib.Base.Security;

namespace MelsaRa.AppBuster.LibEngine.Winget;

/// <summary>
/// An upgrade that winget offers: its row of "winget upgrade".
/// </summary>
public class WingetUpgrade(string name, string id, string? installedVersion, string? availableVersion)
{
  public string Name { get; } = name;
  public string Id { get; } = id;
  public string? InstalledVersion { get; } = installedVersion;
  public string? AvailableVersion { get; } = availableVersion;
}

public class WingetCommandResult(bool success, string? output, string? error)
{
  public bool Success { get; } = success;
  public string? Output { get; } = output;
  public string? Error { get; } = error;
}

public interface IWingetService
{
  Task<WingetCommandResult> UpgradeAsync(string packageId, IProgress<AppActionProgress>? progress);
}

/// <summary>
/// For a PC without winget: every call fails.
/// </summary>
public class NoopWingetService : IWingetService
{
  public Task<WingetCommandResult> UpgradeAsync(string packageId, IProgress<AppActionProgress>? progress) =>
    Task.FromResult(new WingetCommandResult(false, null, "winget is not available."));
}

/// <summary>
/// Upgrades one package through winget; a process that is not elevated hands the upgrade to the
/// elevation service.
/// </summary>
public partial class WingetService(IElevationService elevationService) : IWingetService
{
  public async Task<WingetCommandResult> UpgradeAsync(string packageId, IProgress<AppActionProgress>? progress)
  {
    if (!UserRole.IsAdministrator)
    {
      var response = await elevationService.ExecuteAsync(new WingetUpgradeCommand { PackageId = packageId }).ConfigureAwait(false);
      return new WingetCommandResult(response.Success, null, response.Error);
    }
    return await Task.Run(() => Upgrade(packageId, progress)).ConfigureAwait(false);
  }

  [GeneratedRegex(@"(\d{1,3})\s*%")]
  private static partial Regex Percent();

  /// <summary>
  /// Runs winget's upgrade of exactly this id, silently and accepting the agreements; reports the
  /// percent winget prints.
  /// </summary>
  internal static WingetCommandResult Upgrade(string packageId, IProgress<AppActionProgress>? progress)
  {
    var output = new StringBuilder();
    var (exitCode, error) = WingetManager.Run(
      ["upgrade", "--id", packageId, "--exact", "--silent", "--accept-package-agreements", "--accept-source-agreements", "--disable-interactivity"],
      line =>
      {
        output.AppendLine(line);
        var match = Percent().Match(line);
        if (match.Success && int.TryParse(match.Groups[1].Value, out var percent) && percent <= 100)
          progress?.Report(new AppActionProgress(percent, packageId));
      },
      CancellationToken.None);
    return new WingetCommandResult(exitCode == 0, output.ToString(),
      exitCode == 0 ? null : string.IsNullOrWhiteSpace(error) ? $"winget ended with exit code {exitCode}." : error);
  }
}
