using System.Windows.Media.Imaging;
using MelsaRa.AppBuster.LibEngine.MSI;
using MelsaRa.AppBuster.LibEngine.Support;

namespace MelsaRa.AppBuster.LibEngine.App;

/// <summary>
/// One app of the scan: a Windows app (package), a desktop program (Uninstall entry) or a
/// leftover of either. The scan reads the Windows APIs into plain facts; the rules that make an
/// AppPackage of them (kind, recommendation, orphan classification, fingerprint) run on those
/// facts only.
/// </summary>
public partial class AppPackage
{
  public string? Fullname { get; private init; }
  public string? DisplayName { get; private init; }
  public string? FamilyName { get; private init; }
  public string? Publisher { get; private init; }
  public string? VersionText { get; private init; }
  public Version? Version { get; private init; }
  public string? InstalledLocation { get; private init; }
  public DateTime? InstalledDate { get; private init; }
  public DateTime? LastUsedDate { get; private init; }

  /// <summary>
  /// Stays the same for an app from one scan to the next: the package family, the Uninstall key
  /// or the AppContainer profile.
  /// </summary>
  public string ScanIdentity { get; private init; } = string.Empty;

  /// <summary>
  /// Exactly one kind per app (see ComponentType).
  /// </summary>
  public ComponentType ComponentType { get; private init; }
  public RecommendationType Recommendation { get; private init; }
  public RecommendationReason RecommendationReason { get; private init; }
  public bool HasNoRecommendation => Recommendation == RecommendationType.None;
  public OrphanedAppInfo? OrphanedClassification { get; private init; }

  /// <summary>
  /// Has a package identity: installed, provisioned, system or framework packages.
  /// </summary>
  public bool IsWindowsApp { get; private init; }
  /// <summary>
  /// Comes from an Uninstall key.
  /// </summary>
  public bool IsDesktopApp { get; private init; }
  public bool IsStagedRemnant => ComponentType == ComponentType.StagedRemnant;
  /// <summary>
  /// Installed for the user, but Windows reports its package as damaged.
  /// </summary>
  public bool IsBrokenInstalledApp { get; private init; }
  /// <summary>
  /// Provisioned on the machine but not installed for the user: Install registers it.
  /// </summary>
  public bool IsAvailableForInstall { get; private init; }
  public bool IsNewOrChanged { get; internal set; }
  /// <summary>
  /// True for the user, false for the machine (or another user); null while unknown.
  /// </summary>
  public bool? IsInstalledForCurrentUser { get; set; }

  /// <summary>
  /// As the program reads it: true when the app can NOT be removed (Windows marks the package as
  /// non-removable, or the Uninstall entry forbids removal).
  /// </summary>
  public bool IsUninstallable { get; private init; }
  public bool IsModifiable { get; private init; }
  public bool AppListEntry { get; private init; } = true;

  public List<Windows.ApplicationModel.Package>? Packages { get; private init; }
  public List<PackagePlatform> PackagePlatforms { get; private init; } = [];
  public List<string>? PackageUsers { get; private init; }
  public int InteractiveUserCount { get; private init; }
  public List<ProductBuilder.ProductProperties>? ProductProperties { get; private init; }

  public long FileSizeApp { get; set; }
  public long FileSizeData { get; set; }

  /// <summary>
  /// The tile colour of the package's manifest (#RRGGBB or #AARRGGBB); null when transparent.
  /// </summary>
  public string? AppIconBackgroundColor { get; private init; }

  private string? _LogoPath, _UnplatedLogoPath, _LightUnplatedLogoPath, _DataFolder;
  private BitmapImage? _Logo, _UnplatedLogo, _LightUnplatedLogo;

  public BitmapImage? LogoBitmap => _Logo ??= LoadBitmap(_LogoPath);
  public BitmapImage? UnplatedLogoBitmap => _UnplatedLogo ??= LoadBitmap(_UnplatedLogoPath);
  public BitmapImage? LightUnplatedLogoBitmap => _LightUnplatedLogo ??= LoadBitmap(_LightUnplatedLogoPath);

  /// <summary>
  /// The sizes of the program folder and (Windows apps) of the package's data folder.
  /// </summary>
  public void GetAllFileSizes()
  {
    FileSizeApp = FileSizeCache.GetFolderSize(InstalledLocation, VersionText);
    FileSizeData = FileSizeCache.GetFolderSize(_DataFolder);
  }

  /// <summary>
  /// Identity and version: an app whose fingerprint the baseline lacks is new or changed.
  /// </summary>
  public string FingerPrint => $"{FingerPrintPrefix}{ScanIdentity}|{VersionText}";

  internal const string FingerPrintPrefix = "2:";

  private static BitmapImage? LoadBitmap(string? path)
  {
    if (string.IsNullOrEmpty(path) || !File.Exists(path))
      return null;
    var bitmap = new BitmapImage();
    bitmap.BeginInit();
    bitmap.CacheOption = BitmapCacheOption.OnLoad;
    bitmap.UriSource = new Uri(path);
    bitmap.EndInit();
    bitmap.Freeze();
    return bitmap;
  }

