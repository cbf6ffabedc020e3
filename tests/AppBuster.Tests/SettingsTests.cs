using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;

namespace AppBuster.Tests;

public sealed class SettingsTests : IDisposable
{
  private readonly string _Folder = Directory.CreateTempSubdirectory("ab-settings-").FullName;

  public void Dispose() => Directory.Delete(_Folder, true);

  [Fact]
  public void Init_MissingOrBrokenFile_GivesFalse()
  {
    var broken = Path.Combine(_Folder, "broken.cfg");
    File.WriteAllText(broken, "<Settings><Language>de");

    Assert.False(new BasicUserSettings().Init(Path.Combine(_Folder, "missing.cfg")));
    Assert.False(new BasicUserSettings().Init(broken));
  }

  [Fact]
  public void Init_ReadsItsOwnValues_AndPassesOverTheOthers()
  {
    var file = Path.Combine(_Folder, "app.cfg");
    File.WriteAllText(file, """
      <?xml version="1.0" encoding="utf-8"?>
      <Settings>
        <ShowDesktopApps>false</ShowDesktopApps>
        <Language>fr</Language>
        <AppViewMode>Dark</AppViewMode>
        <LogEnabled>true</LogEnabled>
        <LogLevel>Debug</LogLevel>
        <WindowPosition>1,2,3,4</WindowPosition>
      </Settings>
      """.Trim());

    var settings = new BasicUserSettings();

    Assert.True(settings.Init(file));
    Assert.Equal("fr", settings.Language);
    Assert.Equal(SettingsBase.AppViewModeEnum.Dark, settings.AppViewMode);
    Assert.True(settings.LogEnabled);
    Assert.Equal(LogLevel.Debug, settings.LogLevel);
    Assert.Equal("1,2,3,4", settings.WindowPosition);
    Assert.Equal(file, settings.GetConfigFilename());
  }

  [Fact]
  public void ConvertLangCodeToCulture_GivesTheSpecificCulture()
  {
    Assert.Equal("de-DE", SettingsBase.ConvertLangCodeToCulture("de"));
  }
}
