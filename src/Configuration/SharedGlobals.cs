/*
 * Central constants and derived strings for naming, file locations, localization and web link IDs.
 * The static constructor fills the mutable name fields and registers the link base ID with GoID.
 * It runs on first access to this class, so registration happens before any Open helper here runs.
 * Log and staging paths derive from the per-user local application data folder in UserSettings.
 */
using MelsaRa.AppBuster.WinApp.Properties;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Online;
using System.Globalization;
using Product = MelsaRa.Shared.Lib.Base.Config.Product;

namespace MelsaRa.AppBuster.WinApp.Configuration;

public static class SharedGlobals
{
  public const string BaseApplicationName = "AppBuster";
  public const string CompanyShortName = "NW";
  public const string CompanyName = "Northwind Tools Ltd";
  /// <summary>
  /// Interpolating only constants keeps ApplicationName a compile-time constant.
  /// </summary>
  public const string ApplicationName = $"{CompanyShortName} AppBuster";
  public const string CmdLogName = "OOAPBCMD";

  public static string VersionStringComplete =>
    string.Format(CultureInfo.InvariantCulture,
      Resources.About_Version, Product.VersionString);

  /// <summary>
  /// Appends the edition, giving ApplicationName followed by " Free Edition".
  /// </summary>
  public static string ApplicationNameFull =>
     $"{ApplicationName} {BaseApplicationEdition} Edition";

  public static string LoggingPath => UserSettings.LocalApplicationData;

  public static string LoggingFilenamePath => Path.Combine(LoggingPath, AppLogFilename);

  public const string AppIdentifier = "LORVAVIK";
  public const string FolderCompanyName = "Northwind Tools";
  public const string FolderCompanyShortName = "NW";
  public const string FolderApplicationName = "NW AppBuster";
  public const string AppBaseName = "IxlaRa";
  public const string SharedToolId = "AppBuster";
  /// <summary>
  /// Shares its value with AppBaseName, so the config and log files differ only by the .cfg and
  /// .log extensions.
  /// </summary>
  public const string AppConfigBaseName = "IxlaRa";

  public const string AppConfigFilename = $"{AppConfigBaseName}.cfg";
  public const string AppLogFilename = $"{AppBaseName}.log";
  public const string BaseApplicationEdition = "Free";
  /// <summary>
  /// A stored language counts as valid for the premium link only if it appears in this list.
  /// </summary>
  public static readonly List<string> Localizations = ["en", "de", "fr", "es", "it", "ru", "ja", "zh"];
  public static string ProductNameLong;
  /// <summary>
  /// AppConfig matches this exact text against registry DisplayName values to detect an
  /// installation.
  /// </summary>
  public static string InstallDisplayName;
  public static string ApplicationIcon;

  public static string UpdateStagingPath => Path.Combine(UserSettings.LocalApplicationData, "Update");

  /// <summary>
  /// Adds 10 to the private base ID; the static constructor registers the result with GoID.
  /// </summary>
  public static int BaseGoID => ShutUp10BaseGoID + 10; // AppBuster
  private const int ShutUp10BaseGoID = 91659;
  private const string GoIDBaseURI = @"https://go.northwind.example/";
  public const int HelpID_Help = 100;
  public const int HelpID_AboutDialog = 101;
  public const int HelpID_SettingsDialog = 102;

  public const int LinkID_AppBuster = 802;
  public const int LinkID_SafeErase = 803;

  public static string HomePageURI => "https://www.northwind.example/";

  static SharedGlobals()
  {
    ProductNameLong = ApplicationName;
    // With the current constants this is ApplicationName followed by " Free"; Trim only strips
    // outer spaces.
    InstallDisplayName = $"{ApplicationName} {BaseApplicationEdition}".Trim();
    ApplicationIcon = "pack://application:,,,/;component/Resources/appicon.ico";
    GoID.SetBaseID(BaseGoID);
  }

  public static void OpenBuyNow() => GoID.Open(GoID.Page.BuyNow);
  public static void OpenHomePage() => GoID.Open(GoID.Page.HomePage);
  public static void OpenEULA() => GoID.Open(GoID.Page.EULA);
  public static void OpenCheckForUpdate() => GoID.Open(GoID.Page.CheckForUpdate);
  public static void OpenLiveUpdateMoreInfo(Version? newVersion) => GoID.OpenLiveUpdateMoreInfoID(newVersion);

  /// <summary>
  /// Machine-wide common application data folder, then the company and application folder names,
  /// ending in "staging".
  /// </summary>
  public static string ShutUp10PromotionStagingPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), FolderCompanyName, FolderApplicationName, "staging");
  /// <summary>
  /// Builds the link from the private base ID, not BaseGoID, with the BuyNow page number as goid.
  /// The language is the saved one if it is in Localizations, else the UI culture's two-letter
  /// code. For example, a saved "pt" with an English UI gives lang=en.
  /// </summary>
  public static string GetShutUp10PremiumURI()
  {
    var language = Localizations.Contains(AppConfig.UserSettings.Language) ? AppConfig.UserSettings.Language : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
    return $"{GoIDBaseURI}{ShutUp10BaseGoID}?goid={(int)GoID.Page.BuyNow}&lang={language}";
  }
}
