using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.LibEngine.MSI;
using MelsaRa.AppBuster.LibEngine.Support.FileOps;
using MelsaRa.Shared.Lib.Base.Security;
using Microsoft.Win32;
using Windows.Management.Deployment;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.AppBuster.LibEngine.App;

public partial class AppPackage
{
  /// <summary>
  /// Where a removal applies. The second set of names is the one the package dialog uses for the
  /// same scopes.
  /// </summary>
  [Flags]
  public enum RemovalType
  {
    None = 0,
    CurrentUser = 1,
    AllUsers = 2,
    /// <summary>All users, and the package is de-provisioned so that new users don't get it.</summary>
    Machine = 4,

    ForCurrentUserProfileOnly = CurrentUser,
    ForAllUserProfiles = AllUsers,
    MachineWide = Machine,
  }

  /// <summary>
  /// How long an uninstaller may run before the removal is reported as still running.
  /// </summary>
  internal static TimeSpan UninstallerTimeout { get; } = TimeSpan.FromMinutes(30);

  private const int ERROR_SUCCESS_REBOOT_INITIATED = 1641;
  private const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;
  private const int ERROR_INSTALL_USEREXIT = 1602;
  private const int ERROR_CANCELLED = 1223;

  /// <summary>
  /// The last uninstaller asked for a restart of Windows.
  /// </summary>
  public bool RestartRequired { get; private set; }

  public void Uninstall(RemovalType removalType) => Uninstall(removalType, null);

  /// <summary>
  /// Removes the app: a Windows app for the scope asked, a desktop program through its
  /// uninstaller, a leftover by deleting its folders and registry entries. Work that needs
  /// administrator rights goes to the elevation service when this process is not elevated.
  /// </summary>
  public void Uninstall(RemovalType removalType, IElevationService? elevationService, IProgress<AppActionProgress>? progress = null)
  {
    progress?.Report(new AppActionProgress(0, DisplayName));
    RestartRequired = false;
    switch (ComponentType)
    {
      case ComponentType.OrphanedApp or ComponentType.OrphanedDesktopApp or ComponentType.StagedRemnant:
      case ComponentType.DefectApp when IsDesktopApp:
        RemoveLeftovers(elevationService, onReboot: false);
        break;
      case ComponentType.HiddenApp or ComponentType.DesktopApp:
        RunUninstaller(progress);
        break;
      default:
        RemoveWindowsApp(removalType, elevationService, progress);
        break;
    }
    progress?.Report(new AppActionProgress(100, DisplayName));
  }

  /// <summary>
  /// For leftovers whose files are held open: deletes what it can and marks the rest for deletion
  /// at the next start of Windows. True when nothing is left that could not be handled.
  /// </summary>
  public bool ScheduleRemovalOnReboot(RemovalType removalType, IElevationService? elevationService, IProgress<AppActionProgress>? progress)
  {
    progress?.Report(new AppActionProgress(null, DisplayName));
    if (!IsDesktopApp && ComponentType != ComponentType.OrphanedApp)
      return false;
    return RemoveLeftovers(elevationService, onReboot: true);
  }

  /// <summary>
  /// Ends the processes of a FileLockedByAtLeastOneProcessException that can be closed: asks them
  /// to close, then ends those still running.
  /// </summary>
  public void CloseLockingProcesses(object? lockingProcessInfos, IElevationService? elevationService)
  {
    if (lockingProcessInfos is not IEnumerable<LockerInfo> lockers)
      return;
    var denied = new List<int>();
    foreach (var locker in lockers.Where(l => l.CanBeClosed))
    {
      try
      {
        using var process = Process.GetProcessById(locker.Pid);
        if (process.CloseMainWindow() && process.WaitForExit(TimeSpan.FromSeconds(5)))
          continue;
        process.Kill(true);
        process.WaitForExit(TimeSpan.FromSeconds(5));
      }
      catch (ArgumentException)
      {
        // Already ended.
      }
      catch (Exception ex) when (ex is Win32Exception or UnauthorizedAccessException)
      {
        denied.Add(locker.Pid);
      }
    }
    if (denied.Count > 0 && !UserRole.IsAdministrator && elevationService != null)
      ThrowIfFailed(elevationService.ExecuteAsync(new CloseProcessesCommand { ProcessIds = denied }).GetAwaiter().GetResult());
  }

