using System.Reflection;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Settings;

namespace MelsaRa.Shared.Lib.Install;

/// <summary>
/// What the updater needs to know of the program it updates.
/// </summary>
public class AppUpdateContext
{
  /// <summary>
  /// The maker's update feed; the environment variable MELSARA_UPDATE_FEED points a manual run
  /// elsewhere (for example at the stand-in feed on this machine).
  /// </summary>
  public static readonly Uri DefaultFeedBaseUri =
    new(Environment.GetEnvironmentVariable("MELSARA_UPDATE_FEED") is { Length: > 0 } feed ? feed : "https://update.northwind.example/feed/");

  public Guid ProductId { get; set; }

  /// <summary>
  /// Where the check records its time and the version it found: the settings that are live when
  /// it runs, as the program may replace its settings object meanwhile; null records nothing.
  /// </summary>
  public Func<IUpdateSettings?>? Settings { get; set; }

  /// <summary>
  /// Writes the settings after the updater changed them.
  /// </summary>
  public Func<bool>? PersistSettings { get; set; }

  /// <summary>
  /// Where a downloaded update is unpacked before it replaces the installation.
  /// </summary>
  public string? StagingDirectory { get; set; }

  /// <summary>
  /// True while no update may be looked for or applied (recovery environments).
  /// </summary>
  public Func<bool>? UpdatesSuppressed { get; set; }

  /// <summary>
  /// The folder under which the feed holds one document per product, "&lt;product id&gt;.json".
  /// </summary>
  public Uri FeedBaseUri { get; set; } = DefaultFeedBaseUri;

  /// <summary>
  /// The program that is updated (default: this process's executable); its folder is the
  /// installation.
  /// </summary>
  public string? ExecutablePath { get; set; } = Product.ExecutablePath;

  /// <summary>
  /// The version installed now (default: the program's assembly version).
  /// </summary>
  public Version? InstalledVersion { get; set; } = Assembly.GetEntryAssembly()?.GetName().Version;
}

public enum AppUpdateState
{
  Unknown,
  Checking,
  UpToDate,
  UpdateAvailable,
  Installing,
  UpdateFailed,
}

/// <summary>
/// What the last check (or the last start after an update) came to.
/// </summary>
public enum AppUpdateOutcome
{
  None,
  UpToDate,
  UpdateAvailable,
  UpdateFailed,
  Updated,
}
