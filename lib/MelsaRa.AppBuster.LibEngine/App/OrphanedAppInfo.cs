namespace MelsaRa.AppBuster.LibEngine.App;

/// <summary>
/// What an orphaned AppContainer profile most likely belonged to. ResourceKeyPrefix names the
/// program's resources that describe it ("&lt;prefix&gt;_FriendlyName", "_Description" …).
/// </summary>
public class OrphanedAppInfo(string resourceKeyPrefix, OrphanedAppConfidence confidence, string? originalIdentifier)
{
  public const string DefaultPrefix = "Orphaned_Default";

  public string? ResourceKeyPrefix { get; } = resourceKeyPrefix;
  public OrphanedAppConfidence Confidence { get; } = confidence;
  public string? OriginalIdentifier { get; } = originalIdentifier;

  // Most specific first: the Chromium flavours before the plain sandbox.
  private static readonly (string Pattern, string Prefix, OrphanedAppConfidence Confidence)[] Rules =
  [
    ("cr.sb.odm", "Orphaned_ChromiumSandboxODM", OrphanedAppConfidence.High),
    ("cr.sb.prn", "Orphaned_ChromiumSandboxPRN", OrphanedAppConfidence.High),
    ("cr.sb.xrf", "Orphaned_ChromiumSandboxXRF", OrphanedAppConfidence.High),
    ("cr.sb.", "Orphaned_ChromiumSandbox", OrphanedAppConfidence.High),
    ("myanalytics", "Orphaned_MyAnalyticsAddin", OrphanedAppConfidence.Medium),
    ("vivainsights", "Orphaned_VivaInsightsAddin", OrphanedAppConfidence.Medium),
    ("activesync", "Orphaned_ActiveSync", OrphanedAppConfidence.Medium),
    ("acrobat", "Orphaned_AdobeAcrobatReaderDC", OrphanedAppConfidence.Medium),
    ("acrord", "Orphaned_AdobeAcrobatReaderDC", OrphanedAppConfidence.Medium),
    ("iecompat", "Orphaned_WindowsIECompat", OrphanedAppConfidence.Medium),
    ("windows_ie_ac_", "Orphaned_WindowsIECompat", OrphanedAppConfidence.High),
    ("internetexplorer", "Orphaned_WindowsIECompat", OrphanedAppConfidence.Low),
  ];

  /// <summary>
  /// Classifies a profile by its moniker (the Chromium sandboxes by their prefix, the others by a
  /// name they contain); an unknown one gets the default texts and confidence Unknown.
  /// </summary>
  public static OrphanedAppInfo Classify(string moniker)
  {
    foreach (var (pattern, prefix, confidence) in Rules)
    {
      var hit = pattern.StartsWith("cr.sb.", StringComparison.Ordinal)
        ? moniker.StartsWith(pattern, StringComparison.OrdinalIgnoreCase)
        : moniker.Contains(pattern, StringComparison.OrdinalIgnoreCase);
      if (hit)
        return new OrphanedAppInfo(prefix, confidence, moniker);
    }
    return new OrphanedAppInfo(DefaultPrefix, OrphanedAppConfidence.Unknown, moniker);
  }
}