  /// <summary>
  /// A Windows app from what PackageManager reported of it.
  /// </summary>
  internal static AppPackage FromWindowsPackage(WindowsPackageFacts facts, List<Windows.ApplicationModel.Package>? packages = null)
  {
    var kind = facts switch
    {
      { InstalledForUser: false, Users.Count: 0, Provisioned: false } => ComponentType.StagedRemnant,
      { StatusOk: false } => ComponentType.DefectApp,
      { IsFramework: true } => ComponentType.FrameworkComponent,
      { IsSystem: true } => ComponentType.SystemComponent,
      _ => ComponentType.WindowsApp,
    };
    var (recommendation, reason) = Recommendations.Find(facts.FamilyName, facts.Publisher);
    return new AppPackage
    {
      Fullname = facts.FullName,
      DisplayName = string.IsNullOrEmpty(facts.DisplayName) ? facts.Name : facts.DisplayName,
      FamilyName = facts.FamilyName,
      Publisher = facts.Publisher,
      Version = facts.Version,
      VersionText = facts.Version?.ToString(),
      InstalledLocation = facts.InstalledLocation,
      InstalledDate = facts.InstalledDate,
      LastUsedDate = facts.LastUsedDate,
      ScanIdentity = "appx:" + facts.FamilyName,
      ComponentType = kind,
      Recommendation = recommendation,
      RecommendationReason = reason,
      IsWindowsApp = kind != ComponentType.StagedRemnant,
      IsBrokenInstalledApp = !facts.StatusOk && facts.InstalledForUser,
      IsAvailableForInstall = facts.Provisioned && !facts.InstalledForUser,
      IsInstalledForCurrentUser = facts.InstalledForUser,
      IsUninstallable = facts.NonRemovable,
      AppListEntry = facts.AppListEntry,
      Packages = packages,
      PackagePlatforms = facts.Platforms,
      PackageUsers = facts.Users,
      InteractiveUserCount = facts.InteractiveUserCount,
      AppIconBackgroundColor = facts.BackgroundColor,
      _LogoPath = facts.LogoPath,
      _UnplatedLogoPath = facts.UnplatedLogoPath,
      _LightUnplatedLogoPath = facts.LightUnplatedLogoPath,
      _DataFolder = facts.DataFolder,
    };
  }

  /// <summary>
  /// A desktop program from its Uninstall entry; <paramref name="programPresent"/> tells whether
  /// its folder or uninstaller is still on the disk.
  /// </summary>
  internal static AppPackage FromDesktopProduct(ProductBuilder.ProductProperties product, bool programPresent)
  {
    var kind = product switch
    {
      { SystemComponent: true } or { ParentKeyName.Length: > 0 } => ComponentType.HiddenApp,
      _ when !programPresent => ComponentType.OrphanedDesktopApp,
      { UninstallString: null or "" } => ComponentType.DefectApp,
      _ => ComponentType.DesktopApp,
    };
    var (recommendation, reason) = Recommendations.Find(product.DisplayName, product.Publisher);
    return new AppPackage
    {
      Fullname = product.SourceKeyPath,
      DisplayName = product.DisplayName,
      Publisher = product.Publisher,
      VersionText = product.DisplayVersion,
      Version = Version.TryParse(product.DisplayVersion, out var version) ? version : null,
      InstalledLocation = product.InstallLocation,
      InstalledDate = product.InstallDate,
      ScanIdentity = "reg:" + product.SourceKeyPath,
      ComponentType = kind,
      Recommendation = recommendation,
      RecommendationReason = reason,
      IsDesktopApp = true,
      // A program of the machine is installed for the user too; only a leftover is not.
      IsInstalledForCurrentUser = kind != ComponentType.OrphanedDesktopApp,
      IsUninstallable = product.NoRemove && kind == ComponentType.DesktopApp,
      IsModifiable = !product.NoModify && !string.IsNullOrEmpty(product.ModifyPath) && kind == ComponentType.DesktopApp,
      ProductProperties = [product],
    };
  }

  /// <summary>
  /// An AppContainer profile of the user whose package is gone.
  /// </summary>
  internal static AppPackage FromOrphanedProfile(string moniker, string? displayName, string? profileFolder, string? registryKeyPath)
  {
    var classification = OrphanedAppInfo.Classify(moniker);
    return new AppPackage
    {
      Fullname = moniker,
      DisplayName = string.IsNullOrEmpty(displayName) || displayName.StartsWith('@') ? moniker : displayName,
      InstalledLocation = profileFolder,
      ScanIdentity = "orphan:" + moniker,
      ComponentType = ComponentType.OrphanedApp,
      OrphanedClassification = classification,
      _OrphanRegistryKey = registryKeyPath,
    };
  }

  private string? _OrphanRegistryKey;
}

/// <summary>
/// What the scan read of one package (and of its other users' installations) through
/// PackageManager and the package manifest.
/// </summary>
internal sealed record WindowsPackageFacts
{
  public string Name { get; init; } = string.Empty;
  public string FullName { get; init; } = string.Empty;
  public string FamilyName { get; init; } = string.Empty;
  public string? DisplayName { get; init; }
  public string? Publisher { get; init; }
  public Version? Version { get; init; }
  public List<PackagePlatform> Platforms { get; init; } = [];
  public string? InstalledLocation { get; init; }
  public DateTime? InstalledDate { get; init; }
  public DateTime? LastUsedDate { get; init; }
  public bool IsFramework { get; init; }
  /// <summary>Signed as part of Windows.</summary>
  public bool IsSystem { get; init; }
  /// <summary>Signed by the Microsoft Store.</summary>
  public bool IsStore { get; init; }
  public bool NonRemovable { get; init; }
  public bool InstalledForUser { get; init; }
  public bool Provisioned { get; init; }
  public bool StatusOk { get; init; } = true;
  public List<string> Users { get; init; } = [];
  public int InteractiveUserCount { get; init; }
  public bool AppListEntry { get; init; } = true;
  public string? BackgroundColor { get; init; }
  public string? LogoPath { get; init; }
  public string? UnplatedLogoPath { get; init; }
  public string? LightUnplatedLogoPath { get; init; }
  public string? DataFolder { get; init; }
}
