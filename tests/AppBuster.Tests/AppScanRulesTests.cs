/*
 * Tests how scanned facts become AppPackage entries without touching the system, by building
 * Windows package facts and uninstall-key properties by hand and checking the component type,
 * recommendation and flags. Further tests cover the baseline that marks new or changed apps and
 * reading the MSI product code from an uninstall string. They also cover the presence check for
 * programs, 32-bit registry paths, and the folder size cache, the last two of which run on real
 * temporary folders.
 */
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.MSI;
using MelsaRa.AppBuster.LibEngine.Support;

namespace AppBuster.Tests;

public class AppScanRulesTests
{
  private static WindowsPackageFacts Package(string family, string version = "1.0.0.0") => new()
  {
    Name = family.Split('_')[0],
    FullName = $"{family.Split('_')[0]}_{version}_x64__8wekyb3d8bbwe",
    FamilyName = family,
    Publisher = "Microsoft Corporation",
    Version = Version.Parse(version),
    InstalledForUser = true,
    Users = ["S-1-5-21-1"],
  };

  [Fact]
  public void Recommendation_ComesFromTheTable_UnknownAppsHaveNone()
  {
    var known = AppPackage.FromWindowsPackage(Package("Microsoft.BingNews_8wekyb3d8bbwe"));
    // A family missing from the recommendation table gets None for both the type and the reason.
    var unknown = AppPackage.FromWindowsPackage(Package("Contoso.Notes_abc") with { Publisher = "Contoso" });

    Assert.Equal(RecommendationType.Remove, known.Recommendation);
    Assert.Equal(RecommendationReason.OnlineService, known.RecommendationReason);
    Assert.Equal(RecommendationType.None, unknown.Recommendation);
    Assert.Equal(RecommendationReason.None, unknown.RecommendationReason);
  }

  [Fact]
  public void PackageFlags_FollowWhatWindowsReports()
  {
    var facts = Package("Contoso.App_abc");

    Assert.Equal(ComponentType.FrameworkComponent, AppPackage.FromWindowsPackage(facts with { IsFramework = true }).ComponentType);
    Assert.Equal(ComponentType.SystemComponent, AppPackage.FromWindowsPackage(facts with { IsSystem = true }).ComponentType);
    // Store-signed apps are ordinary Windows apps, which the installed views list.
    Assert.Equal(ComponentType.WindowsApp, AppPackage.FromWindowsPackage(facts with { IsStore = true }).ComponentType);

    // With no user holding the package and nothing provisioned, it counts as a staged remnant.
    Assert.Equal(ComponentType.StagedRemnant, AppPackage.FromWindowsPackage(facts with { InstalledForUser = false, Users = [] }).ComponentType);

    var defect = AppPackage.FromWindowsPackage(facts with { StatusOk = false });
    Assert.Equal(ComponentType.DefectApp, defect.ComponentType);
    Assert.True(defect.IsBrokenInstalledApp);

    // The same package, once provisioned, stays a WindowsApp that is available for install but not
    // installed for the current user.
    var available = AppPackage.FromWindowsPackage(facts with { InstalledForUser = false, Users = [], Provisioned = true });
    Assert.Equal(ComponentType.WindowsApp, available.ComponentType);
    Assert.True(available.IsAvailableForInstall);
    Assert.False(available.IsInstalledForCurrentUser);
  }

  [Fact]
  public void DesktopEntries_AreHiddenOrphanedDefectOrPrograms()
  {
    var entry = new ProductBuilder.ProductProperties { SourceKeyPath = @"HKEY_LOCAL_MACHINE\X\{1}", DisplayName = "Tool", UninstallString = "u.exe", DisplayVersion = "2.1" };

    Assert.Equal(ComponentType.DesktopApp, AppPackage.FromDesktopProduct(entry, true).ComponentType);
    Assert.Equal(ComponentType.OrphanedDesktopApp, AppPackage.FromDesktopProduct(entry, false).ComponentType);
    // An entry with a name but no uninstall string is a defect, and one with ParentKeyName is
    // hidden even when it is not present.
    Assert.Equal(ComponentType.DefectApp, AppPackage.FromDesktopProduct(new ProductBuilder.ProductProperties { DisplayName = "Tool" }, true).ComponentType);
    Assert.Equal(ComponentType.HiddenApp, AppPackage.FromDesktopProduct(new ProductBuilder.ProductProperties { DisplayName = "KB1", ParentKeyName = "Office" }, false).ComponentType);
  }

  [Fact]
  public void OrphanedProfiles_AreClassifiedByMoniker()
  {
    // Classification goes by the moniker pattern: a recognised prefix gives its own resource key
    // and high confidence, and anything else gives the default key and unknown confidence.
    var chromium = AppPackage.FromOrphanedProfile("cr.sb.prn4f1a2b", null, null, null).OrphanedClassification!;
    var unknown = AppPackage.FromOrphanedProfile("contoso.helper", "Helper", null, null);

    Assert.Equal("Orphaned_ChromiumSandboxPRN", chromium.ResourceKeyPrefix);
    Assert.Equal(OrphanedAppConfidence.High, chromium.Confidence);
    Assert.Equal("Orphaned_Default", unknown.OrphanedClassification!.ResourceKeyPrefix);
    Assert.Equal(OrphanedAppConfidence.Unknown, unknown.OrphanedClassification.Confidence);
  }

