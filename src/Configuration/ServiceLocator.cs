/*
 * Static registry of engine services. Each property starts with a default so it can be used before
 * startup: no-op or null versions for winget, update scheduling and installation monitoring, and
 * basic ones for the dashboard and security score. Initialize replaces the winget service, the
 * update scheduler and the installation monitor once.
 */
using MelsaRa.AppBuster.LibEngine.Automation;
using MelsaRa.AppBuster.LibEngine.Dashboard;
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.LibEngine.Security;
using MelsaRa.AppBuster.LibEngine.Winget;
using MelsaRa.Shared.Lib.Base;
using Product = MelsaRa.Shared.Lib.Base.Config.Product;

namespace MelsaRa.AppBuster.WinApp.Configuration;

public static class ServiceLocator
{
  public static IWingetService Winget { get; private set; } = new NoopWingetService();

  public static IDashboardService Dashboard { get; private set; } = new DashboardService();

  public static ISecurityScoreProvider SecurityScore { get; private set; } = new BasicSecurityScoreProvider();

  public static IUpdateScheduler UpdateScheduler { get; private set; } = new NullUpdateScheduler();

  public static IInstallationMonitor InstallationMonitor { get; private set; } = new NullInstallationMonitor();

  private static readonly object _lock = new();
  private static bool _initialized;

  /// <summary>
  /// The lock and flag make repeated or concurrent calls keep the first elevation service; later
  /// calls return without effect.
  /// </summary>
  public static void Initialize(IElevationService elevationService)
  {
    lock (_lock)
    {
      if (_initialized)
        return;

      Winget = new WingetService(elevationService);

      var exePath = Product.ExecutablePath ?? Environment.ProcessPath;
      // Without an executable path, the null update scheduler stays in place.
      if (!string.IsNullOrEmpty(exePath))
        UpdateScheduler = new TaskSchedulerUpdateScheduler(exePath);

      InstallationMonitor = new RegistryInstallationMonitor();

      _initialized = true;
    }
  }
}
