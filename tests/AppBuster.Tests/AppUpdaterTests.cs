/*
 * Tests the self-updater against a local HTTP server that serves a temporary feed folder. A check
 * reads the product's JSON feed, compares its version with the installed 1.2.0 and records the
 * result in the settings. Applying an update downloads the package, checks its SHA-256 and starts
 * a staged copy with updater arguments. Run through TryRunAsUpdater, that copy puts the new files
 * into the install folder and starts the program, after which CleanUpAfterStart empties the
 * staging folder. The settings and a persist counter live in fields that the updater reaches
 * through delegates.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.Shared.Lib.Install;
using UpdateFeedStandIn;

namespace AppBuster.Tests;

public sealed class AppUpdaterTests : IDisposable
{
  /// <summary>
  /// The feed file is named after this id and must repeat it, as the broken-feed test shows.
  /// </summary>
  private static readonly Guid ProductId = new("6a027002-0df2-4823-b8af-dddde7717221");

  private readonly string _Root = Directory.CreateTempSubdirectory("ab-update-").FullName;
  private readonly string _Feed;
  private readonly string _Install;
  private readonly string _Staging;
  private readonly string _StartLog;
  private readonly FeedServer _Server;
  // The program hands its own settings to the updater.
  private UserSettings _Settings = new();
  private int _Persisted;

  public AppUpdaterTests()
  {
    _Feed = Directory.CreateDirectory(Path.Combine(_Root, "feed")).FullName;
    _Install = Directory.CreateDirectory(Path.Combine(_Root, "install")).FullName;
    _Staging = Path.Combine(_Root, "staging");
    _StartLog = Path.Combine(_Root, "started.txt");
    File.WriteAllText(Path.Combine(_Install, "app.sh"), "old");
    _Server = new FeedServer(_Feed);
  }

  public void Dispose()
  {
    _Server.Dispose();
    Directory.Delete(_Root, true);
  }

  /// <summary>
  /// Settings is a delegate, so the updater reads whatever object _Settings holds at each use;
  /// PersistSettings counts its calls and reports success.
  /// </summary>
  private AppUpdater CreateUpdater(bool suppressed = false, Uri? feed = null) => new(new AppUpdateContext
  {
    ProductId = ProductId,
    Settings = () => _Settings,
    PersistSettings = () => ++_Persisted > 0,
    StagingDirectory = _Staging,
    UpdatesSuppressed = () => suppressed,
    FeedBaseUri = feed ?? _Server.BaseUri,
    ExecutablePath = Path.Combine(_Install, "app.sh"),
    InstalledVersion = new Version(1, 2, 0),
  });

  /// <summary>
  /// A package whose program is a script that records how it was started.
  /// </summary>
  private void PublishVersion(string version, string? sha256 = null)
  {
    var content = Directory.CreateDirectory(Path.Combine(_Root, "package-" + version)).FullName;
    var script = Path.Combine(content, "app.sh");
    // The program appends $0 and then each argument, one per line, to the start log, so a test can
    // read back exactly how it was started.
    File.WriteAllText(script, $"#!/bin/sh\nprintf '%s\\n' \"$0\" \"$@\" >> '{_StartLog}'\n");
    File.SetUnixFileMode(script, (UnixFileMode)0b111_101_101);
    File.WriteAllText(Path.Combine(content, "version.txt"), version);
    var package = Path.Combine(_Feed, $"app-{version}.zip");
    ZipFile.CreateFromDirectory(content, package);
    // Without a given hash, the true upper-case hex SHA-256 of the zip is published; each call
    // rewrites the single feed file, so the last version published is the one offered.
    sha256 ??= Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package)));
    File.WriteAllText(Path.Combine(_Feed, $"{ProductId}.json"),
      $$"""{"productId":"{{ProductId}}","version":"{{version}}","packageUrl":"app-{{version}}.zip","sha256":"{{sha256}}"}""");
  }

  [Fact]
  public async Task UpToDateFeed_IsRecorded()
  {
    PublishVersion("1.2");
    var updater = CreateUpdater();

    await updater.CheckIfDueAsync();

    // The feed's 1.2 counts as not newer than the installed 1.2.0, so the check time is recorded,
    // no version is kept and the settings are persisted once.
    Assert.Equal(AppUpdateState.UpToDate, updater.State);
    Assert.Equal(AppUpdateOutcome.UpToDate, updater.LastOutcome);
    Assert.Null(updater.AvailableVersion);
    Assert.NotNull(_Settings.LastUpdateCheckUtc);
    Assert.Null(_Settings.UpdateAvailableVersion);
    Assert.Equal(1, _Persisted);
  }

  [Fact]
  public async Task NewerVersion_IsFoundAndRecordedInTheSettings()
  {
    PublishVersion("1.3.1");
    var updater = CreateUpdater();

    await updater.CheckNowAsync();

    Assert.Equal(AppUpdateState.UpdateAvailable, updater.State);
    Assert.Equal(new Version(1, 3, 1), updater.AvailableVersion);
    Assert.Equal("1.3.1", _Settings.UpdateAvailableVersion);
    Assert.True(updater.CanApplyAvailableUpdate);
  }

  [Fact]
  public async Task SettingsReplacedBetweenChecks_GetTheSecondCheck()
  {
    PublishVersion("1.2");
    var updater = CreateUpdater();
    await updater.CheckNowAsync();
    var before = _Settings;

    // OK in the Settings dialog puts a copy in place of the live settings.
    _Settings = MelsaRa.Shared.Lib.Base.Settings.SettingsEx.Clone(_Settings);
    PublishVersion("1.3.1");
    await updater.CheckNowAsync();

    Assert.Equal("1.3.1", _Settings.UpdateAvailableVersion);
    Assert.Null(before.UpdateAvailableVersion);
  }

  [Fact]
  public void RecordedVersion_NoLongerNewerAfterAnUpdate_IsCleared()
  {
    _Settings.UpdateAvailableVersion = "1.3";
    // The constructor checks a recorded version: 1.3 is still newer and kept, 1.2.0 is not and is
    // cleared, and only that clearing persists.
    CreateUpdater();
    Assert.Equal("1.3", _Settings.UpdateAvailableVersion);

    // the program now runs the recorded version
    _Settings.UpdateAvailableVersion = "1.2.0";
    CreateUpdater();
    Assert.Null(_Settings.UpdateAvailableVersion);
    Assert.Equal(1, _Persisted);
  }

  [Fact]
  public async Task DueCheck_IsSkipped_WhenSuppressedDisabledOrNotYetDue()
  {
    PublishVersion("2.0");

    await CreateUpdater(suppressed: true).CheckIfDueAsync();
    _Settings.UpdateCheckEnabled = false;
    await CreateUpdater().CheckIfDueAsync();
    _Settings.UpdateCheckEnabled = true;
    // A check 23 hours ago is not yet due, so the three updaters make no request; once the last
    // check is two days old, the same updater checks and finds 2.0.
    _Settings.LastUpdateCheckUtc = DateTime.UtcNow.AddHours(-23);
    var notDue = CreateUpdater();
    await notDue.CheckIfDueAsync();

    Assert.Empty(_Server.Requests);
    Assert.Equal(AppUpdateState.Unknown, notDue.State);
    Assert.Null(_Settings.UpdateAvailableVersion);

    _Settings.LastUpdateCheckUtc = DateTime.UtcNow.AddDays(-2);
    await notDue.CheckIfDueAsync();
    Assert.Equal(AppUpdateState.UpdateAvailable, notDue.State);
  }

  [Fact]
  public async Task WrongHash_IsRefused()
  {
    PublishVersion("1.5", sha256: new string('A', 64));
    var updater = CreateUpdater();
    await updater.CheckNowAsync();

    Assert.False(await updater.ApplyAvailableUpdateAsync());

    Assert.Equal(AppUpdateState.UpdateFailed, updater.State);
    Assert.IsType<InvalidDataException>(updater.LastError);
    Assert.False(File.Exists(_StartLog));
    Assert.Empty(Directory.GetFiles(_Staging, "*", SearchOption.AllDirectories));
  }

  [Fact]
  public async Task UnreachableOrBrokenFeed_GivesUpdateFailed()
  {
    _Server.Dispose();
    var unreachable = CreateUpdater();
    await unreachable.CheckNowAsync();

    Assert.Equal(AppUpdateState.UpdateFailed, unreachable.State);
    Assert.Equal(AppUpdateOutcome.UpdateFailed, unreachable.LastOutcome);
    Assert.IsType<HttpRequestException>(unreachable.LastError);
    // A failed request is not recorded as a check, so no check time is stored.
    Assert.Null(_Settings.LastUpdateCheckUtc);

    using var server = new FeedServer(_Feed);
    // The feed names another product id and has no package link, and the check reports
    // InvalidDataException.
    File.WriteAllText(Path.Combine(_Feed, $"{ProductId}.json"), $$"""{"productId":"{{Guid.NewGuid()}}","version":"9.0"}""");
    var broken = CreateUpdater(feed: server.BaseUri);
    await broken.CheckNowAsync();
    Assert.IsType<InvalidDataException>(broken.LastError);
  }

  [Fact]
  public async Task StagedUpdate_IsAppliedByTheUpdaterMode()
  {
    PublishVersion("1.4");
    var updater = CreateUpdater();
    await updater.CheckNowAsync();

    // The staged copy is started with the updater arguments; the script records them.
    Assert.True(await updater.ApplyAvailableUpdateAsync());
    // The nine lines are $0 and eight arguments; index 1 holds the install folder, 5 the process
    // id to wait for and 7 the program to start, and the install folder still holds the old file.
    var started = await WaitForLinesAsync(9);
    var args = started.Skip(1).ToArray();
    Assert.Equal(_Install, args[1]);
    Assert.Equal("app.sh", args[7]);
    Assert.Equal("old", File.ReadAllText(Path.Combine(_Install, "app.sh")));

    // The new copy runs as the updater (the old process has ended: no such id).
    args[5] = int.MaxValue.ToString();
    File.Delete(_StartLog);
    // With no process by that id to wait for, the updater goes ahead at once, copies the package
    // into the install folder and starts the installed program, whose $0 is the install path.
    Assert.True(AppUpdater.TryRunAsUpdater(args));

    Assert.Equal("1.4", File.ReadAllText(Path.Combine(_Install, "version.txt")));
    Assert.Equal(Path.Combine(_Install, "app.sh"), (await WaitForLinesAsync(1))[0]);

    AppUpdater.CleanUpAfterStart(ProductId, _Staging);
    Assert.Empty(Directory.GetDirectories(_Staging));
    Assert.Equal(AppUpdateOutcome.Updated, CreateUpdater().LastOutcome);
  }

  [Fact]
  public void TryRunAsUpdater_IgnoresOtherCommandLines()
  {
    Assert.False(AppUpdater.TryRunAsUpdater([]));
    Assert.False(AppUpdater.TryRunAsUpdater(["/quiet"]));
    // Every flag is present but the process id is not a number, so the line is not taken as an
    // updater run and nothing starts.
    Assert.False(AppUpdater.TryRunAsUpdater(["--update-install", _Install, "--update-source", _Root, "--update-pid", "x", "--update-start", "app.sh"]));
    Assert.False(File.Exists(_StartLog));
  }

  private async Task<string[]> WaitForLinesAsync(int count)
  {
    // The started program runs on its own, so the log is polled up to 100 times every 100 ms,
    // about ten seconds, before giving up.
    for (var i = 0; i < 100; i++)
    {
      if (File.Exists(_StartLog) && File.ReadAllLines(_StartLog) is { } lines && lines.Length >= count)
        return lines;
      await Task.Delay(100);
    }
    throw new TimeoutException("The program was not started.");
  }
}
