/*
 * Collects the Windows app packages and leftover AppContainer profiles and turns each into an
 * AppPackage. Scan asks PackageManager for the user's packages, and with administrator rights for
 * all users' packages, the provisioned families and each package's installed users. It groups them
 * by family, and ReadFacts merges package properties, AppxManifest.xml values and logo files into
 * one WindowsPackageFacts. Scan adds the user's families to the caller's set, which
 * ScanOrphanedProfiles uses to skip profiles whose package is still installed, so Scan must fill
 * that set first. IsProgramPresent judges whether an Uninstall entry's program is still on disk.
 */
using System.Runtime.Versioning;
using System.Xml.Linq;
using MelsaRa.AppBuster.LibEngine.MSI;
using MelsaRa.Shared.Lib.Base.Security;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.AppBuster.LibEngine.App;

/// <summary>
/// Reads the Windows apps through PackageManager and their manifests, and the AppContainer
/// profiles of the user, into plain facts for AppPackage.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
internal static class WindowsAppScanner
{
  internal const string AppContainerMappings = @"Local Settings\Software\Microsoft\Windows\CurrentVersion\AppContainer\Mappings";

  /// <summary>
  /// One AppPackage per package family: the user's packages; with administrator rights also the
  /// packages of other users and the staged ones (a provisioned one that the user lacks is
  /// available for install).
  /// </summary>
  public static List<AppPackage> Scan(string? userSID, HashSet<string> installedFamilies)
  {
    var manager = new PackageManager();
    // An empty SID asks PackageManager for the current user's packages. Resource packages are left
    // out here and in the all-users list below.
    var userPackages = manager.FindPackagesForUser(userSID ?? string.Empty).Where(p => !p.IsResourcePackage).ToList();
    foreach (var package in userPackages)
      installedFamilies.Add(package.Id.FamilyName);

    // Without administrator rights only the user's own packages are grouped, the provisioned set
    // stays empty and no package gets a user list.
    var all = userPackages;
    var provisioned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var usersByFullName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    if (UserRole.IsAdministrator)
    {
      all = manager.FindPackages().Where(p => !p.IsResourcePackage).ToList();
      try
      {
        // A failure here is only logged, so every family then counts as not provisioned.
        foreach (var package in manager.FindProvisionedPackages())
          provisioned.Add(package.Id.FamilyName);
      }
      catch (Exception ex)
      {
        Log?.Info("Provisioned packages not readable: {0}", ex.Message);
      }
      // Keeps, per full name, the SIDs whose install state is Installed; a package installed for
      // no user gets an empty list.
      foreach (var package in all)
        usersByFullName[package.Id.FullName] = manager.FindUsers(package.Id.FullName)
          .Where(u => u.InstallState == PackageInstallState.Installed)
          .Select(u => u.UserSecurityId).ToList();
    }

    var result = new List<AppPackage>();
    // Case-insensitive grouping puts every version and architecture of a family into one group,
    // giving one AppPackage per family. A family that throws while being read is logged and left
    // out, and the others go on.
    foreach (var family in all.GroupBy(p => p.Id.FamilyName, StringComparer.OrdinalIgnoreCase))
    {
      try
      {
        var packages = family.ToList();
        // The union of the users of all packages in the family; empty without administrator
        // rights, because usersByFullName was never filled.
        var users = packages.SelectMany(p => usersByFullName.GetValueOrDefault(p.Id.FullName) ?? []).Distinct().ToList();
        var facts = ReadFacts(packages, users, installedFamilies.Contains(family.Key), provisioned.Contains(family.Key), UserRole.IsAdministrator);
        result.Add(AppPackage.FromWindowsPackage(facts, packages));
      }
      catch (Exception ex)
      {
        Log?.Info("Package family {0} passed over: {1}", family.Key, ex.Message);
      }
    }
    return result;
  }

