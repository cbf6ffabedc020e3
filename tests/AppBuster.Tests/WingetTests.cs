/*
 * Tests WingetManager's upgrade listing and matching, and WingetService upgrades, against the
 * winget script found in stubs/winget. The constructor walks up from the test output folder until
 * it finds that folder, puts it first on PATH, and writes a tab-separated state file (id, name,
 * installed version, available version) whose path it passes in WINGET_STUB_STATE. Dispose
 * restores PATH, clears the variable and deletes the file. The upgrade cache is reset on both
 * sides so that a listing cached by one test never feeds another. The collection attribute keeps
 * these tests from running in parallel with others that change the shared process environment.
 */
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.LibEngine.Winget;

namespace AppBuster.Tests;

/// <summary>
/// Runs against the stand-in winget of stubs/winget, put first on the PATH.
/// </summary>
[Collection("ProcessEnvironment")]
public sealed class WingetTests : IDisposable
{
  /// <summary>
  /// PATH is saved here and restored in Dispose; an unset PATH becomes an empty string so the
  /// prepend still works.
  /// </summary>
  private readonly string _OldPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
  /// <summary>
  /// Each instance gets its own state file, with the Guid formatted without hyphens.
  /// </summary>
  private readonly string _State = Path.Combine(Path.GetTempPath(), $"ab-winget-{Guid.NewGuid():N}.tsv");

  public WingetTests()
  {
    var folder = new DirectoryInfo(AppContext.BaseDirectory);
    while (!Directory.Exists(Path.Combine(folder!.FullName, "stubs", "winget")))
      folder = folder.Parent;
    // Putting the folder first makes this winget the one found before any other on PATH.
    Environment.SetEnvironmentVariable("PATH", Path.Combine(folder.FullName, "stubs", "winget") + Path.PathSeparator + _OldPath);
    Environment.SetEnvironmentVariable("WINGET_STUB_STATE", _State);
    File.WriteAllLines(_State,
    [
      "Mozilla.Firefox\tMozilla Firefox (x64 en-US)\t120.0\t121.0",
      "Contoso.Tool\tContoso Tool\t1.0\t2.0",
      "Contoso.Tool.Beta\tContoso Tool\t1.0\t3.0",
      "Contoso.Broken\tBroken App\t1.0\t1.1\t5",
    ]);
    // The upgrade cache is static, so it is reset to make the next listing come from this
    // instance's state file.
    WingetManager.ResetUpgradeCache();
  }

  public void Dispose()
  {
    Environment.SetEnvironmentVariable("PATH", _OldPath);
    Environment.SetEnvironmentVariable("WINGET_STUB_STATE", null);
    WingetManager.ResetUpgradeCache();
    File.Delete(_State);
  }

  [Fact]
  public void Availability_FollowsThePath()
  {
    Assert.True(WingetManager.IsWingetAvailable);
    // IsWingetAvailable changes within the same test, so it is looked up on each read, and an
    // unavailable winget gives an empty upgrade list.
    Environment.SetEnvironmentVariable("PATH", "/nonexistent");
    Assert.False(WingetManager.IsWingetAvailable);
    Assert.Empty(WingetManager.GetAvailableUpgradesCached(CancellationToken.None));
  }

  [Fact]
  public void UpgradeListing_IsParsedFromWingetsTable()
  {
    var upgrades = WingetManager.GetAvailableUpgradesCached(CancellationToken.None);

    // The listing keeps the order of the state file.
    Assert.Equal(["Mozilla.Firefox", "Contoso.Tool", "Contoso.Tool.Beta", "Contoso.Broken"], upgrades.Select(u => u.Id));
    var firefox = upgrades[0];
    Assert.Equal("Mozilla Firefox (x64 en-US)", firefox.Name);
    Assert.Equal("120.0", firefox.InstalledVersion);
    Assert.Equal("121.0", firefox.AvailableVersion);
  }

  [Fact]
  public void Matching_NeedsNameAndVersion_AndNeverReusesAnId()
  {
    var upgrades = WingetManager.GetAvailableUpgradesCached(CancellationToken.None);
    var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // The name matches but the installed version 119.0 does not, so there is no match; an unknown
    // name gives none either.
    Assert.Null(WingetManager.FindMatchingUpgrade("Mozilla Firefox (x64 en-US)", "119.0", upgrades, matched));
    Assert.Null(WingetManager.FindMatchingUpgrade("Unknown App", "1.0", upgrades, matched));

    // Two entries share a name and version and the first is chosen; once its id is in matched, the
    // other one is returned, with the name compared ignoring case and "1.0.0" accepted for "1.0".
    var first = WingetManager.FindMatchingUpgrade("Contoso Tool", "1.0", upgrades, matched)!;
    Assert.Equal("Contoso.Tool", first.Id);
    matched.Add(first.Id);
    Assert.Equal("Contoso.Tool.Beta", WingetManager.FindMatchingUpgrade("contoso tool", "1.0.0", upgrades, matched)!.Id);
  }

  [Fact]
  public async Task Upgrade_RunsWinget_AndReportsItsProgress()
  {
    var progress = new List<int?>();
    // The elevation service gets a pipe name that does not exist, and the upgrade is still
    // expected to succeed.
    var service = new WingetService(new NamedPipeElevationService("/nonexistent"));

    var result = await service.UpgradeAsync("Mozilla.Firefox", new InlineProgress(p => progress.Add(p.Percent)));

    Assert.True(result.Success, result.Error);
    Assert.Contains("Successfully installed", result.Output);
    // Percent values arrive in the order 25, 50, 100.
    Assert.Equal([25, 50, 100], progress);
  }

  [Fact]
  public async Task Upgrade_ThatWingetFails_IsReported()
  {
    // A null progress is accepted, and the error text carries winget's exit code.
    var result = await new WingetService(new NamedPipeElevationService("/nonexistent")).UpgradeAsync("Contoso.Broken", null);

    Assert.False(result.Success);
    Assert.Contains("exit code: 5", result.Error);
  }

  /// <summary>
  /// Progress&lt;T&gt; posts reports through the captured context, but this class calls the action
  /// straight from Report, so the list is complete when UpgradeAsync returns.
  /// </summary>
  private sealed class InlineProgress(Action<AppActionProgress> report) : IProgress<AppActionProgress>
  {
    public void Report(AppActionProgress value) => report(value);
  }
}
