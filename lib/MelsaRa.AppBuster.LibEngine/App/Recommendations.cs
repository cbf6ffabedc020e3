/*
 * Looks up a recommendation and its reason in two fixed tables. Find first searches the
 * package-name table for the longest matching prefix. It reaches the publisher table only when no
 * name prefix matches, and takes the first publisher row in written order. Both lookups ignore
 * case. A row found in either table ends the search, even when its type is None.
 */
namespace MelsaRa.AppBuster.LibEngine.App;

/// <summary>
/// The built-in table of known apps: a package family name (its name part before the
/// publisher hash, matched as a prefix) or a publisher gives the recommendation and its reason.
/// Apps not in the table have none.
/// </summary>
internal static class Recommendations
{
  /// <summary>
  /// Rows may overlap: "Microsoft.Windows." also prefixes "Microsoft.Windows.Photos" and
  /// "Microsoft.Windows.DevHome". Find settles that by prefix length, not by row order, so a new
  /// row can go anywhere. A row with type None still counts as a match, and its reason keeps the
  /// publisher table from being consulted.
  /// </summary>
  private static readonly (string NamePrefix, RecommendationType Type, RecommendationReason Reason)[] ByPackageName =
  [
    // Promotions that come with Windows.
    ("king.com.", RecommendationType.Remove, RecommendationReason.Promotion),
    ("Disney.", RecommendationType.Remove, RecommendationReason.Promotion),
    ("SpotifyAB.", RecommendationType.Optional, RecommendationReason.Promotion),
    ("Facebook.", RecommendationType.Remove, RecommendationReason.Promotion),
    ("Microsoft.MicrosoftSolitaireCollection", RecommendationType.Remove, RecommendationReason.Extra),
    ("Microsoft.BingNews", RecommendationType.Remove, RecommendationReason.OnlineService),
    ("Microsoft.BingWeather", RecommendationType.Optional, RecommendationReason.OnlineService),
    ("Microsoft.BingSearch", RecommendationType.Optional, RecommendationReason.OnlineService),
    ("Microsoft.GetHelp", RecommendationType.Remove, RecommendationReason.Extra),
    ("Microsoft.Getstarted", RecommendationType.Remove, RecommendationReason.Extra),
    ("Microsoft.MicrosoftOfficeHub", RecommendationType.Remove, RecommendationReason.Promotion),
    ("Microsoft.People", RecommendationType.Remove, RecommendationReason.Discontinued),
    ("Microsoft.SkypeApp", RecommendationType.Remove, RecommendationReason.Discontinued),
    ("Microsoft.Wallet", RecommendationType.Remove, RecommendationReason.Discontinued),
    ("Microsoft.MixedReality.Portal", RecommendationType.Remove, RecommendationReason.Extra),
    ("Microsoft.Microsoft3DViewer", RecommendationType.Remove, RecommendationReason.Extra),
    ("Microsoft.WindowsFeedbackHub", RecommendationType.Remove, RecommendationReason.Telemetry),
    ("Microsoft.549981C3F5F10", RecommendationType.Remove, RecommendationReason.Discontinued),
    ("Microsoft.Todos", RecommendationType.Optional, RecommendationReason.OnlineService),
    ("Microsoft.ZuneMusic", RecommendationType.Optional, RecommendationReason.EverydayApp),
    ("Microsoft.ZuneVideo", RecommendationType.Optional, RecommendationReason.EverydayApp),
    ("Microsoft.WindowsMaps", RecommendationType.Optional, RecommendationReason.EverydayApp),
    ("Microsoft.YourPhone", RecommendationType.Optional, RecommendationReason.OnlineService),
    ("Microsoft.Xbox", RecommendationType.Optional, RecommendationReason.SharedComponent),
    ("Microsoft.GamingApp", RecommendationType.Optional, RecommendationReason.SharedComponent),
    ("Clipchamp.", RecommendationType.Optional, RecommendationReason.EverydayApp),
    ("MicrosoftTeams", RecommendationType.Optional, RecommendationReason.OnlineService),
    ("Microsoft.OutlookForWindows", RecommendationType.Optional, RecommendationReason.OnlineService),
    ("Microsoft.Windows.DevHome", RecommendationType.Optional, RecommendationReason.DeveloperTool),
    ("Microsoft.WindowsTerminal", RecommendationType.None, RecommendationReason.DeveloperTool),
    ("Microsoft.HEIFImageExtension", RecommendationType.None, RecommendationReason.MediaExtension),
    ("Microsoft.HEVCVideoExtension", RecommendationType.None, RecommendationReason.MediaExtension),
    ("Microsoft.VP9VideoExtensions", RecommendationType.None, RecommendationReason.MediaExtension),
    ("Microsoft.WebMediaExtensions", RecommendationType.None, RecommendationReason.MediaExtension),
    ("Microsoft.WebpImageExtension", RecommendationType.None, RecommendationReason.MediaExtension),
    ("Microsoft.RawImageExtension", RecommendationType.None, RecommendationReason.MediaExtension),
    ("Microsoft.AV1VideoExtension", RecommendationType.None, RecommendationReason.MediaExtension),
    ("Microsoft.VCLibs", RecommendationType.None, RecommendationReason.Framework),
    ("Microsoft.NET.", RecommendationType.None, RecommendationReason.Framework),
    ("Microsoft.UI.Xaml", RecommendationType.None, RecommendationReason.Framework),
    ("Microsoft.WindowsAppRuntime", RecommendationType.None, RecommendationReason.Framework),
    ("Microsoft.DesktopAppInstaller", RecommendationType.None, RecommendationReason.SystemComponent),
    ("Microsoft.WindowsStore", RecommendationType.None, RecommendationReason.SystemComponent),
    ("Microsoft.StorePurchaseApp", RecommendationType.None, RecommendationReason.SystemComponent),
    ("Microsoft.SecHealthUI", RecommendationType.None, RecommendationReason.SystemComponent),
    ("Microsoft.Windows.", RecommendationType.None, RecommendationReason.SystemComponent),
    ("MicrosoftWindows.", RecommendationType.None, RecommendationReason.SystemComponent),
    ("Microsoft.WindowsCalculator", RecommendationType.None, RecommendationReason.EverydayApp),
    ("Microsoft.WindowsNotepad", RecommendationType.None, RecommendationReason.EverydayApp),
    ("Microsoft.Paint", RecommendationType.None, RecommendationReason.EverydayApp),
    ("Microsoft.ScreenSketch", RecommendationType.None, RecommendationReason.EverydayApp),
    ("Microsoft.Windows.Photos", RecommendationType.None, RecommendationReason.EverydayApp),
  ];

