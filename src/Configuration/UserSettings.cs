/*
 * User preferences serialized as XML under the root element Settings. It extends the shared base
 * settings with list filters, column choices, update state and the installed-applications
 * fingerprint baseline. Public read-write properties are what XmlSerializer round-trips, and
 * elements missing from a file leave these initializers in place. The file lives in the per-user
 * local application data folder, under the company and application folder names.
 */
using MelsaRa.AppBuster.WinApp.Logic;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.Shared.Lib.Base.Settings;
using System.Xml.Serialization;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using FileOps = MelsaRa.Shared.Lib.Base.FileEx.FileOps;

namespace MelsaRa.AppBuster.WinApp.Configuration
{
  [XmlRoot("Settings")]
  public class UserSettings : BasicUserSettings, IUpdateSettings, ILogSettings
  {
    public bool ShowDesktopApps { get; set; } = true;
    public bool ShowWindowsApps { get; set; } = true;
    public bool ShowOrphanedApps { get; set; } = true;
    public bool ShowOrphanedDesktopApps { get; set; } = true;
    public bool ShowStagedRemnants { get; set; } = true;

    public bool WingetFeatureEnabled { get; set; } = true;

    /// <summary>
    /// Diagnostic logging reports itself as unavailable, and attempts to switch it on are ignored.
    /// </summary>
    bool ILogSettings.HasDiagnosticLog => false;
    bool ILogSettings.DiagnosticLogEnabled { get => false; set { } }
    string? ILogSettings.DiagnosticLogLocation => null;

    /// <summary>
    /// By default the Version, InstalledFor and Type columns are hidden, stored by their enum
    /// names.
    /// </summary>
    public string[] HiddenAppColumns { get; set; } = [AppColumn.Version.ToString(), AppColumn.InstalledFor.ToString(), AppColumn.Type.ToString()];
    public bool GroupByCategory { get; set; } = false;
    public bool ShowOnlyAppsWithRecommendation { get; set; } = false;
    public bool ShowSystemApps { get; set; } = false;
    public bool ShowFrameworkApps { get; set; } = false;
    public bool ShowAvailableAppsForInstall { get; set; } = false;
    public bool ShowHiddenApps { get; set; } = false;
    public bool FilterMicrosoftApps { get; set; } = false;
    public AppListViewMode AppListViewMode { get; set; } = AppListViewMode.Card;
    public bool CheckForNewOrChangedApplications { get; set; } = true;

    /// <summary>
    /// Being static, this is not written to the settings file.
    /// </summary>
    public static bool AllowExportToNotepad = true;
    public bool DoNotShowShutUp10Promotion { get; set; } = false;
    public bool DoNotShowProductCards { get; set; } = false;
    public bool NewsletterSubscribed { get; set; } = false;
    public DateTime? LastUpdateCheckUtc { get; set; }
    public string? UpdateAvailableVersion { get; set; }

    public bool UpdateCheckEnabled { get; set; } = true;
    /// <summary>
    /// Maintained by AppConfig.SetInstalledApplications; an empty list means there is no baseline
    /// yet and forces a rebuild.
    /// </summary>
    public List<string> InstalledApplications { get; set; } = [];

    /// <summary>
    /// The explicit interface member forwards to the base class LogEnabled.
    /// </summary>
    bool ILogSettings.LogEnabled { get => base.LogEnabled; set => base.LogEnabled = value; }

    private static string? _LocalApplicationData;
    public static string LocalApplicationData
    {
      get
      {
        // Computed once per process and shared by every instance.
        _LocalApplicationData ??= AddCompanyAndAppFolder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        return _LocalApplicationData;
      }
    }

    // Adds company and application folders
    private static string AddCompanyAndAppFolder(string folder) =>
      FileOps.PathCombine(folder, string.Format(@"\{0}\{1}\", SharedGlobals.FolderCompanyName, SharedGlobals.FolderApplicationName));

    private string? _ConfigFilename;

    /// <summary>
    /// Cached per instance, so the existence check is logged once for each settings object,
    /// including every fresh one created by Load.
    /// </summary>
    public override string GetConfigFilename()
    {
      if (_ConfigFilename == null)
      {
        _ConfigFilename = Path.Combine(LocalApplicationData, SharedGlobals.AppConfigFilename);
        Logging.Internals.Log?.Info($"Configuration filename: {_ConfigFilename} - exists: {File.Exists(_ConfigFilename)}");
      }
      return _ConfigFilename;
    }
  }
}
