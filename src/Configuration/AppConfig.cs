/*
 * Holds the process-wide settings state. Load replaces a single UserSettings instance with the one
 * read from an XML file, and Save or SaveUserSettings write it back. Static properties combine
 * those settings with the hosting context, the recovery-environment flags and winget availability.
 * Until Load runs, the field holds a defaults-only instance. The Language and WingetFeatureEnabled
 * setters persist right away. Save refreshes the installed-applications fingerprint baseline
 * before writing, and install detection scans the registry uninstall keys once and caches the
 * answer.
 */
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.Shared.Lib.Base;
using Microsoft.Win32;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using UserRole = MelsaRa.Shared.Lib.Base.Security.UserRole;

namespace MelsaRa.AppBuster.WinApp.Configuration
{
  using Support = MelsaRa.Shared.Lib.Base.Support;

  public static class AppConfig
  {
    #region object save/load

    /// <summary>
    /// Load replaces this object as a whole, so code holding an earlier reference keeps the old
    /// instance.
    /// </summary>
    public static UserSettings UserSettings = new();

    /// <summary>
    /// Filled on first access to Hosting and then kept for the rest of the process.
    /// </summary>
    private static Support.SharedToolHosting? _Hosting;

    /// <summary>
    /// SaveUserSettings takes this lock, so two threads never write the settings file at the same
    /// time.
    /// </summary>
    private static readonly object SaveLock = new();

    public static string Language
    {
      get => UserSettings?.Language ?? string.Empty;
      set
      {
        // Only a real change triggers Save, so assigning the current language again does not
        // rewrite the file.
        if (UserSettings.Language != value)
        {
          UserSettings.Language = value;
          Save();
        }
      }
    }

    public static bool WingetFeatureEnabled
    {
      // With no settings object the feature counts as enabled.
      get => UserSettings?.WingetFeatureEnabled ?? true;
      set
      {
        if (UserSettings is not null && UserSettings.WingetFeatureEnabled != value)
        {
          UserSettings.WingetFeatureEnabled = value;
          Save();
        }
      }
    }

    public static bool IsWingetAvailable => WingetManager.IsWingetAvailable;

    /// <summary>
    /// Needs both the user's switch and winget being present; for example, enabled but not
    /// available gives false.
    /// </summary>
    public static bool WingetFeatureUsable => WingetFeatureEnabled && IsWingetAvailable;

    public static string StartupPath => AppDomain.CurrentDomain.BaseDirectory;

    public static string ConfigFullPathFilename => UserSettings.GetConfigFilename();

    public static bool IsBlueCon => Support.RecoveryEnvironment.AmIBlueCon;

    public static bool IsFortressMode => Support.RecoveryEnvironment.AmIPE;

    /// <summary>
    /// Anything not detected as installed counts as portable, and that includes every PE or
    /// recovery run, because IsInstalled is false there.
    /// </summary>
    public static bool IsPortable => !IsInstalled;

    /// <summary>
    /// The shared-installer hosting context for this tool.
    /// </summary>
    public static Support.SharedToolHosting Hosting =>
        _Hosting ??= Support.SharedToolHosting.Read(SharedGlobals.SharedToolId);

    /// <summary>Whether the tool was installed by a shared platform installer.</summary>
    public static bool IsHosted => Hosting.IsHosted;

    /// <summary>The language/culture to run in.</summary>
    public static string ResolvedLanguageCulture => Hosting.ResolveLanguageCulture(UserSettings?.Language);

    /// <summary>The app layout mode to start in.</summary>
    public static MelsaRa.Shared.Lib.Base.Settings.SettingsBase.AppViewModeEnum ResolvedAppViewMode =>
        Hosting.ResolveViewMode(UserSettings?.AppViewMode ?? default);

    public static readonly Guid ProductID = new("6a027002-0df2-4823-b8af-dddde7717221");

