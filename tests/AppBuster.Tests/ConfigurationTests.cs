/*
 * Tests the static AppConfig store. Settings saved to its file come back on Load, together with
 * the resolved theme and culture, and a missing or broken file gives defaults. The tests also
 * check that settings clone deeply and compare by value. Each test starts and ends with the file
 * deleted, and Dispose also puts fresh settings in place so no state carries over to other tests.
 */
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.Shared.Lib.Base.Settings;

namespace AppBuster.Tests;

// AppConfig holds the process's settings.
[Collection("ProcessEnvironment")]
public sealed class ConfigurationTests : IDisposable
{
  public ConfigurationTests() => DeleteSettingsFile();

  public void Dispose()
  {
    DeleteSettingsFile();
    AppConfig.UserSettings = new UserSettings();
  }

  private static void DeleteSettingsFile()
  {
    if (File.Exists(AppConfig.ConfigFullPathFilename))
      File.Delete(AppConfig.ConfigFullPathFilename);
  }

  [Fact]
  public void SavedSettings_AreLoadedBack_AndTheirBaseValuesReadAtStart()
  {
    var saved = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc);
    AppConfig.UserSettings = new UserSettings
    {
      Language = "fr",
      AppViewMode = SettingsBase.AppViewModeEnum.Dark,
      ShowSystemApps = true,
      AppListViewMode = AppListViewMode.Details,
      HiddenAppColumns = [nameof(AppColumn.Size)],
      LastUpdateCheckUtc = saved,
      UpdateAvailableVersion = "2.1.0",
      InstalledApplications = ["2:appx:A|1.0"],
    };

    Assert.True(AppConfig.SaveUserSettings());
    // Resetting first means the asserted values can only come from the file.
    AppConfig.UserSettings = new UserSettings();
    AppConfig.Load();

    var loaded = AppConfig.UserSettings;
    Assert.Equal("fr", loaded.Language);
    Assert.True(loaded.ShowSystemApps);
    Assert.Equal(AppListViewMode.Details, loaded.AppListViewMode);
    Assert.Equal([nameof(AppColumn.Size)], loaded.HiddenAppColumns);
    Assert.Equal(saved, loaded.LastUpdateCheckUtc);
    Assert.Equal("2.1.0", loaded.UpdateAvailableVersion);
    Assert.Equal(["2:appx:A|1.0"], loaded.InstalledApplications);
    Assert.Equal(SettingsBase.AppViewModeEnum.Dark, AppConfig.ResolvedAppViewMode);
    // The two-letter language fr is expected to resolve to the culture fr-FR.
    Assert.Equal("fr-FR", AppConfig.ResolvedLanguageCulture);

    // App.InitLanguage reads the same file into the basic settings before anything else.
    var basic = new BasicUserSettings();
    Assert.True(basic.Init(AppConfig.UserSettings.GetConfigFilename()));
    Assert.Equal("fr", basic.Language);
    Assert.Equal(SettingsBase.AppViewModeEnum.Dark, basic.AppViewMode);
  }

  [Fact]
  public void MissingOrBrokenFile_GivesFreshSettings()
  {
    AppConfig.UserSettings = new UserSettings { Language = "de", ShowSystemApps = true };
    AppConfig.Load();
    // With no file, Load drops the values set in memory and gives the defaults, and
    // BasicUserSettings.Init reports false.
    Assert.False(AppConfig.UserSettings.ShowSystemApps);
    Assert.Equal(string.Empty, AppConfig.UserSettings.Language);
    Assert.False(new BasicUserSettings().Init(AppConfig.ConfigFullPathFilename));

    Directory.CreateDirectory(Path.GetDirectoryName(AppConfig.ConfigFullPathFilename)!);
    // Truncated XML cannot be parsed, and Load again yields defaults, ShowDesktopApps true among
    // them, without throwing.
    File.WriteAllText(AppConfig.ConfigFullPathFilename, "<Settings><ShowSystemApps>true");
    AppConfig.UserSettings = new UserSettings { ShowSystemApps = true };
    AppConfig.Load();
    Assert.False(AppConfig.UserSettings.ShowSystemApps);
    Assert.True(AppConfig.UserSettings.ShowDesktopApps);
  }

  [Fact]
  public void Clone_IsIndependent_AndIsIdenticalComparesValues()
  {
    var settings = new UserSettings { Language = "it", InstalledApplications = ["x"] };

    var clone = settings.Clone<UserSettings>();

    Assert.True(settings.IsIdentical(clone));
    // Adding to the clone's list leaves the original's list alone, so Clone copies nested
    // collections too.
    clone.InstalledApplications.Add("y");
    Assert.Equal(["x"], settings.InstalledApplications);
    Assert.False(settings.IsIdentical(clone));
    // Settings that differ only in WingetFeatureEnabled, set here to false, are not identical, so
    // the comparison covers that field as well.
    Assert.False(settings.IsIdentical(new UserSettings { Language = "it", InstalledApplications = ["x"], WingetFeatureEnabled = false }));
  }
}
