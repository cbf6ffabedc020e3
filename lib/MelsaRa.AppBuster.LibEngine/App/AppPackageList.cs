using MelsaRa.AppBuster.LibEngine.MSI;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.AppBuster.LibEngine.App;

/// <summary>
/// The apps of the PC: Windows apps, desktop programs and their leftovers, one AppPackage each.
/// </summary>
public class AppPackageList : List<AppPackage>
{
  /// <summary>
  /// Scans the PC into this list (on Windows; elsewhere the list stays empty). Reports
  /// (percent, false) while it runs and hands a snapshot of the list to
  /// <paramref name="packageStreamProgress"/> after each part; apps whose fingerprint
  /// <paramref name="knownInstalledApps"/> lacks are marked as new or changed.
  /// </summary>
  public void Init(string? userSID, IProgress<(int, bool)>? progress, List<string>? knownInstalledApps, IProgress<IReadOnlyList<AppPackage>>? packageStreamProgress)
  {
    Clear();
    progress?.Report((0, false));
    if (OperatingSystem.IsWindows())
    {
      var installedFamilies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      RunPart("Windows apps", () => AddRange(WindowsAppScanner.Scan(userSID, installedFamilies)));
      progress?.Report((60, false));
      packageStreamProgress?.Report(this.ToList());

      RunPart("desktop programs", () => AddRange(ProductBuilder.ReadUninstallEntries()
        .Select(p => AppPackage.FromDesktopProduct(p, WindowsAppScanner.IsProgramPresent(p)))));
      progress?.Report((85, false));
      packageStreamProgress?.Report(this.ToList());

      RunPart("orphaned apps", () => AddRange(WindowsAppScanner.ScanOrphanedProfiles(userSID, installedFamilies)));
    }
    MarkNewOrChanged(knownInstalledApps);
    progress?.Report((100, false));
    packageStreamProgress?.Report(this.ToList());
  }

  private static void RunPart(string part, Action scan)
  {
    try
    {
      scan();
    }
    catch (Exception ex)
    {
      // One part that fails leaves the others.
      Log?.Error("Scanning the {0} failed: {1}", part, ex);
    }
  }

  /// <summary>
  /// The baseline that the settings keep: one fingerprint per app.
  /// </summary>
  public List<string> GetFingerPrintsOfApps() => this.Select(p => p.FingerPrint).Distinct().ToList();

  /// <summary>
  /// True when the baseline was written by an earlier version (entries without identity and
  /// version).
  /// </summary>
  public static bool BaselineNeedsUpgrade(List<string> installedApplications) =>
    installedApplications.Any(a => !a.StartsWith(AppPackage.FingerPrintPrefix, StringComparison.Ordinal));

  /// <summary>
  /// The baseline in today's form: the apps it knew (by fingerprint, or by the name an earlier
  /// version stored) get their fingerprint; apps it did not know stay new.
  /// </summary>
  public List<string> UpgradeBaseline(List<string> installedApplications)
  {
    var known = new HashSet<string>(installedApplications, StringComparer.Ordinal);
    return this.Where(p => IsKnown(p, known)).Select(p => p.FingerPrint).Distinct().ToList();
  }

  /// <summary>
  /// The user has seen the new apps: none is new any longer.
  /// </summary>
  public void ResetNewOrChangedApplications()
  {
    foreach (var package in this)
      package.IsNewOrChanged = false;
  }

  internal void MarkNewOrChanged(List<string>? knownInstalledApps)
  {
    // No baseline yet: the first run takes everything as known.
    if (knownInstalledApps == null || knownInstalledApps.Count == 0)
      return;
    var known = new HashSet<string>(knownInstalledApps, StringComparer.Ordinal);
    foreach (var package in this)
      package.IsNewOrChanged = !IsKnown(package, known);
  }

  private static bool IsKnown(AppPackage package, HashSet<string> known) =>
    known.Contains(package.FingerPrint)
    || known.Contains(package.ScanIdentity)
    || (package.Fullname != null && known.Contains(package.Fullname));
}