  /// <summary>
  /// Identity, names, dates and flags come from the first package of the group; only Platforms
  /// looks at every package. Properties that can throw are read through SafeGet, so one unreadable
  /// value does not drop the family.
  /// </summary>
  private static WindowsPackageFacts ReadFacts(List<Package> packages, List<string> users, bool installedForUser, bool provisioned, bool knowsOtherUsers)
  {
    var main = packages[0];
    var location = SafeGet(() => main.InstalledPath);
    var manifest = ReadManifest(location);
    // Built under the running user's local application data, even for a package only other users
    // have. Its last write time becomes LastUsedDate, which is null without the folder.
    var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", main.Id.FamilyName);
    var version = main.Id.Version;
    // NonRemovable needs both a System signature and an install path containing \SystemApps\.
    // StatusOk is true when Status cannot be read. Without administrator rights, Users is ["self"]
    // or empty and InteractiveUserCount is 1 either way.
    return new WindowsPackageFacts
    {
      Name = main.Id.Name,
      FullName = main.Id.FullName,
      FamilyName = main.Id.FamilyName,
      DisplayName = SafeGet(() => main.DisplayName),
      Publisher = SafeGet(() => main.PublisherDisplayName),
      Version = new Version(version.Major, version.Minor, version.Build, version.Revision),
      Platforms = packages.Select(p => ToPlatform(p.Id.Architecture)).Distinct().ToList(),
      InstalledLocation = location,
      InstalledDate = SafeGet(() => (DateTime?)main.InstalledDate.LocalDateTime),
      LastUsedDate = Directory.Exists(dataFolder) ? Directory.GetLastWriteTime(dataFolder) : null,
      IsFramework = main.IsFramework,
      IsSystem = main.SignatureKind == PackageSignatureKind.System,
      IsStore = main.SignatureKind == PackageSignatureKind.Store,
      NonRemovable = main.SignatureKind == PackageSignatureKind.System
        && (location?.Contains(@"\SystemApps\", StringComparison.OrdinalIgnoreCase) ?? false),
      InstalledForUser = installedForUser,
      Provisioned = provisioned,
      StatusOk = SafeGet(() => main.Status.VerifyIsOK(), true),
      // Without administrator rights only the user's own installation is known.
      Users = knowsOtherUsers ? users : installedForUser ? ["self"] : [],
      InteractiveUserCount = knowsOtherUsers ? users.Count(u => u.StartsWith("S-1-5-21-", StringComparison.Ordinal)) : 1,
      AppListEntry = manifest.AppListEntry,
      BackgroundColor = manifest.BackgroundColor,
      LogoPath = SafeGet(() => main.Logo?.LocalPath),
      UnplatedLogoPath = FindLogoVariant(location, manifest.Square44x44Logo, "altform-unplated"),
      LightUnplatedLogoPath = FindLogoVariant(location, manifest.Square44x44Logo, "altform-lightunplated"),
      DataFolder = dataFolder,
    };
  }

  internal record ManifestFacts(bool AppListEntry, string? BackgroundColor, string? Square44x44Logo);

  /// <summary>
  /// The first VisualElements of AppxManifest.xml: its tile colour, its small logo and whether the
  /// app shows in the app list.
  /// </summary>
  internal static ManifestFacts ReadManifest(string? installedLocation)
  {
    // Any read or parse error gives the same defaults as a missing manifest, so the app counts as
    // shown in the app list.
    try
    {
      var file = installedLocation == null ? null : Path.Combine(installedLocation, "AppxManifest.xml");
      if (file == null || !File.Exists(file))
        return new ManifestFacts(true, null, null);
      // Matching by LocalName finds VisualElements in whatever XML namespace it sits; only the
      // first in document order is read.
      var visual = XDocument.Load(file).Descendants().FirstOrDefault(e => e.Name.LocalName == "VisualElements");
      // A manifest with no VisualElements at all counts as not shown in the app list.
      if (visual == null)
        return new ManifestFacts(false, null, null);
      // A "transparent" or missing colour becomes null. AppListEntry is false only for the value
      // "none", in any letter case.
      var color = (string?)visual.Attribute("BackgroundColor");
      return new ManifestFacts(
        !string.Equals((string?)visual.Attribute("AppListEntry"), "none", StringComparison.OrdinalIgnoreCase),
        string.Equals(color, "transparent", StringComparison.OrdinalIgnoreCase) ? null : color,
        (string?)visual.Attribute("Square44x44Logo"));
    }
    catch (Exception)
    {
      return new ManifestFacts(true, null, null);
    }
  }

  /// <summary>
  /// "Assets\Square44x44Logo.png" with "altform-unplated" finds the largest of
  /// "Assets\Square44x44Logo.targetsize-NN_altform-unplated.png" up to 48 pixels (else any size).
  /// </summary>
  internal static string? FindLogoVariant(string? installedLocation, string? logo, string variant)
  {
    if (string.IsNullOrEmpty(installedLocation) || string.IsNullOrEmpty(logo))
      return null;
    var path = Path.Combine(installedLocation, logo.Replace('\\', Path.DirectorySeparatorChar));
    var folder = Path.GetDirectoryName(path);
    if (folder == null || !Directory.Exists(folder))
      return null;
    // Example: "Assets\Square44x44Logo.png" with "altform-unplated" searches Assets for
    // "Square44x44Logo.targetsize-*_altform-unplated.png". The size is the text between
    // ".targetsize-" and the next underscore, or 0 if it does not parse. Sizes up to 48 sort
    // first, largest first, and bigger ones follow, smallest first. So 16, 24, 48 and 256 give 48,
    // while only 64 and 256 give 64.
    var candidates = Directory.GetFiles(folder, $"{Path.GetFileNameWithoutExtension(path)}.targetsize-*_{variant}{Path.GetExtension(path)}")
      .Select(f => (File: f, Size: int.TryParse(Path.GetFileName(f).Split(".targetsize-")[1].Split('_')[0], out var s) ? s : 0))
      .OrderBy(c => c.Size > 48 ? 1 : 0).ThenByDescending(c => c.Size > 48 ? -c.Size : c.Size)
      .ToList();
    // With no candidate, FirstOrDefault yields the default tuple, whose File is null.
    return candidates.FirstOrDefault().File;
  }

  private static PackagePlatform ToPlatform(Windows.System.ProcessorArchitecture architecture) => architecture switch
  {
    Windows.System.ProcessorArchitecture.X86 => PackagePlatform.X86,
    Windows.System.ProcessorArchitecture.X64 => PackagePlatform.X64,
    Windows.System.ProcessorArchitecture.Arm => PackagePlatform.Arm,
    Windows.System.ProcessorArchitecture.Arm64 => PackagePlatform.Arm64,
    Windows.System.ProcessorArchitecture.Neutral => PackagePlatform.Neutral,
    _ => PackagePlatform.Unknown,
  };

  /// <summary>
  /// An Uninstall entry's program is there while its folder is, or (without a folder) its
  /// uninstaller; msiexec entries count as there.
  /// </summary>
  public static bool IsProgramPresent(ProductBuilder.ProductProperties product)
  {
    // A recorded install folder alone decides, after surrounding spaces and quotes are removed;
    // the uninstaller is then not looked at.
    if (!string.IsNullOrWhiteSpace(product.InstallLocation))
      return Directory.Exists(product.InstallLocation.Trim().Trim('"'));
    var command = product.UninstallString?.Trim();
    // A missing command, or one run through msiexec, is not checked on disk and counts as present.
    if (string.IsNullOrEmpty(command) || command.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
      return true;
    var executable = command.StartsWith('"')
      ? command[1..].Split('"')[0]
      : command[..(command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) is var i and >= 0 ? i + 4 : command.Length)];
    // A name without a folder (rundll32.exe dfshim.dll,…, cmd, powershell) is started from the
    // PATH: it counts as there.
    if (executable.Split(' ')[0].IndexOfAny(['\\', '/', ':']) < 0)
      return true;
    return File.Exists(Environment.ExpandEnvironmentVariables(executable));
  }

  /// <summary>
  /// The user's AppContainer profiles whose package is no longer installed.
  /// </summary>
  public static List<AppPackage> ScanOrphanedProfiles(string? userSID, HashSet<string> installedFamilies)
  {
    var result = new List<AppPackage>();
    // The user's own profiles are read through HKEY_CURRENT_USER, so removing them needs no
    // elevation.
    if (userSID == System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value)
      userSID = null;
    // Another user's profiles are read under HKEY_USERS\<SID>_Classes. If that key cannot be
    // opened, the result stays empty.
    var keyPath = string.IsNullOrEmpty(userSID) ? $@"Software\Classes\{AppContainerMappings}" : $@"{userSID}_Classes\{AppContainerMappings}";
    using var mappings = (string.IsNullOrEmpty(userSID) ? Registry.CurrentUser : Registry.Users).OpenSubKey(keyPath, false);
    if (mappings == null)
      return result;
    var packagesFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
    foreach (var containerSid in mappings.GetSubKeyNames())
    {
      using var mapping = mappings.OpenSubKey(containerSid, false);
      // Mappings without a non-empty Moniker string are skipped, as is any moniker in
      // installedFamilies, which only Scan fills from the installed packages.
      if (mapping?.GetValue("Moniker") is not string { Length: > 0 } moniker || installedFamilies.Contains(moniker))
        continue;
      var folder = Path.Combine(packagesFolder, moniker);
      // The data folder is passed only when it exists, and it is always sought under the running
      // user's local application data.
      result.Add(AppPackage.FromOrphanedProfile(moniker, mapping.GetValue("DisplayName") as string,
        Directory.Exists(folder) ? folder : null, mapping.Name));
    }
    return result;
  }

  /// <summary>
  /// Returns fallback, which is default(T) unless given, when read throws any exception.
  /// </summary>
  private static T? SafeGet<T>(Func<T> read, T? fallback = default)
  {
    try { return read(); }
    catch (Exception) { return fallback; }
  }
}
