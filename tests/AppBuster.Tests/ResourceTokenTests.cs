/*
 * Checks that library resource strings come back with their #TOKEN# placeholders replaced once a
 * finished ReplacementTexts set is given to an AppResourceManager, and that the hidden-packages
 * notice picks its singular or plural text by count.
 */
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Support;
using WinAppResources = MelsaRa.AppBuster.WinApp.Properties.Resources;

namespace AppBuster.Tests;

public class ResourceTokenTests
{
  [Fact]
  public void LibraryResources_ComeBackWithTheTokensReplaced()
  {
    // The program's module initializer installs the manager before any resource is read.
    _ = MelsaRa.AppBuster.WinApp.Properties.Resources.ApplicationName;
    // Finish closes the set: the last assertion expects any AddReplacement after it to throw
    // InvalidOperationException.
    var texts = new AppResourceManager.ReplacementTexts();
    texts.AddReplacement("#APPNAME#", "Fabrikam AppBuster");
    texts.AddReplacement("#COMPANY#", "Fabrikam");
    texts.Finish();

    new AppResourceManager().SetReplacements(texts);

    // These strings belong to a different library's resources, yet the expected values show
    // #APPNAME# and #COMPANY# replaced.
    Assert.Equal("About Fabrikam AppBuster", MelsaRa.Shared.Lib.UI.Properties.Resources.About_Title);
    Assert.Equal("Free tool by Fabrikam", MelsaRa.Shared.Lib.UI.Properties.Resources.About_SharedTool);
    Assert.Throws<InvalidOperationException>(() => texts.AddReplacement("#HOMEURI#", "x"));
  }

  [Fact]
  public void HiddenAppsNotice_ReadsWithTheHiddenCount()
  {
    // A count of 1 picks the _1 text and 7 picks the _N text, with the count written into the
    // result.
    string one = StringEx.DecideOnCount1orN(1, WinAppResources.MainWindow_AppStats_Installed_NotVisible_1, WinAppResources.MainWindow_AppStats_Installed_NotVisible_N);
    string several = StringEx.DecideOnCount1orN(7, WinAppResources.MainWindow_AppStats_Installed_NotVisible_1, WinAppResources.MainWindow_AppStats_Installed_NotVisible_N);

    Assert.Equal("1 Package not visible", one);
    Assert.Equal("7 Packages not visible", several);
  }
}
