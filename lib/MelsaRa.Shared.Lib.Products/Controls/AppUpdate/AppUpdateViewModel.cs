using System.ComponentModel;
using System.Net.Http;
using MelsaRa.Shared.Lib.Install;

namespace MelsaRa.Shared.Lib.Products.Controls.AppUpdate;

/// <summary>
/// What the update status bar shows of the updater, and its actions: check now, and install (or
/// download) the available update.
/// </summary>
public class AppUpdateViewModel : INotifyPropertyChanged
{
  private readonly Func<string> _ProductName;
  private readonly Func<bool> _CanInstallNow;
  private readonly Action _ExitRequested;
  private bool _ReportNoUpdate;
  private bool _Dismissed;

  public AppUpdateViewModel(AppUpdater updater, Func<string> productName, Func<bool> canInstallNow, Action exitRequested)
  {
    Updater = updater;
    _ProductName = productName;
    _CanInstallNow = canInstallNow;
    _ExitRequested = exitRequested;
    updater.StateChanged += (_, _) => Changed();
  }

  public event PropertyChangedEventHandler? PropertyChanged;

  public AppUpdater Updater { get; }

  /// <summary>
  /// The bar's line: nothing while up to date (unless a check asked to say so), the new version
  /// when one is available, the failure after a failed check.
  /// </summary>
  public string StatusText => _Dismissed ? string.Empty : Updater.State switch
  {
    AppUpdateState.Checking when _ReportNoUpdate => Properties.Resources.AppUpdate_Checking,
    AppUpdateState.UpdateAvailable => string.Format(Properties.Resources.AppUpdate_Available, _ProductName(), FormatVersion(Updater.AvailableVersion)),
    AppUpdateState.Installing => Properties.Resources.AppUpdate_Installing,
    AppUpdateState.UpdateFailed => string.Format(Properties.Resources.AppUpdate_FailedWith, DescribeError(Updater.LastError) ?? Properties.Resources.AppUpdate_Failed),
    AppUpdateState.UpToDate when _ReportNoUpdate => string.Format(Properties.Resources.AppUpdate_UpToDate, _ProductName(), FormatVersion(Updater.InstalledVersion)),
    _ => string.Empty,
  };

  public bool IsVisible => StatusText.Length > 0;

  /// <summary>
  /// The bar's button: install in place, or open the download page for an installation that
  /// cannot exchange itself; null when there is nothing to do.
  /// </summary>
  public string? ButtonText => _Dismissed || Updater.State != AppUpdateState.UpdateAvailable ? null
    : Updater.CanSelfUpdate ? Properties.Resources.AppUpdate_Install : Properties.Resources.AppUpdate_Download;

  /// <summary>
  /// Runs the updater's check; reportNoUpdate also says so when the program is up to date.
  /// </summary>
  public async Task CheckNowAsync(bool reportNoUpdate = true)
  {
    _ReportNoUpdate = reportNoUpdate;
    _Dismissed = false;
    await Updater.CheckNowAsync();
    Changed();
  }

  /// <summary>
  /// Applies the available update when the program allows it now, then asks the program to exit
  /// so that the new version can take its place; an installation that cannot exchange itself
  /// opens the download page.
  /// </summary>
  public async Task ClickAsync()
  {
    if (Updater.State != AppUpdateState.UpdateAvailable)
      return;
    if (!Updater.CanSelfUpdate)
    {
      Updater.OpenDownloadPage();
      return;
    }
    if (!Updater.CanApplyAvailableUpdate || !_CanInstallNow())
      return;
    if (await Updater.ApplyAvailableUpdateAsync())
      _ExitRequested();
    Changed();
  }

  /// <summary>
  /// Hides the bar until the next check.
  /// </summary>
  public void Dismiss()
  {
    _Dismissed = true;
    Changed();
  }

  /// <summary>
  /// Major.Minor.Build, or nothing for no version.
  /// </summary>
  public static string FormatVersion(Version? version) =>
    version == null ? string.Empty : $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";

  /// <summary>
  /// The error of a failed check in words; null for none.
  /// </summary>
  public static string? DescribeError(Exception? error) => error switch
  {
    null => null,
    HttpRequestException or TaskCanceledException => Properties.Resources.AppUpdate_Error_Unreachable,
    InvalidDataException or System.Text.Json.JsonException => Properties.Resources.AppUpdate_Error_BadData,
    _ => error.Message,
  };

  private void Changed()
  {
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
  }
}
