namespace MelsaRa.AppBuster.LibEngine.App;

/// <summary>
/// The kind of an entry. A scanned app carries exactly one of the ten kinds; the other names are
/// aliases that parts of the program use for the same kinds.
/// </summary>
[Flags]
public enum ComponentType
{
  None = 0,
  /// <summary>A Windows app (package) that is not part of Windows, Store-signed or not.</summary>
  WindowsApp = 1 << 0,
  /// <summary>A desktop program from the Uninstall keys.</summary>
  DesktopApp = 1 << 1,
  StoreApp = 1 << 2,
  SystemComponent = 1 << 3,
  FrameworkComponent = 1 << 4,
  /// <summary>Updates and hotfixes: Uninstall entries marked as system component or with a parent.</summary>
  HiddenApp = 1 << 5,
  /// <summary>An AppContainer profile whose package is gone.</summary>
  OrphanedApp = 1 << 6,
  /// <summary>An Uninstall entry whose program is gone.</summary>
  OrphanedDesktopApp = 1 << 7,
  /// <summary>A package whose status is not OK, or an Uninstall entry without uninstaller.</summary>
  DefectApp = 1 << 8,
  /// <summary>A package that is staged on the machine but installed for no user.</summary>
  StagedRemnant = 1 << 9,

  AppX = WindowsApp,
  Desktop = DesktopApp,
  System = SystemComponent,
  SystemApp = SystemComponent,
  Framework = FrameworkComponent,
  FmkApp = FrameworkComponent,
  Hidden = HiddenApp,
  UpdateOrHotfix = HiddenApp,
  Defect = DefectApp,
  Orphaned = OrphanedApp,
  OrphanedMachineLevel = OrphanedDesktopApp,
  StagedRemnantApp = StagedRemnant,
  /// <summary>Staged on the device for no user: a leftover that the Orphaned view lists.</summary>
  OrphanedDevice = StagedRemnant,

  All = (1 << 10) - 1,
}

[Flags]
public enum RecommendationType
{
  None = 0,
  Remove = 1,
  Optional = 2,

  Recommended_Removal = Remove,
}

/// <summary>
/// Why an app has its recommendation; the program's resources hold the text of each as
/// "RecommendationReason_&lt;member&gt;".
/// </summary>
public enum RecommendationReason
{
  None,
  NoKnownReason,
  DesktopProgram,
  DeveloperTool,
  Discontinued,
  EverydayApp,
  Extra,
  Framework,
  Manufacturer,
  ManufacturerExtra,
  MediaExtension,
  OnlineService,
  Promotion,
  SharedComponent,
  SystemComponent,
  Telemetry,
}

public enum PackagePlatform
{
  Unknown,
  X86,
  X64,
  Arm,
  Arm64,
  Neutral,
}

public enum OrphanedAppConfidence
{
  Unknown,
  Low,
  Medium,
  High,
}

/// <summary>
/// A step of a remove or install action, for the progress display.
/// </summary>
public class AppActionProgress(int? percent, string? statusText)
{
  public int? Percent { get; } = percent;
  public string? StatusText { get; } = statusText;
}
