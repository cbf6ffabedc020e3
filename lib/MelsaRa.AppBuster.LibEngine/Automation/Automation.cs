using System.Runtime.InteropServices;
using Microsoft.Win32;
using MelsaRa.AppBuster.LibEngine.MSI;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.AppBuster.LibEngine.Automation;

public interface IUpdateScheduler;

public class NullUpdateScheduler : IUpdateScheduler;

/// <summary>
/// The update scheduler of a program with a known executable; it schedules no runs (the updater
/// checks while the program is open).
/// </summary>
public class TaskSchedulerUpdateScheduler : IUpdateScheduler
{
  /// <param name="executablePath">The program's path, which the caller hands in.</param>
  public TaskSchedulerUpdateScheduler(string executablePath)
  {
  }
}

/// <summary>
/// An app came (Installed) or went.
/// </summary>
public class InstallationEvent(bool installed, string? displayName) : EventArgs
{
  public bool Installed { get; } = installed;
  public string? DisplayName { get; } = displayName;
}

/// <summary>
/// Tells when apps are installed or removed outside the program.
/// </summary>
public interface IInstallationMonitor
{
  bool IsSupported { get; }
  event EventHandler<InstallationEvent>? InstallationChanged;
  void Start();
  void Stop();
}

/// <summary>
/// Where no monitor is available: not supported, and raises nothing.
/// </summary>
public class NullInstallationMonitor : IInstallationMonitor
{
  public bool IsSupported => false;
  public event EventHandler<InstallationEvent>? InstallationChanged { add { } remove { } }
  public void Start() { }
  public void Stop() { }
}

/// <summary>
/// Watches the Uninstall keys (machine, both views, and user) and the user's package repository
/// key; on a change it compares the entries with those it saw before and raises one event per
/// app that came or went.
/// </summary>
public class RegistryInstallationMonitor : IInstallationMonitor
{
  private const string PackageRepository = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

  private CancellationTokenSource? _Stop;
  private readonly List<Thread> _Watchers = [];
  private Dictionary<string, string> _Known = new();
  private readonly object _Lock = new();

  public bool IsSupported => OperatingSystem.IsWindows();

  public event EventHandler<InstallationEvent>? InstallationChanged;

  public void Start()
  {
    if (!IsSupported || _Stop != null)
      return;
    _Stop = new CancellationTokenSource();
    _Known = Snapshot();
    (RegistryHive, RegistryView, string)[] keys =
    [
      (RegistryHive.LocalMachine, RegistryView.Registry64, ProductBuilder.UninstallKeyPath),
      (RegistryHive.LocalMachine, RegistryView.Registry32, ProductBuilder.UninstallKeyPath),
      (RegistryHive.CurrentUser, RegistryView.Default, ProductBuilder.UninstallKeyPath),
      (RegistryHive.CurrentUser, RegistryView.Default, PackageRepository),
    ];
    foreach (var key in keys)
    {
      var thread = new Thread(() => Watch(key, _Stop.Token)) { IsBackground = true, Name = "InstallationMonitor" };
      _Watchers.Add(thread);
      thread.Start();
    }
  }

  public void Stop()
  {
    _Stop?.Cancel();
    _Stop = null;
    _Watchers.Clear();
  }

  private void Watch((RegistryHive Hive, RegistryView View, string Path) target, CancellationToken stop)
  {
    if (!OperatingSystem.IsWindows())
      return;
    try
    {
      using var root = RegistryKey.OpenBaseKey(target.Hive, target.View);
      using var key = root.OpenSubKey(target.Path, false);
      if (key == null)
        return;
      using var changed = new AutoResetEvent(false);
      while (!stop.IsCancellationRequested)
      {
        if (RegNotifyChangeKeyValue(key.Handle.DangerousGetHandle(), true, REG_NOTIFY_CHANGE_NAME | REG_NOTIFY_CHANGE_LAST_SET,
              changed.SafeWaitHandle.DangerousGetHandle(), true) != 0)
          return;
        if (WaitHandle.WaitAny([changed, stop.WaitHandle]) == 1)
          return;
        RaiseChanges();
      }
    }
    catch (Exception ex)
    {
      Log?.Info("Installation monitor for {0} ended: {1}", target.Path, ex.Message);
    }
  }

  private void RaiseChanges()
  {
    List<InstallationEvent> events;
    lock (_Lock)
    {
      var now = Snapshot();
      events = now.Where(e => !_Known.ContainsKey(e.Key)).Select(e => new InstallationEvent(true, e.Value))
        .Concat(_Known.Where(e => !now.ContainsKey(e.Key)).Select(e => new InstallationEvent(false, e.Value))).ToList();
      _Known = now;
    }
    foreach (var e in events)
      InstallationChanged?.Invoke(this, e);
  }

  /// <summary>
  /// Key path to display name of every Uninstall entry, and the user's package full names.
  /// </summary>
  private static Dictionary<string, string> Snapshot()
  {
    var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    if (!OperatingSystem.IsWindows())
      return entries;
    foreach (var product in ProductBuilder.ReadUninstallEntries())
      entries[product.SourceKeyPath!] = product.DisplayName!;
    using var packages = Registry.CurrentUser.OpenSubKey(PackageRepository, false);
    foreach (var name in packages?.GetSubKeyNames() ?? [])
      entries["package:" + name] = name.Split('_')[0];
    return entries;
  }

  private const int REG_NOTIFY_CHANGE_NAME = 0x1;
  private const int REG_NOTIFY_CHANGE_LAST_SET = 0x4;

  [DllImport("advapi32.dll")]
  private static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool watchSubtree, int notifyFilter, IntPtr hEvent, bool asynchronous);
}
