using System.Diagnostics;
using System.Text;
using MelsaRa.AppBuster.LibEngine.Winget;

namespace MelsaRa.AppBuster.LibEngine.App;

/// <summary>
/// winget on this PC: whether it is there, the upgrades it offers, and which app each belongs to.
/// </summary>
public static class WingetManager
{
  private static List<WingetUpgrade>? _Upgrades;
  private static readonly object CacheLock = new();

  /// <summary>
  /// The winget command is on the PATH.
  /// </summary>
  public static bool IsWingetAvailable => FindWinget() != null;

  /// <summary>
  /// winget's upgrade list, read once and kept until ResetUpgradeCache; empty when winget is not
  /// there or fails.
  /// </summary>
  public static List<WingetUpgrade> GetAvailableUpgradesCached(CancellationToken cancellationToken)
  {
    lock (CacheLock)
    {
      if (_Upgrades != null)
        return _Upgrades;
    }
    var lines = new List<string>();
    var (exitCode, _) = Run(["upgrade", "--accept-source-agreements", "--disable-interactivity"], lines.Add, cancellationToken);
    var upgrades = exitCode == 0 ? ParseUpgradeTable(lines) : [];
    lock (CacheLock)
      _Upgrades = upgrades;
    return upgrades;
  }

  public static void ResetUpgradeCache()
  {
    lock (CacheLock)
      _Upgrades = null;
  }

  /// <summary>
  /// The upgrade whose name is the app's display name (or, cut short by winget with "…", its
  /// start) and whose installed version is the app's; an id already in
  /// <paramref name="matchedWingetIds"/> is never handed out again.
  /// </summary>
  public static WingetUpgrade? FindMatchingUpgrade(string? displayName, string? versionText, List<WingetUpgrade> upgrades, HashSet<string> matchedWingetIds)
  {
    if (string.IsNullOrWhiteSpace(displayName) || string.IsNullOrWhiteSpace(versionText))
      return null;
    return upgrades.FirstOrDefault(u =>
      !matchedWingetIds.Contains(u.Id) && NameMatches(u.Name, displayName) && VersionMatches(u.InstalledVersion, versionText));
  }

  private static bool NameMatches(string wingetName, string displayName)
  {
    if (string.Equals(wingetName, displayName.Trim(), StringComparison.OrdinalIgnoreCase))
      return true;
    return wingetName.EndsWith('…') && wingetName.Length > 1
      && displayName.StartsWith(wingetName[..^1], StringComparison.OrdinalIgnoreCase);
  }

  private static bool VersionMatches(string? wingetVersion, string versionText)
  {
    if (string.IsNullOrEmpty(wingetVersion))
      return false;
    if (string.Equals(wingetVersion, versionText.Trim(), StringComparison.OrdinalIgnoreCase))
      return true;
    return Version.TryParse(wingetVersion, out var a) && Version.TryParse(versionText, out var b) && Normalize(a) == Normalize(b);
  }

  private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

  /// <summary>
  /// The rows of winget's tables: each table is a header line (Name, Id, Version, Available …)
  /// over a line of dashes, its columns found by where the header's words start.
  /// </summary>
  internal static List<WingetUpgrade> ParseUpgradeTable(IReadOnlyList<string> lines)
  {
    var upgrades = new List<WingetUpgrade>();
    for (var i = 1; i < lines.Count; i++)
    {
      if (lines[i].Trim().Length < 10 || lines[i].Trim().Trim('-').Length != 0)
        continue;
      // winget draws a spinner before the header with carriage returns.
      var header = lines[i - 1][(lines[i - 1].LastIndexOf('\r') + 1)..];
      var starts = new List<int>();
      for (var c = 0; c < header.Length; c++)
        if (header[c] != ' ' && (c == 0 || header[c - 1] == ' '))
          starts.Add(c);
      if (starts.Count < 4)
        continue;
      for (i++; i < lines.Count && lines[i].Length > starts[3]; i++)
      {
        var row = lines[i];
        string Column(int n) => row[Math.Min(starts[n], row.Length)..(n + 1 < starts.Count ? Math.Min(starts[n + 1], row.Length) : row.Length)].Trim();
        var id = Column(1);
        if (id.Length > 0)
          upgrades.Add(new WingetUpgrade(Column(0), id, Column(2), Column(3)));
      }
    }
    return upgrades;
  }

  /// <summary>
  /// Runs winget with the arguments, each output line to <paramref name="onLine"/>; the exit code
  /// (-1 when winget is not there) and what it wrote to its error stream.
  /// </summary>
  internal static (int ExitCode, string Error) Run(string[] arguments, Action<string> onLine, CancellationToken cancellationToken)
  {
    var winget = FindWinget();
    if (winget == null)
      return (-1, "winget is not available.");
    var start = new ProcessStartInfo(winget)
    {
      RedirectStandardOutput = true,
      RedirectStandardError = true,
      UseShellExecute = false,
      CreateNoWindow = true,
      StandardOutputEncoding = Encoding.UTF8,
    };
    foreach (var argument in arguments)
      start.ArgumentList.Add(argument);
    using var process = Process.Start(start)!;
    var error = process.StandardError.ReadToEndAsync(cancellationToken);
    using (cancellationToken.Register(() => { try { process.Kill(true); } catch (Exception) { } }))
    {
      while (process.StandardOutput.ReadLine() is { } line)
        onLine(line);
      process.WaitForExit();
    }
    cancellationToken.ThrowIfCancellationRequested();
    return (process.ExitCode, error.GetAwaiter().GetResult());
  }

  private static string? FindWinget()
  {
    var names = OperatingSystem.IsWindows() ? new[] { "winget.exe" } : ["winget"];
    var folders = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
    if (OperatingSystem.IsWindows())
      folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps"));
    return folders.SelectMany(f => names.Select(n => Path.Combine(f, n))).FirstOrDefault(File.Exists);
  }
}
