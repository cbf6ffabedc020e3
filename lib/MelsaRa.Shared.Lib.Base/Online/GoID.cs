using System.Diagnostics;
using System.Globalization;

namespace MelsaRa.Shared.Lib.Base.Online;

/// <summary>
/// Go-links: pages of the maker's site addressed by the product's base ID and a page ID, in the
/// user's language, e.g. "https://go.northwind.example/91669?goid=1&amp;lang=de".
/// </summary>
public static class GoID
{
  public enum Page
  {
    HomePage = 1,
    BuyNow = 2,
    EULA = 3,
    CheckForUpdate = 4,
  }

  public const string BaseUri = "https://go.northwind.example/";

  private const int LiveUpdateMoreInfoID = 5;

  private static int _BaseID;

  public static void SetBaseID(int baseID) => _BaseID = baseID;

  public static void Open(Page page) => Browser.OpenURI(GetUri((int)page));

  /// <summary>
  /// What is new in the version that an update offers (no version: the latest).
  /// </summary>
  public static void OpenLiveUpdateMoreInfoID(Version? newVersion) =>
    Browser.OpenURI(GetUri(LiveUpdateMoreInfoID) + (newVersion != null ? $"&version={newVersion}" : string.Empty));

  /// <summary>
  /// The help page of a help ID, at the anchor when one is given.
  /// </summary>
  public static void OpenHelpID(int helpID, string? anchor) =>
    Browser.OpenURI(GetUri(helpID) + (string.IsNullOrEmpty(anchor) ? string.Empty : "#" + anchor));

  /// <summary>
  /// The go-link of an ID (a page, a help page or a product page).
  /// </summary>
  public static string GetUri(int goID) =>
    $"{BaseUri}{_BaseID}?goid={goID}&lang={CultureInfo.CurrentUICulture.TwoLetterISOLanguageName}";
}

public static class Browser
{
  /// <summary>
  /// Opens the address in the user's default browser.
  /// </summary>
  public static void OpenURI(string uri)
  {
    Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
  }
}
