/*
 * Checks that ProfileItems, built on the program's resources, gives a key's English label, gives
 * no label for the separator, and maps lower-case names and the separator back to their keys.
 */
using MelsaRa.AppBuster.WinApp.Logic;
using MelsaRa.AppBuster.WinApp.Properties;

namespace AppBuster.Tests;

public class ProfileItemsTests
{
  [Fact]
  public void KnownKey_GivesItsEnglishLabel_SeparatorGivesNone()
  {
    var items = new ProfileItems(Resources.ResourceManager);

    Assert.Equal("Version", items.GetLabel(ProfileItemKey.VersionText));
    Assert.Null(items.GetLabel(ProfileItemKey.Separator));
    Assert.Equal(ProfileItemKey.Publisher, items.GetKeyByName("publisher"));
    Assert.Equal(ProfileItemKey.Separator, items.GetKeyByName(ProfileItems.Separator));
  }
}