    public static Guid SingleInstanceGuid = new("E5D81E43-FBD2-4C10-9A9C-5EEFAD65BA0F");

    private static bool? _IsInstalled;

    public static bool IsInstalled
    {
      get
      {
        // Evaluated once. In PE or recovery environments the registry is not scanned and false is
        // cached. Otherwise only the found flag of the lookup is kept and the install path is
        // dropped.
        _IsInstalled ??= !IsFortressMode && !IsBlueCon && GetProductInstalled(SharedGlobals.InstallDisplayName).Item1;
        return _IsInstalled.GetValueOrDefault();
      }
    }

    /// <summary>
    /// Searches the machine uninstall key, then its Wow6432Node counterpart, then the per-user key,
    /// for an entry whose DisplayName equals product. It returns (true, folder) for the first hit,
    /// or (false, null) when nothing matches.
    /// </summary>
    private static Tuple<bool, string?> GetProductInstalled(string product)
    {
      (RegistryKey hive, string rootPath)[] regkeys =
      [
          (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        (Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
        (Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall")
      ];
      foreach (var (hive, rootPath) in regkeys)
      {
        RegistryKey? rk = null, r = null;
        try
        {
          // Opened read-only; a missing root key just moves on to the next hive.
          rk = hive.OpenSubKey(rootPath, false);
          if (rk == null)
            continue;

          foreach (var subKeyName in rk.GetSubKeyNames())
          {
            r = rk.OpenSubKey(subKeyName);
            if (r != null)
            {
              // Object.Equals against the string compares ordinally and case-sensitively. A
              // missing DisplayName gives null and counts as no match.
              bool? isMatch = r.GetValue("DisplayName")?.Equals(product);
              if (isMatch.GetValueOrDefault())
              {
                var path = r.GetValue("InstallLocation") as string;
                if (string.IsNullOrEmpty(path))
                {
                  var uninstallerPath = r.GetValue("UninstallString") as string;
                  if (!string.IsNullOrEmpty(uninstallerPath))
                    path = Path.GetDirectoryName(uninstallerPath);
                }
                // Returning here still closes both r and rk through the finally block.
                return new Tuple<bool, string?>(true, path);
              }
            }
            // Each subkey handle is closed before the next one is opened. Clearing r stops the
            // finally block from closing it a second time.
            r?.Close();
            r = null;
          }
        }
        finally
        {
          r?.Close();
          rk?.Close();
        }
      }
      return new Tuple<bool, string?>(false, null);
    }

    /// <summary>
    /// The baseline is updated first so that the written file already contains it.
    /// </summary>
    public static void Save()
    {
      SetInstalledApplications();
      SaveUserSettings();
    }

    /// <summary>
    /// Makes one write attempt and, if it throws, repairs file access and tries once more. It
    /// returns false only when that retry also throws. After a successful write, an administrator
    /// process re-applies access for authenticated users.
    /// </summary>
    public static bool SaveUserSettings()
    {
      lock (SaveLock)
      {
        try
        {
          WriteSettingsFile();
        }
        catch (Exception ex)
        {
          Logging.Internals.Log?.Info("Saving settings to '{0}' failed ({1}) — repairing file access and retrying.",
              ConfigFullPathFilename, ex.Message);
          TryRepairConfigFileAccess();
          try
          {
            WriteSettingsFile();
          }
          catch (Exception ex2)
          {
            Logging.Internals.Log?.Error("Saving settings to '{0}' failed after repair: {1}", ConfigFullPathFilename, ex2.Message);
            return false;
          }
        }
        if (UserRole.IsAdministrator)
          UserSettings.AllowAuthenticatedUserAccess();
        Logging.Internals.Log?.Info("Settings saved to '{0}'.", ConfigFullPathFilename);
        return true;
      }
    }

    private static void WriteSettingsFile()
    {
      // The using declaration disposes the stream when the method exits, including when
      // serialization throws.
      using var fs = MelsaRa.Shared.Lib.Base.FileEx.LockedFile.CreateTextFile(UserSettings.GetConfigFilename());
      // FromTypes returns one serializer per requested type, so index 0 is the UserSettings
      // serializer.
      var serializer = System.Xml.Serialization.XmlSerializer.FromTypes([typeof(UserSettings)])[0];
      serializer?.Serialize(fs, UserSettings);
    }

    /// <summary>
    /// Best-effort repair for an unwritable settings file: clears a read-only attribute
    /// and re-grants access for authenticated users.
    /// </summary>
    private static void TryRepairConfigFileAccess()
    {
      // Failures here are only logged, so SaveUserSettings always goes on to its second write
      // attempt.
      try
      {
        var path = ConfigFullPathFilename;
        // There is nothing to repair when the file does not exist yet.
        if (!File.Exists(path))
          return;
        var attrs = File.GetAttributes(path);
        if ((attrs & FileAttributes.ReadOnly) != 0)
        {
          Logging.Internals.Log?.Info("Clearing read-only attribute on '{0}'.", path);
          // The mask removes only the read-only bit and keeps every other attribute.
          File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
        }
        UserSettings.AllowAuthenticatedUserAccess();
      }
      catch (Exception ex)
      {
        Logging.Internals.Log?.Info("Repairing settings file access failed: {0}", ex.Message);
      }
    }

    public static void SetInstalledApplications(bool forceUpdate = false)
    {
      // Baseline maintenance is skipped entirely when change detection is off.
      if (UserSettings.CheckForNewOrChangedApplications)
      {
        // A forced update or an empty list rebuilds the baseline from the current apps. Otherwise
        // an existing baseline is upgraded only when the package list has entries and
        // BaselineNeedsUpgrade returns true.
        if (forceUpdate || UserSettings.InstalledApplications.Count == 0)
          UserSettings.InstalledApplications = App.AppPackageList.GetFingerPrintsOfApps();
        else if (App.AppPackageList.Count > 0 &&
                 AppPackageList.BaselineNeedsUpgrade(UserSettings.InstalledApplications))
          UserSettings.InstalledApplications = App.AppPackageList.UpgradeBaseline(UserSettings.InstalledApplications);
      }
    }

    /// <summary>
    /// A missing or unreadable file counts as a first run: fresh defaults plus the hosting defaults
    /// are used and nothing is written. A loaded file is saved again only when DetachFromHost
    /// returns true.
    /// </summary>
    public static void Load()
    {
      UserSettings? cfgFile = LoadConfigFile(UserSettings.GetConfigFilename());
      if (cfgFile == null)
      {
        cfgFile = new UserSettings();
        // First run: apply the hosting defaults.
        Hosting.ApplyDefaults(cfgFile);
        UserSettings = cfgFile;
        return;
      }
      UserSettings = cfgFile;
      if (Hosting.DetachFromHost(cfgFile))
        SaveUserSettings();
    }

    private static UserSettings? LoadConfigFile(string filename)
    {
      try
      {
        // FileShare.ReadWrite lets the read succeed while another handle has the file open for
        // writing.
        using var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); // allow access while app is running
        // A null XmlResolver keeps the reader from resolving external entities or DTD references.
        var rs = new System.Xml.XmlReaderSettings
        {
          XmlResolver = null
        };
        // If no serializer is produced, the file is treated as absent.
        if (System.Xml.Serialization.XmlSerializer.FromTypes([typeof(UserSettings)])[0] is not { } serializer)
          return null;
        using var rd = System.Xml.XmlReader.Create(fs, rs);
        // Any exception, including malformed XML, lands in the catch and yields null, which Load
        // treats as a first run.
        var us = (UserSettings?)serializer.Deserialize(rd);

        rd.Close();
        fs.Close();
        return us;
      }
      catch (Exception)
      {
        // use default settings
        return null;
      }
    }

    #endregion

  }
}
