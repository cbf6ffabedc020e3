/*
 * Tests three UI helpers: byte sizes formatted for the grid, the small markup parser that turns
 * text into styled runs, and the choice of theme dictionary file from the view mode and two flags.
 */
using System.Globalization;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Support;

namespace AppBuster.Tests;

public class UiRulesTests
{
  [Fact]
  public void ConvertBytes_GivesTheSizesAsTheGridShowsThem()
  {
    var previous = CultureInfo.CurrentCulture;
    // The invariant culture fixes the decimal point; the finally block restores the previous
    // culture so other tests keep theirs.
    CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
    try
    {
      Assert.Equal("512 B", Converter.ConvertBytes(512, 2, true));
      // The units step by 1024: 1536 / 1024 = 1.5, shown as "1.50 KB", and 2,415,919,104 / 1024³ =
      // 2.25, shown as "2.25 GB".
      Assert.Equal("1.50 KB", Converter.ConvertBytes(1536, 2, true));
      Assert.Equal("2.25 GB", Converter.ConvertBytes(2_415_919_104, 2, true));
      Assert.Equal("0 B", Converter.ConvertBytes(0, 2, true));
      // With showZero false, a size of zero gives an empty string and no "0 B".
      Assert.Equal(string.Empty, Converter.ConvertBytes(0, 2, showZero: false));
    }
    finally
    {
      CultureInfo.CurrentCulture = previous;
    }
  }

  [Fact]
  public void FormattedText_MarkupBecomesRuns()
  {
    // <b> marks bold and <hl> marks highlight, \n becomes an empty run flagged LineBreak, and a
    // "<" followed by a space stays plain text.
    var parts = TextBlockHelper.Parse("<b>Remove</b> F<hl>o</hl>o\n2 < 3");

    // The text is split at each tag and at the line break, so "Foo" becomes three runs with the
    // highlight only on the middle one.
    Assert.Equal(["Remove", " F", "o", "o", "", "2 < 3"], parts.Select(p => p.Text));
    Assert.True(parts[0].Bold);
    Assert.True(parts[2].Highlight);
    Assert.False(parts[3].Highlight);
    Assert.True(parts[4].LineBreak);
  }

  [Fact]
  public void ThemeFile_FollowsTheModeAndWindows()
  {
    // The third argument changes only for the follow-system modes here: FollowSystem with false
    // and FollowSystemInverted with true both give Light.
    Assert.Equal("Dark.xaml", ResDictSwitch.FileNameOf(SettingsBase.AppViewModeEnum.Dark, false, false));
    Assert.Equal("Light.xaml", ResDictSwitch.FileNameOf(SettingsBase.AppViewModeEnum.FollowSystem, false, false));
    Assert.Equal("Light.xaml", ResDictSwitch.FileNameOf(SettingsBase.AppViewModeEnum.FollowSystemInverted, false, true));
    // Each high-contrast choice has its own surface; Windows' own high contrast wins over any choice.
    Assert.Equal("HighContrastBlack.xaml", ResDictSwitch.FileNameOf(SettingsBase.AppViewModeEnum.HighContrastBlack, false, false));
    // A HighContrastWhite choice with the third argument true still gives its own white file.
    Assert.Equal("HighContrastWhite.xaml", ResDictSwitch.FileNameOf(SettingsBase.AppViewModeEnum.HighContrastWhite, false, true));
    // With the second argument true, HighContrast.xaml wins over both a HighContrastBlack choice
    // and a Light choice.
    Assert.Equal("HighContrast.xaml", ResDictSwitch.FileNameOf(SettingsBase.AppViewModeEnum.HighContrastBlack, true, false));
    Assert.Equal("HighContrast.xaml", ResDictSwitch.FileNameOf(SettingsBase.AppViewModeEnum.Light, true, false));
  }
}