  public void Install() => Install(null);

  /// <summary>
  /// Registers an app that is available for install (provisioned on the machine) for the user.
  /// </summary>
  public void Install(IElevationService? elevationService, IProgress<AppActionProgress>? progress = null)
  {
    if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041) || string.IsNullOrEmpty(FamilyName))
      throw new PackageInstallFailedException($"'{DisplayName}' cannot be installed here.", 0, false);
    progress?.Report(new AppActionProgress(0, DisplayName));
    if (!string.IsNullOrEmpty(InstalledLocation) && !Directory.Exists(InstalledLocation))
      throw new PackageInstallFailedException($"The package files of '{DisplayName}' are missing.", 0, true);
    RegisterForUser(FamilyName);
    IsInstalledForCurrentUser = true;
    progress?.Report(new AppActionProgress(100, DisplayName));
  }

  [SupportedOSPlatform("windows10.0.19041.0")]
  private static void RegisterForUser(string familyName)
  {
    var operation = new PackageManager().RegisterPackageByFamilyNameAsync(familyName, null, DeploymentOptions.None, null, null);
    var (error, hresult) = Outcome(operation);
    if (hresult != 0)
      throw new PackageInstallFailedException(error, hresult,
        hresult == unchecked((int)0x80073CF1)); // ERROR_INSTALL_PACKAGE_NOT_FOUND
  }

  /// <summary>
  /// The error text and HResult of a deployment, HResult 0 when it succeeded: a failed deployment
  /// either reports them in its result or throws them when awaited.
  /// </summary>
  [SupportedOSPlatform("windows10.0.19041.0")]
  private static (string Error, int HResult) Outcome(Windows.Foundation.IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation)
  {
    try
    {
      var result = operation.AsTask().GetAwaiter().GetResult();
      return (result.ErrorText, result.ExtendedErrorCode?.HResult ?? 0);
    }
    catch (Exception ex)
    {
      return (ex.Message, ex.HResult);
    }
  }

  /// <summary>
  /// Starts the program's modify (change) command. A declined elevation prompt ends it quietly;
  /// a command that does not start is logged.
  /// </summary>
  public void Modify()
  {
    var command = ProductProperties?.FirstOrDefault()?.ModifyPath;
    if (string.IsNullOrEmpty(command))
      return;
    var (file, arguments) = SplitCommand(command);
    try
    {
      Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = true })?.Dispose();
    }
    catch (Win32Exception ex) when (ex.NativeErrorCode == ERROR_CANCELLED)
    {
      // the user declined the elevation prompt
    }
    catch (Exception ex)
    {
      Log?.Warning("Modify command of '{0}' did not start: {1}", DisplayName, ex.Message);
    }
  }

  private void RunUninstaller(IProgress<AppActionProgress>? progress)
  {
    var product = ProductProperties?.FirstOrDefault() ?? throw new UninstallerFailedException($"'{DisplayName}' has no uninstaller.");
    var productCode = ProductBuilder.GetProductGuidFromUninstallStringPublic(product.UninstallString);
    var command = productCode.Length > 0 && product.UninstallString!.Contains("msiexec", StringComparison.OrdinalIgnoreCase)
      ? $"msiexec.exe /x {productCode} /passive /norestart"
      : !string.IsNullOrWhiteSpace(product.QuietUninstallString) ? product.QuietUninstallString : product.UninstallString;
    if (string.IsNullOrWhiteSpace(command))
      throw new UninstallerFailedException($"'{DisplayName}' has no uninstaller.");

    var (file, arguments) = SplitCommand(Environment.ExpandEnvironmentVariables(command));
    Process? process;
    try
    {
      // Through the shell, so that an uninstaller that needs administrator rights asks for them.
      process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = OperatingSystem.IsWindows() });
    }
    catch (Win32Exception ex) when (ex.NativeErrorCode == ERROR_CANCELLED)
    {
      throw new UninstallerFailedException($"The uninstaller of '{DisplayName}' was cancelled.", ERROR_CANCELLED, cancelled: true, inner: ex);
    }
    catch (Exception ex)
    {
      throw new UninstallerFailedException($"The uninstaller of '{DisplayName}' did not start: {ex.Message}", inner: ex);
    }
    if (process == null)
      throw new UninstallerFailedException($"The uninstaller of '{DisplayName}' did not start.");
    using (process)
    {
      progress?.Report(new AppActionProgress(null, DisplayName));
      if (!process.WaitForExit(UninstallerTimeout))
        throw new UninstallerFailedException($"The uninstaller of '{DisplayName}' is still running.", stillRunning: true);
      Log?.Info("Uninstaller of '{0}' ended with {1}.", DisplayName, process.ExitCode);
      ApplyUninstallerExitCode(process.ExitCode);
    }
  }

  /// <summary>
  /// 0 is done; 3010 and 1641 are done and ask for a restart; 1602 and 1223 mean the user
  /// cancelled; anything else failed.
  /// </summary>
  internal void ApplyUninstallerExitCode(int exitCode)
  {
    if (exitCode is ERROR_SUCCESS_REBOOT_REQUIRED or ERROR_SUCCESS_REBOOT_INITIATED)
      RestartRequired = true;
    else if (exitCode != 0)
      throw new UninstallerFailedException($"The uninstaller of '{DisplayName}' failed with {exitCode}.", exitCode,
        cancelled: exitCode is ERROR_INSTALL_USEREXIT or ERROR_CANCELLED);
  }

  /// <summary>
  /// "\"C:\x\un.exe\" /S" and "C:\x\un.exe /S" give the program and its arguments.
  /// </summary>
  internal static (string File, string Arguments) SplitCommand(string command)
  {
    command = command.Trim();
    if (command.StartsWith('"'))
    {
      var end = command.IndexOf('"', 1);
      return end < 0 ? (command.Trim('"'), string.Empty) : (command[1..end], command[(end + 1)..].Trim());
    }
    var exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
    if (exe >= 0)
      return (command[..(exe + 4)], command[(exe + 4)..].Trim());
    var space = command.IndexOf(' ');
    return space < 0 ? (command, string.Empty) : (command[..space], command[(space + 1)..].Trim());
  }

  private void RemoveWindowsApp(RemovalType removalType, IElevationService? elevationService, IProgress<AppActionProgress>? progress)
  {
    if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041) || Packages == null || Packages.Count == 0)
      throw new ScopeNotApplicableException($"'{DisplayName}' is not installed as a package here.");

    if (removalType.HasFlag(RemovalType.Machine) || removalType.HasFlag(RemovalType.AllUsers))
    {
      var command = new RemovePackageCommand
      {
        PackageFullNames = Packages.Select(p => p.Id.FullName).ToList(),
        DeprovisionFamilyName = removalType.HasFlag(RemovalType.Machine) ? FamilyName : null,
      };
      if (UserRole.IsAdministrator)
        RemovePackages(command, progress);
      else if (elevationService != null)
        ThrowIfFailed(elevationService.ExecuteAsync(command).GetAwaiter().GetResult());
      else
        throw new UnauthorizedAccessException($"Removing '{DisplayName}' for all users needs administrator rights.");
      IsInstalledForCurrentUser = false;
      return;
    }

    if (IsInstalledForCurrentUser != true)
    {
      var otherUser = PackageUsers?.FirstOrDefault(u => u.StartsWith("S-1-5-21-", StringComparison.Ordinal));
      if (otherUser != null)
        throw new InstalledForAnotherUserException($"'{DisplayName}' is installed for another user.", UserNameOf(otherUser));
      throw new ScopeNotApplicableException($"'{DisplayName}' is not installed for the current user.");
    }
    // Only this user's packages: another user's version of the family cannot be removed for this user.
    var own = new PackageManager().FindPackagesForUser(string.Empty, Packages[0].Id.FamilyName).Where(p => !p.IsResourcePackage);
    RemovePackages(new RemovePackageCommand { PackageFullNames = own.Select(p => p.Id.FullName).ToList() }, progress, forAllUsers: false);
    IsInstalledForCurrentUser = false;
  }

  /// <summary>
  /// Removes the packages through PackageManager (for all users unless asked otherwise) and
  /// de-provisions the family when the command says so.
  /// </summary>
  [SupportedOSPlatform("windows10.0.19041.0")]
  internal static void RemovePackages(RemovePackageCommand command, IProgress<AppActionProgress>? progress, bool forAllUsers = true)
  {
    var manager = new PackageManager();
    var options = forAllUsers ? RemovalOptions.RemoveForAllUsers : RemovalOptions.None;
    foreach (var fullName in command.PackageFullNames)
    {
      var operation = manager.RemovePackageAsync(fullName, options);
      operation.Progress = (_, p) => progress?.Report(new AppActionProgress((int)p.percentage, fullName));
      var (error, hresult) = Outcome(operation);
      if (hresult != 0)
        throw new PackageRemovalFailedException(error, hresult);
    }
    if (!string.IsNullOrEmpty(command.DeprovisionFamilyName))
    {
      var (error, hresult) = Outcome(manager.DeprovisionPackageForAllUsersAsync(command.DeprovisionFamilyName));
      if (hresult != 0)
        throw new PackageRemovalFailedException(error, hresult);
    }
  }

  /// <summary>
  /// Deletes the folders and registry entries of a leftover (or, on reboot, marks what is held
  /// open). The machine's part goes to the elevation service when this process is not elevated.
  /// </summary>
  private bool RemoveLeftovers(IElevationService? elevationService, bool onReboot)
  {
    if (ComponentType == ComponentType.StagedRemnant && Packages is { Count: > 0 })
    {
      RemoveWindowsApp(RemovalType.AllUsers, elevationService, null);
      return true;
    }
    if (ComponentType == ComponentType.OrphanedApp && !onReboot && OperatingSystem.IsWindows() && Fullname != null)
      DeleteAppContainerProfile(Fullname);

    var command = new DeleteLeftoversCommand { OnReboot = onReboot };
    if (!string.IsNullOrWhiteSpace(InstalledLocation))
      command.Folders.Add(InstalledLocation.Trim().Trim('"'));
    if (ProductProperties?.FirstOrDefault()?.SourceKeyPath is { } uninstallKey)
      command.RegistryKeys.Add(uninstallKey);
    if (_OrphanRegistryKey != null)
      command.RegistryKeys.Add(_OrphanRegistryKey);
    foreach (var folder in command.Folders)
      SafeDelete.CheckPath(folder);

    var needsAdmin = command.RegistryKeys.Any(k => !k.StartsWith("HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase));
    if (needsAdmin && !UserRole.IsAdministrator && elevationService != null && OperatingSystem.IsWindows())
    {
      ThrowIfFailed(elevationService.ExecuteAsync(command).GetAwaiter().GetResult());
      return true;
    }
    return DeleteLeftovers(command);
  }

  /// <summary>
  /// What DeleteLeftoversCommand asks, in this process.
  /// </summary>
  internal static bool DeleteLeftovers(DeleteLeftoversCommand command)
  {
    var complete = true;
    foreach (var folder in command.Folders)
    {
      if (command.OnReboot)
        complete &= SafeDelete.DeleteFolderOnReboot(folder);
      else
        SafeDelete.DeleteFolder(folder);
    }
    if (OperatingSystem.IsWindows())
    {
      foreach (var key in command.RegistryKeys)
        DeleteRegistryKey(key);
    }
    return complete;
  }

  [SupportedOSPlatform("windows")]
  private static void DeleteRegistryKey(string fullKeyPath)
  {
    var separator = fullKeyPath.IndexOf('\\');
    if (separator < 0)
      return;
    using var hive = fullKeyPath[..separator].ToUpperInvariant() switch
    {
      // The 64-bit view, so a 32-bit entry's path (below WOW6432Node) names the key it was read from.
      "HKEY_LOCAL_MACHINE" => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64),
      "HKEY_CURRENT_USER" => Registry.CurrentUser,
      "HKEY_USERS" => Registry.Users,
      _ => null,
    };
    hive?.DeleteSubKeyTree(fullKeyPath[(separator + 1)..], false);
  }

  [System.Runtime.InteropServices.DllImport("userenv.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  private static extern int DeleteAppContainerProfile(string appContainerName);

  private static void ThrowIfFailed(ElevationResponse response)
  {
    if (!response.Success)
      throw new InvalidOperationException(response.Error ?? "The elevated operation failed.");
  }

  private static string UserNameOf(string sid)
  {
    if (!OperatingSystem.IsWindows())
      return sid;
    try { return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value; }
    catch (Exception) { return sid; }
  }
}