  [Fact]
  public void NewOrChanged_IsFoundAgainstTheBaseline_AndAnOldBaselineIsUpgraded()
  {
    var list = new AppPackageList { AppPackage.FromWindowsPackage(Package("A_1")), AppPackage.FromWindowsPackage(Package("B_1")) };
    var baseline = list.GetFingerPrintsOfApps();
    var rescanned = new AppPackageList
    {
      AppPackage.FromWindowsPackage(Package("A_1")),
      AppPackage.FromWindowsPackage(Package("B_1", "2.0.0.0")),
      AppPackage.FromWindowsPackage(Package("C_1")),
    };

    // Against a baseline of A 1.0 and B 1.0, the unchanged A stays unmarked, while B at 2.0 and
    // the new C are marked.
    rescanned.MarkNewOrChanged(baseline);
    Assert.Equal([false, true, true], rescanned.Select(p => p.IsNewOrChanged));
    rescanned.ResetNewOrChangedApplications();
    Assert.All(rescanned, p => Assert.False(p.IsNewOrChanged));

    // An earlier version stored the full names only.
    var oldBaseline = new List<string> { list[0].Fullname!, list[1].Fullname! };
    // A baseline of fingerprints needs no upgrade, but one of plain full names does, and
    // UpgradeBaseline maps each name to its package's fingerprint in the same order.
    Assert.False(AppPackageList.BaselineNeedsUpgrade(baseline));
    Assert.True(AppPackageList.BaselineNeedsUpgrade(oldBaseline));
    Assert.Equal([list[0].FingerPrint, list[1].FingerPrint], list.UpgradeBaseline(oldBaseline));
  }

  [Fact]
  public void ProductGuid_IsReadFromMsiUninstallStringsOnly()
  {
    // The GUID comes back upper-cased, and a string without MsiExec, or null, gives an empty
    // string rather than null.
    Assert.Equal("{23170F69-40C1-2702-2408-000001000000}",
      ProductBuilder.GetProductGuidFromUninstallStringPublic("MsiExec.exe /X{23170f69-40c1-2702-2408-000001000000}"));
    Assert.Equal(string.Empty, ProductBuilder.GetProductGuidFromUninstallStringPublic(@"""C:\Program Files\Tool\unins000.exe"" /SILENT"));
    Assert.Equal(string.Empty, ProductBuilder.GetProductGuidFromUninstallStringPublic(null));
  }

  [Fact]
  public void ProgramPresence_FollowsTheFolderOrTheUninstaller()
  {
    var folder = Directory.CreateTempSubdirectory("ab-present-").FullName;
    try
    {
      bool Present(string? location, string? uninstall) =>
        WindowsAppScanner.IsProgramPresent(new ProductBuilder.ProductProperties { InstallLocation = location, UninstallString = uninstall });

      // An existing folder makes a program present and a missing one absent; without a folder, an
      // uninstaller given by full path must exist, while MsiExec and bare names count as present.
      Assert.True(Present(folder, null));
      Assert.False(Present(Path.Combine(folder, "gone"), null));
      Assert.False(Present(null, $"\"{Path.Combine(folder, "unins000.exe")}\" /SILENT"));
      Assert.True(Present(null, "MsiExec.exe /X{23170F69-40C1-2702-2408-000001000000}"));
      // A name without a folder is started from the PATH (ClickOnce, scripts).
      Assert.True(Present(null, "rundll32.exe dfshim.dll,ShArpMaintain Tool.application, Culture=neutral"));
      Assert.True(Present(null, "cmd /c del tool.ini"));
    }
    finally
    {
      Directory.Delete(folder, true);
    }
  }

  [Fact]
  public void UninstallEntry_Of32BitView_KeepsItsOwnPath()
  {
    const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Tool";

    // Only the 32-bit view on 64-bit Windows moves the key under WOW6432Node, inserted after
    // SOFTWARE; the 64-bit view and 32-bit Windows keep the path as it is.
    Assert.Equal(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Tool",
      ProductBuilder.KeyPathInView(key, Microsoft.Win32.RegistryView.Registry32, is64BitWindows: true));
    Assert.Equal(key, ProductBuilder.KeyPathInView(key, Microsoft.Win32.RegistryView.Registry64, is64BitWindows: true));
    Assert.Equal(key, ProductBuilder.KeyPathInView(key, Microsoft.Win32.RegistryView.Registry32, is64BitWindows: false));
  }

  [Fact]
  public void FileSizeCache_SumsAgainWhatCouldHaveChanged()
  {
    var folder = Directory.CreateTempSubdirectory("ab-size-").FullName;
    try
    {
      File.WriteAllBytes(Path.Combine(folder, "a.bin"), new byte[1000]);
      Directory.CreateDirectory(Path.Combine(folder, "sub"));
      void ChangeDeeperDown(int bytes)
      {
        // A file below a subfolder changes; the top folder's time stays as it was.
        var stamp = Directory.GetLastWriteTimeUtc(folder);
        File.WriteAllBytes(Path.Combine(folder, "sub", "b.bin"), new byte[bytes]);
        Directory.SetLastWriteTimeUtc(folder, stamp);
      }

      ChangeDeeperDown(234);
      // a.bin with 1000 bytes plus b.bin with 234 gives 1234; after b.bin shrinks to 10, version
      // 1.0 still returns the cached 1234, and version 1.1 sums again to 1010.
      Assert.Equal(1234, FileSizeCache.GetFolderSize(folder, "1.0"));
      ChangeDeeperDown(10);
      Assert.Equal(1234, FileSizeCache.GetFolderSize(folder, "1.0"));
      Assert.Equal(1010, FileSizeCache.GetFolderSize(folder, "1.1"));

      // A data folder has no version: it is summed each time.
      Assert.Equal(1010, FileSizeCache.GetFolderSize(folder));
      ChangeDeeperDown(50);
      Assert.Equal(1050, FileSizeCache.GetFolderSize(folder));
    }
    finally
    {
      Directory.Delete(folder, true);
    }
  }
}
