using MelsaRa.Shared.Lib.Base.Localization;

namespace AppBuster.Tests;

public class ResourceTokenTests
{
  [Fact]
  public void LibraryResources_ComeBackWithTheTokensReplaced()
  {
    // The program's module initializer installs the manager before any resource is read.
    _ = MelsaRa.AppBuster.WinApp.Properties.Resources.ApplicationName;
    var texts = new AppResourceManager.ReplacementTexts();
    texts.AddReplacement("#APPNAME#", "Fabrikam AppBuster");
    texts.AddReplacement("#COMPANY#", "Fabrikam");
    texts.Finish();

    new AppResourceManager().SetReplacements(texts);

    Assert.Equal("About Fabrikam AppBuster", MelsaRa.Shared.Lib.UI.Properties.Resources.About_Title);
    Assert.Equal("Free tool by Fabrikam", MelsaRa.Shared.Lib.UI.Properties.Resources.About_SharedTool);
    Assert.Throws<InvalidOperationException>(() => texts.AddReplacement("#HOMEURI#", "x"));
  }
}
