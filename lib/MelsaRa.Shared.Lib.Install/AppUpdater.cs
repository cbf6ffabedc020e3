using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelsaRa.Shared.Lib.Base.Online;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.Shared.Lib.Install;

/// <summary>
/// The program's self-updater: looks up the product's document in the update feed, and applies a
/// newer version by downloading its package, checking its SHA-256, unpacking it and handing over
/// to the new copy, which replaces the installation once this process has ended.
/// </summary>
public class AppUpdater
{
  private const string SwitchInstall = "--update-install";
  private const string SwitchSource = "--update-source";
  private const string SwitchPid = "--update-pid";
  private const string SwitchStart = "--update-start";
  private const string UpdatedMarkerExtension = ".updated";

  private static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);
  private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
  private static string? _JustUpdatedTo;

  private readonly AppUpdateContext _Context;
  private readonly SemaphoreSlim _Busy = new(1, 1);
  private FeedEntry? _Available;
  private bool? _CanSelfUpdate;

  public AppUpdater(AppUpdateContext context)
  {
    _Context = context;
    if (_JustUpdatedTo != null)
      LastOutcome = AppUpdateOutcome.Updated;
    // A version that a check recorded before this installation reached it is offered no more.
    if (_Context.Settings?.Invoke() is { } settings && Version.TryParse(settings.UpdateAvailableVersion, out var recorded)
      && Normalize(recorded) <= Normalize(InstalledVersion))
    {
      settings.UpdateAvailableVersion = null;
      _Context.PersistSettings?.Invoke();
    }
  }

  /// <summary>
  /// Raised (on the thread that ran the check) whenever State changes.
  /// </summary>
  public event EventHandler? StateChanged;

  public Uri FeedBaseUri => _Context.FeedBaseUri;

  public AppUpdateState State { get; private set; } = AppUpdateState.Unknown;

  public AppUpdateOutcome LastOutcome { get; private set; } = AppUpdateOutcome.None;

  public Exception? LastError { get; private set; }

  public Version? InstalledVersion => _Context.InstalledVersion;

  public Version? AvailableVersion { get; private set; }

  private string? InstallDirectory => Path.GetDirectoryName(_Context.ExecutablePath);

  /// <summary>
  /// The installation can exchange itself when its folder is writable for this process.
  /// </summary>
  public bool CanSelfUpdate => _CanSelfUpdate ??= IsWritable(InstallDirectory);

  public bool CanApplyAvailableUpdate =>
    State == AppUpdateState.UpdateAvailable && _Available != null && CanSelfUpdate && !string.IsNullOrEmpty(_Context.StagingDirectory);

  private bool Suppressed => _Context.UpdatesSuppressed?.Invoke() == true;

  /// <summary>
  /// The background check: at most once a day, and never while updates are suppressed or the
  /// settings turn update checks off.
  /// </summary>
  public Task CheckIfDueAsync()
  {
    var settings = _Context.Settings?.Invoke();
    if (Suppressed || settings?.UpdateCheckEnabled == false)
      return Task.CompletedTask;
    if (settings?.LastUpdateCheckUtc is { } last && DateTime.UtcNow - last < CheckInterval)
      return Task.CompletedTask;
    return CheckNowAsync();
  }

  /// <summary>
  /// Looks up the feed now. Ends in UpToDate, UpdateAvailable or UpdateFailed (the error kept in
  /// LastError); a successful check is recorded in the settings.
  /// </summary>
  public async Task CheckNowAsync()
  {
    if (Suppressed)
      return;
    await _Busy.WaitAsync().ConfigureAwait(false);
    try
    {
      SetState(AppUpdateState.Checking);
      var entry = await ReadFeedAsync().ConfigureAwait(false);
      var newer = entry.ParsedVersion > Normalize(InstalledVersion);
      _Available = newer ? entry : null;
      AvailableVersion = newer ? entry.ParsedVersion : null;
      LastError = null;
      LastOutcome = newer ? AppUpdateOutcome.UpdateAvailable : AppUpdateOutcome.UpToDate;
      if (_Context.Settings?.Invoke() is { } settings)
      {
        settings.LastUpdateCheckUtc = DateTime.UtcNow;
        settings.UpdateAvailableVersion = AvailableVersion?.ToString();
        _Context.PersistSettings?.Invoke();
      }
      Log?.Info("Update check: installed {0}, feed {1}.", InstalledVersion, entry.Version);
      SetState(newer ? AppUpdateState.UpdateAvailable : AppUpdateState.UpToDate);
    }
    catch (Exception ex)
    {
      Fail(ex);
    }
    finally
    {
      _Busy.Release();
    }
  }

  /// <summary>
  /// Downloads and checks the available update, unpacks it into the staging folder and starts the
  /// new copy in updater mode. True when the program should now exit so that the new copy can
  /// replace it.
  /// </summary>
  public async Task<bool> ApplyAvailableUpdateAsync()
  {
    if (!CanApplyAvailableUpdate || Suppressed)
      return false;
    await _Busy.WaitAsync().ConfigureAwait(false);
    try
    {
      var entry = _Available!;
      SetState(AppUpdateState.Installing);
      var versionFolder = Path.Combine(_Context.StagingDirectory!, entry.ParsedVersion.ToString());
      if (Directory.Exists(versionFolder))
        Directory.Delete(versionFolder, true);
      var filesFolder = Path.Combine(versionFolder, "files");
      Directory.CreateDirectory(filesFolder);

      var package = Path.Combine(versionFolder, "package.zip");
      var packageUri = new Uri(FeedDocumentUri, entry.PackageUrl);
      await using (var download = await Http.GetStreamAsync(packageUri).ConfigureAwait(false))
      await using (var file = File.Create(package))
        await download.CopyToAsync(file).ConfigureAwait(false);

      string hash;
      await using (var file = File.OpenRead(package))
        hash = Convert.ToHexString(await SHA256.HashDataAsync(file).ConfigureAwait(false));
      if (!hash.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
      {
        File.Delete(package);
        throw new InvalidDataException($"The update package {packageUri} does not match its SHA-256 ({hash}, expected {entry.Sha256}).");
      }
      ZipFile.ExtractToDirectory(package, filesFolder, true);

      var executableName = Path.GetFileName(_Context.ExecutablePath!);
      var start = new ProcessStartInfo(Path.Combine(filesFolder, executableName)) { UseShellExecute = false, WorkingDirectory = filesFolder };
      foreach (var arg in UpdaterArguments(InstallDirectory!, filesFolder, Environment.ProcessId, executableName))
        start.ArgumentList.Add(arg);
      Process.Start(start)?.Dispose();

      Log?.Info("Update {0} staged in '{1}'; handing over to the updater.", entry.Version, filesFolder);
      return true;
    }
    catch (Exception ex)
    {
      Fail(ex);
      return false;
    }
    finally
    {
      _Busy.Release();
    }
  }

  /// <summary>
  /// Opens the product's download page, where an installation that cannot exchange itself gets
  /// the new version.
  /// </summary>
  public void OpenDownloadPage() => GoID.Open(GoID.Page.CheckForUpdate);

  internal static string[] UpdaterArguments(string installDirectory, string sourceDirectory, int processId, string executableName) =>
    [SwitchInstall, installDirectory, SwitchSource, sourceDirectory, SwitchPid, processId.ToString(), SwitchStart, executableName];

  /// <summary>
  /// Runs the update when the command line is exactly the updater's: waits for the old process to
  /// end, copies the new files over the installation, marks the update as done, starts the
  /// updated program and returns true. Any other command line gives false and does nothing.
  /// </summary>
  public static bool TryRunAsUpdater(string[] args)
  {
    if (args.Length != 8 || args[0] != SwitchInstall || args[2] != SwitchSource || args[4] != SwitchPid || args[6] != SwitchStart
        || !int.TryParse(args[5], out var processId) || args[7] != Path.GetFileName(args[7]))
      return false;

    string installDirectory = args[1], sourceDirectory = args[3], executableName = args[7];
    try
    {
      WaitForExit(processId);
      CopyFolder(sourceDirectory, installDirectory);
      // The marker goes into the version folder above the files; CleanUpAfterStart finds it there.
      var versionFolder = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourceDirectory)))!;
      File.WriteAllText(Path.Combine(versionFolder, "done" + UpdatedMarkerExtension), Path.GetFileName(versionFolder));
    }
    catch (Exception ex)
    {
      // The old installation is started again as it is.
      Log?.Error("Applying the update to '{0}' failed: {1}", installDirectory, ex);
    }
    Process.Start(new ProcessStartInfo(Path.Combine(installDirectory, executableName)) { UseShellExecute = false, WorkingDirectory = installDirectory })?.Dispose();
    return true;
  }

  /// <summary>
  /// Removes what a finished update left in the staging folder; the program's first updater of
  /// this run then reports the outcome Updated. Staged updates that never ran stay.
  /// </summary>
  public static void CleanUpAfterStart(Guid productId, string stagingDirectory)
  {
    if (!Directory.Exists(stagingDirectory))
      return;
    foreach (var versionFolder in Directory.GetDirectories(stagingDirectory))
    {
      var marker = Path.Combine(versionFolder, "done" + UpdatedMarkerExtension);
      if (!File.Exists(marker))
        continue;
      try
      {
        _JustUpdatedTo = File.ReadAllText(marker);
        Directory.Delete(versionFolder, true);
        Log?.Info("Update of {0} to {1} finished; staging folder removed.", productId, _JustUpdatedTo);
      }
      catch (Exception ex)
      {
        // The updater may still be ending: the next start removes it.
        Log?.Info("Staging folder '{0}' not removed yet: {1}", versionFolder, ex.Message);
      }
    }
  }

  private Uri FeedDocumentUri
  {
    get
    {
      var baseUri = _Context.FeedBaseUri.AbsoluteUri.EndsWith('/') ? _Context.FeedBaseUri : new Uri(_Context.FeedBaseUri.AbsoluteUri + "/");
      return new Uri(baseUri, $"{_Context.ProductId:D}.json");
    }
  }

  private async Task<FeedEntry> ReadFeedAsync()
  {
    var json = await Http.GetStringAsync(FeedDocumentUri).ConfigureAwait(false);
    var entry = JsonSerializer.Deserialize<FeedEntry>(json) ?? throw new InvalidDataException("The update feed is empty.");
    if (entry.ProductId != _Context.ProductId)
      throw new InvalidDataException($"The update feed names product {entry.ProductId}, not {_Context.ProductId}.");
    if (!Version.TryParse(entry.Version, out var version) || string.IsNullOrEmpty(entry.PackageUrl) || entry.Sha256?.Length != 64)
      throw new InvalidDataException("The update feed lacks a valid version, package URL or SHA-256.");
    entry.ParsedVersion = Normalize(version)!;
    return entry;
  }

  private void Fail(Exception ex)
  {
    LastError = ex;
    LastOutcome = AppUpdateOutcome.UpdateFailed;
    Log?.Error("Update failed: {0}", ex);
    SetState(AppUpdateState.UpdateFailed);
  }

  private void SetState(AppUpdateState state)
  {
    State = state;
    StateChanged?.Invoke(this, EventArgs.Empty);
  }

  /// <summary>
  /// Major.Minor.Build, missing parts as 0, so "1.2" and "1.2.0.0" compare equal.
  /// </summary>
  private static Version? Normalize(Version? version) =>
    version == null ? null : new Version(version.Major, version.Minor, Math.Max(version.Build, 0));

  private static bool IsWritable(string? folder)
  {
    if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
      return false;
    try
    {
      var probe = Path.Combine(folder, $".write-test-{Guid.NewGuid():N}");
      File.WriteAllText(probe, string.Empty);
      File.Delete(probe);
      return true;
    }
    catch (Exception)
    {
      return false;
    }
  }

  private static void WaitForExit(int processId)
  {
    try
    {
      using var process = Process.GetProcessById(processId);
      process.WaitForExit(TimeSpan.FromMinutes(2));
    }
    catch (ArgumentException)
    {
      // Already gone.
    }
  }

  /// <summary>
  /// Copies the folder's tree over the target; a file still held by the ending program is tried
  /// again for a while.
  /// </summary>
  private static void CopyFolder(string source, string target)
  {
    foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
    {
      var destination = Path.Combine(target, Path.GetRelativePath(source, file));
      Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
      for (var attempt = 1; ; attempt++)
      {
        try
        {
          File.Copy(file, destination, true);
          break;
        }
        catch (IOException) when (attempt < 20)
        {
          Thread.Sleep(500);
        }
      }
    }
  }

  private sealed class FeedEntry
  {
    [JsonPropertyName("productId")] public Guid ProductId { get; set; }
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("packageUrl")] public string? PackageUrl { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    [JsonIgnore] public Version ParsedVersion { get; set; } = new();
  }
}