  /// <summary>
  /// Unlike the name table, the first row whose text starts the publisher wins, so row order
  /// matters. Each text is a prefix: "Dell" also matches "Dell Inc.", and "HP Inc." matches only
  /// publishers beginning with those seven characters.
  /// </summary>
  private static readonly (string Publisher, RecommendationType Type, RecommendationReason Reason)[] ByPublisher =
  [
    ("Dell", RecommendationType.Optional, RecommendationReason.ManufacturerExtra),
    ("HP Inc.", RecommendationType.Optional, RecommendationReason.ManufacturerExtra),
    ("Lenovo", RecommendationType.Optional, RecommendationReason.ManufacturerExtra),
    ("ASUSTeK", RecommendationType.Optional, RecommendationReason.ManufacturerExtra),
    ("Acer", RecommendationType.Optional, RecommendationReason.ManufacturerExtra),
    ("McAfee", RecommendationType.Remove, RecommendationReason.Manufacturer),
    ("Norton", RecommendationType.Remove, RecommendationReason.Manufacturer),
    ("WildTangent", RecommendationType.Remove, RecommendationReason.Manufacturer),
    ("Microsoft Corporation", RecommendationType.None, RecommendationReason.DesktopProgram),
  ];

  /// <summary>
  /// The more specific package-name rule wins over the publisher; a longer matching prefix wins
  /// over a shorter one.
  /// </summary>
  public static (RecommendationType Type, RecommendationReason Reason) Find(string? familyOrName, string? publisher)
  {
    // A null or empty name goes straight to the publisher table.
    if (!string.IsNullOrEmpty(familyOrName))
    {
      // Example: "Microsoft.Windows.Photos_8wekyb3d8bbwe" matches "Microsoft.Windows." (18
      // characters) and "Microsoft.Windows.Photos" (24). The sort puts the Photos row first, so
      // the result is (None, EverydayApp) rather than SystemComponent. The sort is stable, so rows
      // of equal length would keep their table order.
      var match = ByPackageName
        .Where(r => familyOrName.StartsWith(r.NamePrefix, StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(r => r.NamePrefix.Length)
        .Select(r => ((RecommendationType, RecommendationReason)?)(r.Type, r.Reason))
        .FirstOrDefault();
      // The cast to a nullable tuple in the query makes "no match" null. With a plain tuple,
      // FirstOrDefault would yield (None, None), this test would always succeed and the publisher
      // table would never be reached.
      if (match is { } found)
        return found;
    }
    // Reached when no name was given or no name prefix matched; a publisher "McAfee, LLC", for
    // example, gives (Remove, Manufacturer).
    if (!string.IsNullOrEmpty(publisher))
    {
      // Returns on the first row in table order, not on the longest match.
      foreach (var rule in ByPublisher)
        if (publisher.StartsWith(rule.Publisher, StringComparison.OrdinalIgnoreCase))
          return (rule.Type, rule.Reason);
    }
    // Neither table matched, or both inputs were null or empty.
    return (RecommendationType.None, RecommendationReason.None);
  }
}
