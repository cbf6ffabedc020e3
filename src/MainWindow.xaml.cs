/*
 * Lists the application packages on the machine and lets the user uninstall, install or update
 * (through winget) the selected ones. On load the window builds one filtered ListCollectionView
 * per category over a single AppPackageListVM collection. A smart-view chip bar picks which view
 * feeds the DataGrid, and group tabs and a title-bar search narrow it further. A scan runs on a
 * worker task and streams snapshots back through static IProgress callbacks; it ends with a (0,
 * true) report. Rescans requested meanwhile are deferred through flags that only the UI thread
 * touches. Each action runs on a BackgroundWorker behind an ActionDialog, and its completion
 * triggers a background refresh that swaps freshly scanned packages into App.AppPackageList.
 */
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Automation;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.Dialogs;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.AppBuster.WinApp.UI.Dialogs;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.Base.SystemInfo;
using MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions;
using MelsaRa.Shared.Lib.Install;                        // tool self-update
using MelsaRa.Shared.Lib.Products.Catalog;                // product card catalog
using MelsaRa.Shared.Lib.Products.Controls.AppUpdate;     // update status bar
using MelsaRa.Shared.Lib.Products.Controls.ProductCards;  // product cards
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Support.Help;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.AppBuster.WinApp
{
    public partial class MainWindow : Window
    {
        #region Variables

        /// <summary>
        /// Static handle to the window, set in the constructor, so code outside this class can
        /// reach the last constructed main window.
        /// </summary>
        public static MainWindow Instance = null;
        /// <summary>
        /// The one observable package collection behind every category view, the grid, the counts
        /// and the group tabs; each element is an AppPackageVM.
        /// </summary>
        private AppPackageListVM AppPackageListVM = new AppPackageListVM();
        /// <summary>
        /// One view per category, each created by CreateCategoryView over the same AppPackageListVM
        /// with its own predicate; ApplySmartView hands one of them to the grid as ItemsSource.
        /// </summary>
        private ListCollectionView InstalledItemsView;
        private ListCollectionView HiddenItemsView;
        private ListCollectionView NewlyDiscoveredItemsView;
        private ListCollectionView UpdatesAvailableItemsView;
        private ListCollectionView OrphanedItemsView;
        private ListCollectionView DefectAppsItemsView;
        private ListCollectionView SystemItemsView;
        private ListCollectionView FrameworkItemsView;
        /// <summary>
        /// Guard so InitializeCategoryGridEvents subscribes the grid events once, even if it runs
        /// again.
        /// </summary>
        private bool CategoryGridEventsInitialized = false;
        /// <summary>
        /// The view last applied by ApplySmartView; UpdateHiddenNotice and HiddenAppsShowAll_Click
        /// use it to treat the Recommended Removal view differently.
        /// </summary>
        private SmartView _activeSmartView;
        /// <summary>
        /// Predicate of the active view, set by ApplySmartView; until then it is null and readers
        /// fall back to accepting every package.
        /// </summary>
        private Func<AppPackageVM, bool> _activeCategoryPredicate;

        /// <summary>
        /// Fullnames of the packages selected when a scan was started with keepSelectedPackages, so
        /// _InitAppPackageList can select them again once the list has been rebuilt.
        /// </summary>
        private List<string> _reselectFullnames = new List<string>();

        /// <summary>
        /// Last search text from the title-bar filter; an empty string means no text filter in
        /// CollectionViewSource_Filter.
        /// </summary>
        private string Filter = string.Empty;

        // Describes the app scan currently running (streaming/background), so the install
        // monitor's debounced change-rescan can yield to it instead of overlapping it.
        private bool _scanInProgress = false;
        /// <summary>
        /// Reflection handle to a private static field of SystemParameters, read once in the
        /// constructor; if the field is not found it stays null and EnsureStandardPopupAlignment
        /// does nothing.
        /// </summary>
        private static FieldInfo _MenuDropAlignmentField = null;

        // The install/uninstall monitor raises change events when installations start and
        // finish. The rescan is debounced, so a one-click installer firing several change
        // notifications results in a single rescan; our own runs suppress it entirely.
        private const int InstallationMonitorDebounceMs = 1500;
        /// <summary>
        /// Created only when the install monitor is supported; each change event restarts it, so it
        /// ticks once, 1500 ms after the last event of a burst.
        /// </summary>
        private DispatcherTimer _installationMonitorDebounceTimer;

        // A rescan that was requested while another scan was still running (e.g. the
        // installation monitor fires while the background refresh is on the worker
        // thread). Running it concurrently corrupts App.AppPackageList, so it is
        // deferred until the current scan finishes. Only the main thread touches these.
        private bool _rescanPending = false;
        /// <summary>
        /// Set together with _rescanPending by InitAppPackageList and cleared together with it when
        /// the deferred refresh runs.
        /// </summary>
        private bool _rescanPendingKeepSelection = false;

        // A background refresh is running; a rescan must not share App.AppPackageList
        // with it, so it is deferred.
        private bool _backgroundRefreshRunning = false;
        /// <summary>
        /// Options shown in the Sort By combobox, built by Init_Sort; the first entry is the
        /// default selection.
        /// </summary>
        private SortOption[] _sortOptions;
        /// <summary>
        /// When true, every sort option runs opposite to its default direction (see
        /// EffectiveSortDirection); a new combobox choice resets it to false.
        /// </summary>
        private bool _sortReversed = false;
        /// <summary>
        /// True while AppGrid_Sorting writes the grid's column into the combobox, so
        /// SortByComboBox_SelectionChanged does not reset the direction and sort again.
        /// </summary>
        private bool _syncingSortFromGrid = false;
        /// <summary>
        /// Set by UpdateBatchBar when winget is usable and at least one selected package can be
        /// updated; SetBatchBarCompactLevel shows the Update button or its overflow item only when
        /// it is true.
        /// </summary>
        private bool _batchUpdateAvailable = false;
        /// <summary>
        /// Backing field for ShowRecentlyInstalledOnly, read by IsInstalledCategory; it lives only
        /// in memory and is not saved with the settings.
        /// </summary>
        private bool _showRecentlyInstalledOnly = false;
        /// <summary>
        /// A package counts as recently installed when its install date is at most this many days
        /// before now.
        /// </summary>
        private const int RecentlyInstalledWindowDays = 30;

        /// <summary>
        /// One Sort By entry: SortMemberPath has to equal a DataGrid column's SortMemberPath for
        /// ApplySort and AppGrid_Sorting to match it, and Direction is the direction used while
        /// _sortReversed is false. ToString returns Label so the combobox shows it.
        /// </summary>
        private sealed class SortOption
        {
            public string Label { get; init; } = string.Empty;
            public string SortMemberPath { get; init; } = string.Empty;
            public ListSortDirection Direction { get; init; }
            public override string ToString() => Label;
        }

        /// <summary>
        /// Non-null only while the About dialog is open; OpenAboutDialog uses it to bring that
        /// dialog forward instead of opening a second one.
        /// </summary>
        private AboutDialog AboutDialog;
        /// <summary>
        /// The BackgroundWorker of the latest install, uninstall or update; its IsBusy tells the
        /// install monitor, the action dialog's Closed handler and the update bar that an action is
        /// still running.
        /// </summary>
        private BackgroundWorker Worker;
        private ActionDialog ActionDialog;
        /// <summary>
        /// Created in the signalled state right before each action starts, so the worker starts out
        /// running.
        /// </summary>
        public ManualResetEvent PauseEvent;
        /// <summary>
        /// Reports (count, finished) from the scanner; InitAppPackageList acts only on the report
        /// whose second value is true.
        /// </summary>
        public static IProgress<(int, bool)> Progress { get; set; } = null;

        // Streaming content: reports package snapshots while the scan runs, so the
        // VM can show packages before the scan has finished.
        public static IProgress<IReadOnlyList<AppPackage>> PackageStreamProgress { get; set; } = null;
            
        /// <summary>
        /// A new source is created for each streaming scan; because this property is named
        /// CancellationToken, code in this class that needs the System.Threading type has to spell
        /// out its full name.
        /// </summary>
        public static CancellationTokenSource CancellationToken { get; set; } = null;

        /// <summary>
        /// Cache for the title-bar filter control, filled on first access from the window template
        /// by FilterControlOverview.
        /// </summary>
        private TitleBarFilterControl _FilterControlOverview;
        /// <summary>
        /// ComponentTypeText of the selected group tab; null means no tab filter, and
        /// MatchesActiveGroupTab then accepts every package.
        /// </summary>
        private string _activeGroupTypeFilter = null;
        /// <summary>
        /// True while UpdateGroupByTypeTabs rebuilds the tabs, so the SelectionChanged events
        /// raised by Items.Clear and SelectedIndex are ignored.
        /// </summary>
        private bool _updatingGroupTabs = false;
        /// <summary>
        /// Set when the product cards have been shown, so Window_Closing does not offer them a
        /// second time in the same session.
        /// </summary>
        private bool _productCardsShownThisSession = false;

        /// <summary>
        /// Resource dictionary path prefixes handed to ResDictSwitch, which swaps dictionaries
        /// under them when the theme changes.
        /// </summary>
        private static readonly List<string> StyleDictionaries =
    [   // with trailing / so the ResDictSwitch prefix check does not match similar paths
        "pack://application:,,,/MelsaRa.Shared.Lib.UI;component/ResDict/_Full/",
        "pack://application:,,,/;component/Resources/Dictionaries/"
    ];

        /// <summary>
        /// Created on the first call to ToggleResourceSheme and reused afterwards.
        /// </summary>
        private ResDictSwitch ResDictSwitch = null;

        /// <summary>
        /// Shortcut to the DataGrid inside the installed-apps control; every sort, filter and
        /// ItemsSource change goes through it.
        /// </summary>
        private SortKeepingDataGrid InstalledAppsAppPackageDataGrid => InstalledAppsDataGridControl.DataGrid;

        #endregion

        #region Constructors

        /// <summary>
        /// Runs before the window is shown: sets up popup alignment, the theme, the list view mode
        /// and the UAC shields; loading and scanning wait for Window_Loaded.
        /// </summary>
        public MainWindow()
        {
            // Must run first, since every named element used below is created by it.
            InitializeComponent();

            Instance = this;
            // Looks up the private field once so EnsureStandardPopupAlignment can overwrite the
            // cached drop alignment, making menus and popups open in the standard direction
            // whatever the system handedness setting is.
            _MenuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);
            EnsureStandardPopupAlignment();
            // A system parameter change can reset the cached alignment and can also switch the
            // system theme, so both the alignment and the resource scheme are applied again
            // whenever one changes.
            SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;

            // Applies the theme before the first render, so the window does not appear in the
            // default colors first.
            this.ToggleResourceSheme();

            // Applies the saved card/list/details mode to the grid control; Init_ViewMode later
            // syncs the combobox to it.
            this.InstalledAppsDataGridControl.ViewMode = AppConfig.UserSettings.AppListViewMode;

            // The shield image is stored as a window resource under UacShieldImageSource only when
            // one is available; otherwise the key is left unset.
            var uacShield = Support.UacShield.Image;
            if (uacShield != null)
            {
                this.Resources["UacShieldImageSource"] = uacShield;
            }
            SetupElevationShields();
        }

        // Uninstall / Update are refused without a real admin token, so those buttons wear
        // the UAC shield until the process has been elevated.
        private void SetupElevationShields()
        {
            // A null Tag means no shield; any other value ("elevate") tells the button template to
            // draw it.
            string shield = UserRole.IsAdministrator ? null : "elevate";
            // Tag, not Cursor: the Button's ControlTemplate is templated-parent-bound to
            // Cursor, so a local <Button.Cursor> value never reaches the inner Border.
            BatchUninstallButton.Tag = shield;
            BatchUpdateButton.Tag = shield;
        }

        /// <summary>
        /// Handler for SystemParameters.StaticPropertyChanged, subscribed in the constructor.
        /// </summary>
        private void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            EnsureStandardPopupAlignment();
            this.ToggleResourceSheme();
        }

        /// <summary>
        /// Writes false into the cached field only when the current value is true and the field was
        /// found, so it is a no-op in the common case.
        /// </summary>
        private static void EnsureStandardPopupAlignment()
        {
            if (SystemParameters.MenuDropAlignment && _MenuDropAlignmentField != null)
            {
                _MenuDropAlignmentField.SetValue(null, false);
            }
        }

        /// <summary>
        /// The order matters: the category views must exist before InitAppPackageList starts the
        /// scan, because the streaming callbacks refresh them and count their rows. The install
        /// monitor starts last, and a change event arriving during the first scan is deferred by
        /// the scan guard.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A window started minimized is hidden instead of showing in the taskbar.
            if (WindowState == WindowState.Minimized)
            {
                this.Hide();
            }

            InitTabToolbars();
            InitCategoryGrids();
            InitAppPackageList(false);
            Menu_Init();
            Init_FilterControl();
            Init_Columns();
            Init_ViewMode();
            Init_Sort();
            Init_Automation();

            // Its change events start a debounced background refresh.
            StartInstallationMonitor();
        }

        /// <summary>
        /// Subscribes to the install monitor and creates the debounce timer; on systems where the
        /// monitor is not supported neither happens, and the null-conditional calls in
        /// OnInstallationChanged and Window_Closing cover the missing timer.
        /// </summary>
        private void StartInstallationMonitor()
        {
            IInstallationMonitor monitor = ServiceLocator.InstallationMonitor;
            if (!monitor.IsSupported)
            {
                return;
            }

            monitor.InstallationChanged += OnInstallationChanged;
            monitor.Start();

            // Background priority lets the tick wait behind input and rendering; the timer is
            // created stopped and is started only by OnInstallationChanged.
            _installationMonitorDebounceTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(InstallationMonitorDebounceMs)
            };
            // The tick stops the timer first so it fires once per burst, and any exception from
            // the refresh is swallowed so a failed refresh cannot bring down the window.
            _installationMonitorDebounceTimer.Tick += (_, _) =>
            {
                _installationMonitorDebounceTimer.Stop();
                try
                {
                    RefreshMainWindow();
                }
                catch { }
            };
        }

        /// <summary>
        /// The monitor can raise events off the UI thread, so all handling, including the timer and
        /// Worker checks, is posted to the dispatcher.
        /// </summary>
        private void OnInstallationChanged(object sender, InstallationEvent e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                Log?.Debug("Installation monitor: {0} {1}", e.Installed ? "installed" : "removed", e.DisplayName);
                // While one of our own actions runs, every install change is caused by it, and
                // FinishProgress refreshes the list when it ends, so the event is dropped.
                if (Worker?.IsBusy == true)
                {
                    Log?.Debug("Installation monitor: event ignored - it is our own running action.");
                    return;
                }
                // Stop then Start restarts the interval: events at 0, 500 and 1000 ms lead to a
                // single tick at 2500 ms and one refresh.
                _installationMonitorDebounceTimer?.Stop();
                _installationMonitorDebounceTimer?.Start();
            });
        }

        /// <summary>
        /// Built on every read from the full application name and whether the process runs with an
        /// administrator token.
        /// </summary>
        public static string ApplicationTitle
        {
            get
            {
                return Shared.Lib.UI.Support.Title.GetApplicationTitle(SharedGlobals.ApplicationNameFull, UserRole.IsAdministrator);
            }
        }

        /// <summary>
        /// SID string of the user running the process, passed to the scanner; it is null if the
        /// identity has no user SID and empty if querying the identity throws.
        /// </summary>
        private static string CurrentUserSID()
        {
            try
            {
                var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                return identity.User?.Value;
            }
            catch { return string.Empty; }
        }

        private void InitTabToolbars()
        {
        }

        /// <summary>
        /// Hidden, unlike Collapsed, keeps the grid's space in the layout.
        /// </summary>
        private void ShowMainGrid(bool visible)
        {
            Visibility visibility = visible ? Visibility.Visible : Visibility.Hidden;
            MainGrid.Visibility = visibility;
        }

        /// <summary>
        /// Reveals the menu and view-mode combobox once; after MenuGrid is visible further calls
        /// return at once.
        /// </summary>
        private void ShowStartupControls()
        {
            if (MenuGrid.Visibility == Visibility.Visible)
            {
                return;
            }
            // Render priority lets the controls appear together with the next frame; several calls
            // made before the first one runs each queue the same harmless assignment.
            Dispatcher.BeginInvoke(() =>
            {
                MenuGrid.Visibility = Visibility.Visible;
                ViewModeComboBox.Visibility = Visibility.Visible;
            }, DispatcherPriority.Render);
        }

        /// <summary>
        /// Starts a full streaming scan into App.AppPackageList on a worker task. The UI stays in
        /// the loading state until the (0, true) report arrives, and a request made while any scan
        /// runs is only recorded.
        /// </summary>
        private void InitAppPackageList(bool keepSelectedPackages)
        {
            // Two scans must not fill App.AppPackageList at once, so the request is recorded and
            // the finishing scan runs it later as a background refresh.
            if (_scanInProgress || _backgroundRefreshRunning)
            {
                _rescanPending = true;
                // OR keeps the flag true if any of several deferred requests wanted the selection
                // kept.
                _rescanPendingKeepSelection |= keepSelectedPackages;
                Log?.Info("Rescan requested while a scan is running - deferred until it finishes.");
                return;
            }

            ShowMainGrid(true);
            // The selection is captured by fullname before the scan replaces the packages; entries
            // without a fullname cannot be matched again and are left out.
            _reselectFullnames = keepSelectedPackages
                ? AppPackageListVM.SelectedPackagesList
                    .Select(p => p.Fullname)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Select(n => n!)
                    .ToList()
                : new List<string>();

            // The view model is told a streaming scan starts before the first snapshot arrives
            // through PackageStreamProgress.
            AppPackageListVM.BeginStreamingScan();
            // While this is true MenuUpdate and UpdateBatchBar disable every action, UpdateStats
            // does nothing, and new scan requests are deferred.
            _scanInProgress = true;
            SetAppListState("Loading");
            InitPackageListControl.Visibility = Visibility.Visible;
            NoPackagesFoundControl.Visibility = Visibility.Hidden;
            InstalledAppsSmartViewFilter.Visibility = Visibility.Collapsed;
            HiddenAppsNotice.Visibility = Visibility.Collapsed;
            SortControlsPanel.Visibility = Visibility.Collapsed;
            ScanProgressPanel.Visibility = Visibility.Collapsed;
            ScanProgressText.Text = string.Empty;
            CancellationToken = new CancellationTokenSource();

            // A Progress<T> created on the UI thread posts its callbacks to the dispatcher, so
            // this handler may touch controls. Reports without the finished flag are ignored;
            // _InitAppPackageList sends the finished report from a finally block, so this path
            // also runs after a failed scan.
            Progress = new Progress<(int, bool)>(((int, bool Scanfinished) tuple) =>
            {
                if (!tuple.Scanfinished)
                {
                    return;
                }
                // Cleared first so UpdateStats, MenuUpdate and UpdateBatchBar see the scan as done
                // and enable the UI.
                _scanInProgress = false;
                ShowStartupControls();
                MenuUpdate();
                UpdateBatchBar();
                UpdateNewlyDiscoveredTab();
                UpdateStats();

                // Update information is fetched only after the package list is complete, on its
                // own task.
                if (AppConfig.WingetFeatureUsable)
                {
                    CheckForWingetUpdatesAsync();
                }

                // A refresh was requested while this scan was running (another window
                // closed, or the install monitor fired) - run it now instead of losing it.
                if (_rescanPending)
                {
                    // Both flags are cleared before the call, so a request arriving during the
                    // follow-up refresh is deferred once more instead of being lost.
                    _rescanPending = false;
                    _rescanPendingKeepSelection = false;
                    Log?.Info("Running the deferred refresh.");
                    RefreshAppPackageList();
                }
            });

            // Each snapshot is merged into the view model and the chip counts and progress text
            // are updated, so packages appear while the scan still runs.
            PackageStreamProgress = new Progress<IReadOnlyList<AppPackage>>(snapshot =>
            {
                AppPackageListVM.MergeSnapshot(snapshot);
                UpdateStreamingCounts();
            });

            // The scan runs on a thread-pool task; _InitAppPackageList reaches the UI only through
            // the two progress objects.
            Task task = new Task(() =>
            {
                _InitAppPackageList(keepSelectedPackages);
            });
            task.Start();
        }

        /// <summary>
        /// Rescans into a separate AppPackageList on a worker task and swaps the result in on the
        /// UI thread, so the current list stays visible and usable until the new one is ready.
        /// </summary>
        private void RefreshAppPackageList()
        {
            // Same deferral rule as InitAppPackageList: a refresh never runs next to another scan.
            if (_scanInProgress || _backgroundRefreshRunning)
            {
                _rescanPending = true;
                Log?.Info("Refresh requested while a scan is running - deferred until it finishes.");
                return;
            }

            // Blocks further scans and keeps UpdateStats from reporting Ready until the finally
            // block below.
            _backgroundRefreshRunning = true;
            SetAppListState("Loading");
            // The SID and the known-apps list are read here on the UI thread and captured by the
            // task; known apps are passed only when new/changed detection is switched on.
            string userSID = CurrentUserSID();
            var knownApps = AppConfig.UserSettings.CheckForNewOrChangedApplications
                ? AppConfig.UserSettings.InstalledApplications
                : null;

            // The scan reports neither progress nor snapshots, since nothing is shown until the
            // swap.
            Task.Run(() =>
            {
                var scanned = new AppPackageList();
                try
                {
                    scanned.Init(userSID, progress: null,
                                 knownInstalledApps: knownApps,
                                 packageStreamProgress: null);
                }
                catch (Exception ex)
                {
                    Log?.Error("Background app refresh failed: {0}", ex.Message);
                    // A null result marks the failure; the UI thread then keeps the old list and
                    // only clears the flags.
                    scanned = null;
                }

                // Every change to App.AppPackageList and the view model happens on the UI thread.
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        if (scanned != null)
                        {
                            // Clear plus AddRange replaces the contents in place, so every holder
                            // of the App.AppPackageList reference sees the new packages;
                            // ReconcileWith then brings the view model in line.
                            App.AppPackageList.Clear();
                            App.AppPackageList.AddRange(scanned);
                            AppPackageListVM.ReconcileWith(App.AppPackageList);
                            UpdateNewlyDiscoveredTab();
                            // Keeps the current selection across the refresh.
                            RefreshDataGrid(true);
                            UpdateStats();
                            if (AppConfig.WingetFeatureUsable)
                            {
                                CheckForWingetUpdatesAsync();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log?.Error("Applying the background app refresh failed: {0}", ex.Message);
                    }
                    finally
                    {
                        // Runs on success, on a failed scan and when applying throws, so the
                        // refresh flag is always cleared and a refresh deferred during this one is
                        // started.
                        _backgroundRefreshRunning = false;
                        SetAppListState("Ready");
                        if (_rescanPending)
                        {
                            _rescanPending = false;
                            _rescanPendingKeepSelection = false;
                            Log?.Info("Running the deferred refresh.");
                            RefreshAppPackageList();
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Runs on the worker task started by InitAppPackageList and fills App.AppPackageList,
        /// streaming snapshots as it goes.
        /// </summary>
        private void _InitAppPackageList(bool keepSelectedPackages)
        {
            var userSID = CurrentUserSID();
            try
            {
                // Known installed apps are passed only when the user wants new or changed
                // applications detected; otherwise null is passed.
                App.AppPackageList.Init(userSID, Progress,
                    knownInstalledApps: AppConfig.UserSettings.CheckForNewOrChangedApplications
                        ? AppConfig.UserSettings.InstalledApplications
                        : null,
                    packageStreamProgress: PackageStreamProgress);
                // Binds the view model to the freshly filled list and the installed-apps grid.
                AppPackageListVM.InitMain(App.AppPackageList, this.InstalledAppsAppPackageDataGrid);

                // Reselects by fullname, so a package whose fullname changed during the scan stays
                // unselected.
                if (keepSelectedPackages)
                {
                    foreach (var fullname in _reselectFullnames)
                    {
                        AppPackageListVM.SetSelected(fullname, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed scan is only logged; the finally block still ends the loading state.
                Log?.Error("App scan failed: {0}", ex.Message);
            }
            finally
            {
                // Sent on every path, because the UI leaves the loading state only on this report.
                Progress?.Report((0, true));
            }
        }

        /// <summary>
        /// Fire-and-forget: queries winget updates on a thread-pool task, then refreshes the views
        /// and menu on the UI thread.
        /// </summary>
        private void CheckForWingetUpdatesAsync()
        {
            Task.Run(() =>
            {
                try
                {
                    // Passes an empty token, so this check cannot be cancelled; the full type name
                    // is needed because this class has a property named CancellationToken.
                    AppPackageListVM.CheckForWingetUpdates(default(System.Threading.CancellationToken));
                    // The views and menus are touched only after the check succeeded; a failure is
                    // logged below and leaves them as they were.
                    Dispatcher.BeginInvoke(() =>
                    {
                        UpdateCategoryViews();
                        MenuUpdate();
                    });
                }
                catch (Exception ex)
                {
                    Log?.Error("Winget update check failed: {0}", ex.Message);
                }
            });
        }

        /// <summary>
        /// Called for every streamed snapshot: updates the chip counts, the progress text and, once
        /// rows exist, removes the loading placeholder.
        /// </summary>
        private void UpdateStreamingCounts()
        {
            try
            {
                UpdateSmartViewCounts();

                // Distinct packages across the installed, orphaned and defect views.
                int visible = GetVisibleItemCount();
                AppListView.Visibility = Visibility.Visible;

                // The scan can take several seconds, so the loading view tells the user
                // how far along it is. The live region announces only the first report -
                // repeats mid-scan would be noise.
                int total = AppPackageListVM.Count;
                // Example: reports with totals 40, 120 and 300 update the text three times, but
                // only the first, which makes the panel visible, is announced.
                if (total > 0)
                {
                    // InitAppPackageList collapses the panel at scan start, so the first report of
                    // each scan finds it not visible.
                    bool firstReport = ScanProgressPanel.Visibility != Visibility.Visible;
                    ScanProgressText.Text = string.Format(Properties.Resources.MainWindow_InitAppPackagesList_Progress_Text, total);
                    ScanProgressPanel.Visibility = Visibility.Visible;
                    if (firstReport)
                    {
                        UI.Support.AutomationHelper.Announce(ScanProgressText);
                    }
                }

                // The placeholder stays until at least one row would be visible; the startup
                // controls are revealed at the same moment.
                if (visible > 0)
                {
                    InitPackageListControl.Visibility = Visibility.Collapsed;
                    ShowStartupControls();
                }
            }
            catch
            {
                // ignore UI errors during streaming
            }
        }

        /// <summary>
        /// Switches the list from the loading state to its final state: refreshes views, sort,
        /// menus and the hidden notice. It is posted to the dispatcher and may be called from any
        /// thread.
        /// </summary>
        public void UpdateStats()
        {
            Dispatcher.BeginInvoke(() =>
            {
                // The check runs when the posted call executes, not when it was queued.
                if (_scanInProgress)
                {
                    // A refresh can land while the new scan is still running;
                    // a finished UI then must not erase it.
                    return;
                }
                InitPackageListControl.Visibility = Visibility.Collapsed;
                ScanProgressPanel.Visibility = Visibility.Collapsed;
                // The sort combobox appears only now and only outside Details mode.
                UpdateSortControlsVisibility();
                InstalledAppsSmartViewFilter.Visibility = Visibility.Visible;
                AppListView.Visibility = Visibility.Visible;

                try
                {
                    UpdateCategoryViews();
                    // Sorting runs after the views are refreshed so it applies to the final rows.
                    ApplySort();
                    bool visible = GetVisibleItemCount() > 0;
                    // The "no packages" message appears when no distinct package is visible in the
                    // installed, orphaned or defect views.
                    NoPackagesFoundControl.Visibility = visible ? Visibility.Hidden : Visibility.Visible;
                    MenuUpdate();
                    UpdateHiddenNotice();
                }
                catch
                {
                    // ignore UI errors during refresh
                }
                // During a background refresh the Ready state is set by its finally block, after
                // the swap, so it is not reported early here.
                if (!_backgroundRefreshRunning)
                {
                    SetAppListState("Ready");
                }
            });
        }

        /// <summary>
        /// Shows how many packages the global filters hide from the current view and announces the
        /// notice when it appears.
        /// </summary>
        private void UpdateHiddenNotice()
        {
            try
            {
                // False only in the Recommended Removal view, whose own definition switches the
                // recommendation filter on (see ApplySmartView); HiddenAppsShowAll_Click leaves
                // that filter alone there as well.
                bool aboveRecommended = _activeSmartView != SmartView.RecommendedRemoval;
                Func<AppPackageVM, bool> categoryFilter = _activeCategoryPredicate ?? (_ => true);
                int hidden = AppPackageListVM.CountHiddenByViewFilters(categoryFilter, aboveRecommended);
                // The notice appears only while the chip bar is visible, which UpdateStats sets
                // after a scan and InitAppPackageList hides at scan start.
                bool show = hidden > 0 && InstalledAppsSmartViewFilter.Visibility == Visibility.Visible;
                if (show)
                {
                    HiddenAppsNoticeText.Text = StringEx.DecideOnCount1orN(hidden,
                        Properties.Resources.MainWindow_AppStats_Installed_NotVisible_1,
                        Properties.Resources.MainWindow_AppStats_Installed_NotVisible_N);
                }
                // Announced only on the change from hidden to shown, so refreshes do not repeat
                // it.
                bool announce = show && HiddenAppsNotice.Visibility != Visibility.Visible;
                HiddenAppsNotice.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                if (announce)
                {
                    UI.Support.AutomationHelper.Announce(HiddenAppsNoticeText);
                }
            }
            catch
            {
                // ignore UI errors during refresh
            }
        }

        /// <summary>
        /// Each property setter saves the setting and refreshes the grid, but only when its value
        /// actually changes.
        /// </summary>
        private void HiddenAppsShowAll_Click(object sender, RoutedEventArgs e)
        {
            // Relax the filters that are hiding things
            FilterMicrosoftApps = false;
            // In the Recommended Removal view the recommendation filter is the view itself, so it
            // stays on.
            if (_activeSmartView != SmartView.RecommendedRemoval)
            {
                ShowOnlyAppsWithRecommendation = false;
            }
        }

        /// <summary>
        /// Offers the product cards, stops the install monitor, and saves the window placement and
        /// settings.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing the app ends a session, so the product cards are offered before
            // the settings are saved - but not when the app closes for an update.
            if (!App.StartParameters.Quiet && !_closingForUpdate && AppConfig.Hosting.PromotionsAllowed
                && !AppConfig.UserSettings.DoNotShowProductCards
                && !_productCardsShownThisSession)
            {
                // The main window is hidden first so only the modal product cards stay on screen
                // while the close waits for them.
                this.Hide();
                ShowProductCardsDialog(ProductCardsPresentation.Modal);
            }

            // Unsubscribing stops change events from starting refreshes on a closing window; any
            // error is ignored so closing continues.
            try { ServiceLocator.InstallationMonitor.InstallationChanged -= OnInstallationChanged; ServiceLocator.InstallationMonitor.Stop(); } catch { }
            _installationMonitorDebounceTimer?.Stop();

            // The placement is saved only when one was obtained, so an earlier saved value is kept
            // otherwise.
            var placement = MainWindowEx.GetPlacement(this);
            if (placement != null && !String.IsNullOrEmpty(placement))
            {
                AppConfig.UserSettings.WindowPosition = placement;
            }
            AppConfig.Save();
        }

        #region DataGrid

        /// <summary>
        /// Asks a GridView to size auto-width columns to their content again.
        /// </summary>
        private static void AutoResizeGridViewColumns(GridView view)
        {
            if (view == null || view.Columns.Count < 1) return;

            foreach (var column in view.Columns)
            {
                // WPF re-measures a column only when its width changes, so a column already at NaN
                // (auto) is set to 1 first and then back to NaN.
                if (double.IsNaN(column.Width))
                {
                    column.Width = 1;
                }
                column.Width = double.NaN;
            }
        }

        /// <summary>
        /// Refreshes the view model's grid data, then every category view, count and the menu
        /// states.
        /// </summary>
        private void RefreshDataGrid(bool keepSelection = false)
        {
            AppPackageListVM.RefreshDataGrid(keepSelection);
            UpdateCategoryViews();
            MenuUpdate();
        }

        /// <summary>
        /// Any left press on a ListView that has a selection clears it before the press is
        /// processed.
        /// </summary>
        private void PackageListView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListView lvi = (ListView)sender;
            if (lvi != null && lvi.SelectedItem != null)
            {
                lvi.SelectedItem = null;
            }
        }

        /// <summary>
        /// Restarts the application with administrator rights through the App class.
        /// </summary>
        private void ElevateAppButton_Click(object sender, RoutedEventArgs e)
        {
            ((App)(System.Windows.Application.Current)).RestartAsAdmin();
        }

        #endregion

        #region LoadSaveSettings

        public bool LoadRegSettingFile(string filename, bool quiet = false)
        {
            return true;
        }

        #endregion

        #region MenuFile

        /// <summary>
        /// Asks for one settings file; the grid is refreshed only when the user confirmed and
        /// loading returned true.
        /// </summary>
        private void OpenFile_Button_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = Properties.Resources.OpenFile_Dialog_Title;
            dlg.FileName = string.Empty;
            dlg.DefaultExt = Properties.Resources.OpenFile_Dialog_DefaultExtension;
            dlg.Filter = Properties.Resources.OpenFile_Dialog_Filter;
            dlg.Multiselect = false;
            Nullable<bool> result = dlg.ShowDialog();
            if (result == true && LoadRegSettingFile(dlg.FileName, false))
            {
                RefreshDataGrid(false);
            }
        }

        private void SaveFile_Button_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Title = Properties.Resources.SaveFile_Dialog_Title;
            dlg.FileName = Properties.Resources.OpenFile_Dialog_DefaultFilename;
            dlg.DefaultExt = Properties.Resources.OpenFile_Dialog_DefaultExtension;
            dlg.Filter = Properties.Resources.OpenFile_Dialog_Filter;
            dlg.ShowDialog();
        }

        #endregion

        #region MenuView

        /// <summary>
        /// Toggles the checkbox on mouse down and marks the event handled, so the checkbox's own
        /// click handling does not run and flip it back.
        /// </summary>
        private void ActiveSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            checkBox.IsChecked = !(checkBox.IsChecked == true);
            e.Handled = true;
        }

        #endregion

        /// <summary>
        /// Filter callback for a CollectionViewSource: accepts a package when the search text
        /// occurs in its display name or description, ignoring case, and puts the text into
        /// SearchText for highlighting.
        /// </summary>
        private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
        {
            AppPackageVM item = (AppPackageVM)e.Item;
            if (item != null)
            {
                // SearchText is cleared first so a package no longer matching loses its old
                // highlight.
                item.SearchText = string.Empty;
                e.Accepted = false;

                // An empty filter, or a package without a display name, is accepted without a text
                // match.
                if (Filter != string.Empty && item.DisplayName is not null)
                {
                    // Example: Filter "zip" and DisplayName "7-Zip" gives "7-zip".IndexOf("zip") =
                    // 2, so the package is accepted and SearchText becomes "zip".
                    if ((item.DisplayName.ToLower().IndexOf(Filter.ToLower()) >= 0)
                        || (item.Description.ToLower().IndexOf(Filter.ToLower()) >= 0))
                    {
                        item.SearchText = Filter;
                        e.Accepted = true;
                    }
                    else
                    {
                        e.Accepted = false;
                    }
                }
                else
                {
                    e.Accepted = true;
                }
            }
        }

        /// <summary>
        /// Applies the maximize compatibility fix, then restores the saved placement when one
        /// exists.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WindowPlacement.CompatibilityMaximizedNoneWindow(this);
            if (!String.IsNullOrEmpty(AppConfig.UserSettings.WindowPosition))
            {
                MainWindowEx.SetPlacement(this, AppConfig.UserSettings.WindowPosition, false);
            }
        }

        /// <summary>
        /// PreviewKeyDown tunnels, so these keys are seen before the focused control handles them.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F5 starts the same background refresh as the Refresh menu item.
            if (e.Key == Key.F5)
            {
                RefreshMainWindow();
                e.Handled = true;
                return;
            }

            // Escape clears a prior selection, but only when no text input has focus -
            // the filter box legitimately uses Escape and must keep that behavior.
            if (e.Key == Key.Escape && AppPackageListVM.CountSelected > 0 &&
                Keyboard.FocusedElement is not (TextBoxBase or ComboBox or ComboBoxItem))
            {
                AppPackageListVM.DeselectAll();   // selection-change events follow and refresh the UI
                e.Handled = true;
            }
        }

        /// <summary>
        /// Creates the category views, wires the grid events, and applies the All view as the
        /// starting view.
        /// </summary>
        private void InitCategoryGrids()
        {
            // These visibility settings are forced on every start; the category predicates and the
            // smart views do the filtering instead.
            AppConfig.UserSettings.ShowDesktopApps = true;
            AppConfig.UserSettings.ShowWindowsApps = true;
            AppConfig.UserSettings.ShowHiddenApps = true;
            AppConfig.UserSettings.ShowOrphanedApps = true;
            AppConfig.UserSettings.ShowOrphanedDesktopApps = true;

            InitializeCategoryGridEvents();

            // Each view filters the same collection; HiddenItemsView holds the packages available
            // for install.
            this.InstalledItemsView = CreateCategoryView(IsInstalledCategory);
            this.HiddenItemsView = CreateCategoryView(IsAvailableForInstallCategory);
            this.NewlyDiscoveredItemsView = CreateCategoryView(IsNewlyDiscoveredCategory);
            this.UpdatesAvailableItemsView = CreateCategoryView(IsUpdateAvailableCategory);
            this.OrphanedItemsView = CreateCategoryView(IsOrphanedCategory);
            this.DefectAppsItemsView = CreateCategoryView(IsDefectCategory);
            this.SystemItemsView = CreateCategoryView(IsSystemCategory);
            this.FrameworkItemsView = CreateCategoryView(IsFrameworkCategory);

            // Makes InstalledItemsView the grid's ItemsSource and installs the grid's filter
            // callback.
            ApplySmartView(SmartView.All);
            ConfigureChipVisibility();
            UpdateCategoryViews();
        }

        /// <summary>
        /// Sets which chips the smart-view filter offers.
        /// </summary>
        private void ConfigureChipVisibility()
        {
            // The Updates chip depends on the winget feature being usable.
            InstalledAppsSmartViewFilter.SetChipVisibility(SmartView.UpdatesAvailable,
                AppConfig.WingetFeatureUsable);
            InstalledAppsSmartViewFilter.SetChipVisibility(SmartView.RecentlyInstalled, true);
            InstalledAppsSmartViewFilter.SetChipVisibility(SmartView.NewlyDiscovered, true);
            // Hidden, System and Framework stay out of the chip bar, although ApplySmartView still
            // handles them.
            InstalledAppsSmartViewFilter.SetChipVisibility(SmartView.Hidden, false);
            InstalledAppsSmartViewFilter.SetChipVisibility(SmartView.System, false);
            InstalledAppsSmartViewFilter.SetChipVisibility(SmartView.Framework, false);
        }

        /// <summary>
        /// Switches the grid to one smart view. Each case sets the two persisted filter flags,
        /// picks the collection view used as ItemsSource, and picks the predicate the grid filter
        /// uses. Recommended Removal and Recently Installed reuse InstalledItemsView and differ
        /// only through those flags.
        /// </summary>
        private void ApplySmartView(SmartView view)
        {
            Func<AppPackageVM, bool> predicate;
            ListCollectionView previousSource;

            switch (view)
            {
                // The recommendation flag is kept inside the view model's refresh; the
                // recent-install flag is read by IsInstalledCategory.
                case SmartView.RecommendedRemoval:
                    ShowRecentlyInstalledOnly = false;
                    ShowOnlyAppsWithRecommendation = true;
                    previousSource = InstalledItemsView;
                    predicate = IsInstalledCategory;
                    break;
                // IsInstalledCategory reads the recent-install flag, so the installed view shrinks
                // to packages installed within 30 days.
                case SmartView.RecentlyInstalled:
                    ShowOnlyAppsWithRecommendation = false;
                    ShowRecentlyInstalledOnly = true;
                    previousSource = InstalledItemsView;
                    predicate = IsInstalledCategory;
                    break;
                case SmartView.NewlyDiscovered:
                    ShowOnlyAppsWithRecommendation = false;
                    ShowRecentlyInstalledOnly = false;
                    previousSource = NewlyDiscoveredItemsView;
                    predicate = IsNewlyDiscoveredCategory;
                    break;
                case SmartView.Hidden:
                    ShowOnlyAppsWithRecommendation = false;
                    ShowRecentlyInstalledOnly = false;
                    previousSource = HiddenItemsView;
                    predicate = IsAvailableForInstallCategory;
                    break;
                case SmartView.UpdatesAvailable:
                    ShowOnlyAppsWithRecommendation = false;
                    ShowRecentlyInstalledOnly = false;
                    previousSource = UpdatesAvailableItemsView;
                    predicate = IsUpdateAvailableCategory;
                    break;
                case SmartView.Orphaned:
                    ShowOnlyAppsWithRecommendation = false;
                    ShowRecentlyInstalledOnly = false;
                    previousSource = OrphanedItemsView;
                    predicate = IsOrphanedCategory;
                    break;
                case SmartView.Defect:
                    ShowOnlyAppsWithRecommendation = false;
                    ShowRecentlyInstalledOnly = false;
                    previousSource = DefectAppsItemsView;
                    predicate = IsDefectCategory;
                    break;
                case SmartView.System:
                    ShowOnlyAppsWithRecommendation = false;
                    ShowRecentlyInstalledOnly = false;
                    previousSource = SystemItemsView;
                    predicate = IsSystemCategory;
                    break;
                case SmartView.Framework:
                    ShowOnlyAppsWithRecommendation = false;
                    ShowRecentlyInstalledOnly = false;
                    previousSource = FrameworkItemsView;
                    predicate = IsFrameworkCategory;
                    break;
                default:
                    ShowOnlyAppsWithRecommendation = false;
                    ShowRecentlyInstalledOnly = false;
                    previousSource = InstalledItemsView;
                    predicate = IsInstalledCategory;
                    break;
            }

            _activeSmartView = view;
            _activeCategoryPredicate = predicate;
            // The callback captures this view's predicate, so switching views replaces it; a row
            // must be visible, match the predicate and match the selected group tab.
            InstalledAppsAppPackageDataGrid.FilterItemCallback = item =>
                item is AppPackageVM vm && !vm.IsHidden && predicate(vm) && MatchesActiveGroupTab(vm);
            // ItemsSource is replaced only when it differs, so the grid does not reload the same
            // view.
            if (previousSource != null && InstalledAppsAppPackageDataGrid.ItemsSource != previousSource)
            {
                InstalledAppsAppPackageDataGrid.ItemsSource = previousSource;
            }

            // The flags above can change what the predicates return, so both the view and the grid
            // filter are evaluated again.
            previousSource?.Refresh();
            InstalledAppsAppPackageDataGrid.RefreshFilter();

            UpdateSmartViewMenuChecks(view);
            // the notice reads the filters this switch just changed - refresh it last,
            // or it still shows the previous view's state until the next refresh
            UpdateHiddenNotice();

            // The group tabs are rebuilt from the packages the new predicate accepts.
            UpdateGroupByTypeTabs();
        }

        /// <summary>
        /// Checks exactly one smart-view menu item, the one for the active view; views without a
        /// menu item leave all of them unchecked.
        /// </summary>
        private void UpdateSmartViewMenuChecks(SmartView active)
        {
            Menu_View_SmartView_All.IsChecked = active == SmartView.All;
            Menu_View_SmartView_UpdatesAvailable.IsChecked = active == SmartView.UpdatesAvailable;
            Menu_View_SmartView_RecommendedRemoval.IsChecked = active == SmartView.RecommendedRemoval;
            Menu_View_SmartView_RecentlyInstalled.IsChecked = active == SmartView.RecentlyInstalled;
            Menu_View_SmartView_NewlyDiscovered.IsChecked = active == SmartView.NewlyDiscovered;
            Menu_View_SmartView_Orphaned.IsChecked = active == SmartView.Orphaned;
            Menu_View_SmartView_Defect.IsChecked = active == SmartView.Defect;
        }

        /// <summary>
        /// Connects the row and selection events of every category grid control to this window's
        /// handlers.
        /// </summary>
        private void InitializeCategoryGridEvents()
        {
            if (CategoryGridEventsInitialized)
            {
                return;
            }

            // GetCategoryGridControls yields only the installed-apps control.
            foreach (var gridControl in GetCategoryGridControls())
            {
                gridControl.GridSelectionChanged += AppPackageDataGrid_SelectionChanged;
                gridControl.GridMouseDoubleClick += AppPackageDataGrid_MouseDoubleClick;
                gridControl.RowPropertiesClick += Toolbar_Properties_Click;
                gridControl.RowUninstallClick += UninstallApps_Click;
                gridControl.RowInstallClick += InstallApps_Click;
                gridControl.RowUpdateClick += UpdateApps_Click;
                gridControl.RowModifyClick += ModifyApp_Click;
            }

            CategoryGridEventsInitialized = true;
        }

        /// <summary>
        /// The category grid controls, in the order their events are wired.
        /// </summary>
        private IEnumerable<AppPackageDataGridControl> GetCategoryGridControls()
        {
            yield return this.InstalledAppsDataGridControl;
        }

        /// <summary>
        /// Builds a view over the shared view model with its own category predicate.
        /// </summary>
        private ListCollectionView CreateCategoryView(Func<AppPackageVM, bool> categoryFilter)
        {
            var view = new ListCollectionView(this.AppPackageListVM);
            // Packages marked hidden never enter any category view, whatever the predicate says.
            view.Filter = item => item is AppPackageVM vm && !vm.IsHidden && categoryFilter(vm);

            return view;
        }

        #region SortAndView

        /// <summary>
        /// A chip click applies the view, then sorts again so the new rows follow the chosen order.
        /// </summary>
        private void InstalledApps_SmartViewChanged(object sender, SmartViewChangedEventArgs e)
        {
            ApplySmartView(e.View);
            ApplySort();
        }

        /// <summary>
        /// Builds the Sort By choices, selects the first one and keeps the combobox in step with
        /// header clicks in the grid.
        /// </summary>
        private void Init_Sort()
        {
            List<SortOption> sorts = new List<SortOption>
            {
                new SortOption { Label = Properties.Resources.SmartView_RecentlyInstalled, SortMemberPath = "InstalledDate", Direction = ListSortDirection.Descending },
                new SortOption { Label = Properties.Resources.DataGrid_AppPackage_Name, SortMemberPath = "DisplayName", Direction = ListSortDirection.Ascending },
                new SortOption { Label = Properties.Resources.DataGrid_AppPackage_Size, SortMemberPath = "TotalSize", Direction = ListSortDirection.Descending },
                new SortOption { Label = Properties.Resources.DataGrid_AppPackage_Publisher, SortMemberPath = "Publisher", Direction = ListSortDirection.Ascending },
                new SortOption { Label = Properties.Resources.DataGrid_AppPackage_Recommendation, SortMemberPath = "Recommendation", Direction = ListSortDirection.Ascending },
                new SortOption { Label = Properties.Resources.DataGrid_AppPackage_Version, SortMemberPath = "Version", Direction = ListSortDirection.Ascending },
                new SortOption { Label = Properties.Resources.DataGrid_AppPackage_Status, SortMemberPath = "Status", Direction = ListSortDirection.Ascending },
                new SortOption { Label = Properties.Resources.DataGrid_AppPackage_InstalledFor, SortMemberPath = "IsInstalledForCurrentUser", Direction = ListSortDirection.Ascending },
                new SortOption { Label = Properties.Resources.DataGrid_AppPackage_ComponentType, SortMemberPath = "ComponentType", Direction = ListSortDirection.Ascending },
            };
            // The Updates option is added last, after the fixed list.
            sorts.Add(new SortOption { Label = Properties.Resources.SmartView_UpdatesAvailable, SortMemberPath = "IsWingetUpdateAvailable", Direction = ListSortDirection.Descending });
            _sortOptions = sorts.ToArray();

            SortByComboBox.ItemsSource = _sortOptions;
            SortByComboBox.DisplayMemberPath = "Label";
            // Selecting index 0 selects the "recently installed, newest first" option.
            SortByComboBox.SelectedIndex = 0;
            UpdateSortDirectionGlyph();
            // Header clicks are mirrored back into the combobox by AppGrid_Sorting.
            InstalledAppsAppPackageDataGrid.Sorting += AppGrid_Sorting;
        }

        /// <summary>
        /// Handles a new Sort By choice made by the user.
        /// </summary>
        private void SortByComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the event while AppGrid_Sorting writes the grid's column into the combobox.
            if (_syncingSortFromGrid)
            {
                return;
            }
            // A new choice starts in the option's own default direction.
            _sortReversed = false;
            UpdateSortDirectionGlyph();
            ApplySort();
        }

        /// <summary>
        /// Mirrors a header click in the grid into the Sort By combobox and the direction glyph,
        /// without sorting again.
        /// </summary>
        private void AppGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            DataGridColumn column = e.Column;
            // Deferred to Background priority so the grid has already applied its new
            // SortDirection when the column is read.
            Dispatcher.BeginInvoke(() =>
            {
                // Columns without a sort path, or not offered in the combobox, leave the combobox
                // alone.
                if (_sortOptions == null || column?.SortMemberPath == null)
                {
                    return;
                }
                SortOption matched = _sortOptions.FirstOrDefault(o => string.Equals(o.SortMemberPath, column.SortMemberPath, StringComparison.Ordinal));
                if (matched == null)
                {
                    return;
                }

                // A column that reports no direction is treated as sorted in the option's default
                // direction.
                ListSortDirection gridDirection = column.SortDirection ?? matched.Direction;
                // The flag keeps SortByComboBox_SelectionChanged from resetting the direction and
                // sorting again while the combobox is updated.
                _syncingSortFromGrid = true;
                try
                {
                    SortByComboBox.SelectedItem = matched;
                }
                finally
                {
                    _syncingSortFromGrid = false;
                }

                // Example: the user sorts the Size column ascending; Size defaults to Descending,
                // so _sortReversed becomes true and the glyph shows ↑.
                _sortReversed = gridDirection != matched.Direction;
                UpdateSortDirectionGlyph();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Flips the current option's direction and sorts again.
        /// </summary>
        private void SortDirectionButton_Click(object sender, RoutedEventArgs e)
        {
            _sortReversed = !_sortReversed;
            UpdateSortDirectionGlyph();
            ApplySort();
        }

        /// <summary>
        /// Returns the option's default direction, or its opposite while _sortReversed is true.
        /// </summary>
        private ListSortDirection EffectiveSortDirection(SortOption opt)
        {
            if (!_sortReversed)
            {
                return opt.Direction;
            }
            // Example: Name defaults to Ascending; with _sortReversed true it sorts Descending.
            return opt.Direction == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        }

        /// <summary>
        /// Shows ↑ or ↓ on the direction button for the direction in effect; returns early before
        /// the controls or a selection exist.
        /// </summary>
        private void UpdateSortDirectionGlyph()
        {
            if (SortDirectionButton == null || SortByComboBox?.SelectedItem is not SortOption opt)
            {
                return;
            }

            bool ascending = EffectiveSortDirection(opt) == ListSortDirection.Ascending;
            SortDirectionButton.Content = ascending ? "↑" : "↓";
            // The arrow alone carries no text, so the direction is also published as the
            // automation item status for screen readers.
            AutomationProperties.SetItemStatus(SortDirectionButton,
                ascending ? Properties.Resources.MainWindow_SortDirection_Ascending : Properties.Resources.MainWindow_SortDirection_Descending);
        }

        /// <summary>
        /// Shows the sort controls only after a scan finished and only outside Details mode.
        /// </summary>
        private void UpdateSortControlsVisibility()
        {
            // Details is sortable by column headers, so the combobox would duplicate that
            SortControlsPanel.Visibility = (!_scanInProgress
                && AppConfig.UserSettings.AppListViewMode != AppListViewMode.Details)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Maps a sort path to the column that displays it, or returns null for an unknown path.
        /// </summary>
        private static AppColumn? ColumnFromSortMemberPath(string sortMemberPath)
        {
            // only the columns the Sort combobox knows - Name (DisplayName) is always
            // shown, the rest mirror the SortOption list in Init_Sort
            return sortMemberPath switch
            {
                "DisplayName" => AppColumn.Name,
                "Version" => AppColumn.Version,
                "IsWingetUpdateAvailable" => AppColumn.WingetUpdate,
                "Recommendation" => AppColumn.Recommendation,
                "Publisher" => AppColumn.Publisher,
                "InstalledDate" => AppColumn.InstalledDate,
                "Status" => AppColumn.Status,
                "IsInstalledForCurrentUser" => AppColumn.InstalledFor,
                "TotalSize" => AppColumn.Size,
                "ComponentType" => AppColumn.Type,
                _ => null,
            };
        }

        /// <summary>
        /// In Details mode, unhides the column the current Sort By choice sorts on, if the user had
        /// hidden it.
        /// </summary>
        private void EnsureSortedColumnVisible()
        {
            // Details mode only: a Sort combobox value can point at a column the user
            // has hidden, which is invisible context in a sorted list
            if (SortByComboBox?.SelectedItem is not SortOption opt)
            {
                return;
            }

            AppColumn? sortedColumn = ColumnFromSortMemberPath(opt.SortMemberPath);
            // Returns when the path maps to no column, when it maps to the Name column, or when
            // the column is already shown.
            if (sortedColumn == null || sortedColumn == AppColumn.Name || !IsColumnHidden(sortedColumn.Value))
            {
                return;
            }

            // Removes the column's key from the saved hidden list, saves, then updates the menu
            // checks, column visibility and row presentation.
            string key = sortedColumn.Value.ToString();
            AppConfig.UserSettings.HiddenAppColumns = (AppConfig.UserSettings.HiddenAppColumns ?? Array.Empty<string>())
                .Where(k => k != key)
                .ToArray();
            AppConfig.Save();
            SyncColumnMenuChecks();
            ApplyColumnVisibility();
            this.AppPackageListVM.RefreshAppInfoPresentation();
        }

        #region BatchBar
        //
        // The batch bar replaces the filter/sort toolbar while packages are selected.
        // Uninstall and Update act on the same selection as the menu - {elevate} items
        // are flagged, never hidden, because hiding them would suggest the action is
        // impossible.

        private void UpdateBatchBar()
        {
            // With packages selected, shows the batch bar with the selected count and the
            // Uninstall and Update labels; with none selected, brings the filter/sort panel back.
            int count = AppPackageListVM.CountSelected;
            if (count > 0)
            {
                BatchSelectedCount.Text = count.ToString();

                int uninstallable = AppPackageListVM.CountSelectedUninstallable;
                // defect packages are selected but not {uninstallable}, so the button is
                // always visible yet greyed out until something removable is selected
                BatchUninstallButton.IsEnabled = uninstallable > 0 && !_scanInProgress;
                string removeAction = UninstallActionText;
                // A count is added only for a partial selection: 5 selected with 3 removable gives
                // the action count format with 3, while 5 of 5 gives the plain action text.
                BatchUninstallLabel.Text = uninstallable > 0 && uninstallable < count
                    ? string.Format(Properties.Resources.MainWindow_BatchBar_ActionCount, removeAction, uninstallable)
                    : removeAction;

                // The Update label follows the same rule as the Uninstall label above.
                int updatable = AppPackageListVM.CountSelectedForUpdate;
                _batchUpdateAvailable = AppConfig.WingetFeatureUsable && updatable > 0;
                // Enabling depends only on the scan; whether Update is shown at all is decided by
                // _batchUpdateAvailable in SetBatchBarCompactLevel.
                BatchUpdateButton.IsEnabled = BatchMoreUpdateItem.IsEnabled = !_scanInProgress;
                BatchUpdateLabel.Text = updatable > 0 && updatable < count
                    ? string.Format(Properties.Resources.MainWindow_BatchBar_ActionCount, Properties.Resources.MainWindow_Button_Update, updatable)
                    : Properties.Resources.MainWindow_Button_Update;
                // The overflow item carries the same text as the button it replaces at narrower
                // widths.
                BatchMoreUpdateItem.Header = BatchUpdateLabel.Text;

                // Hidden, not Collapsed, keeps the panel's space so the bar drawn over it does not
                // change the layout height.
                FilterSortPanel.Visibility = Visibility.Hidden;
                BatchBarFrame.Visibility = Visibility.Visible;
                BatchActionBar.Visibility = Visibility.Visible;
                // The bar's contents just changed, so the compact level is worked out again.
                UpdateBatchBarLayout();
            }
            else
            {
                // Collapsing the bar here does not change BatchBarFrame, which stays as it was.
                BatchActionBar.Visibility = Visibility.Collapsed;
                // the filter/sort panel returns exactly when the bar goes away
                FilterSortPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The remove text reads "remove leftovers" when the view model reports that the selected
        /// removable packages are leftovers, and the plain remove text otherwise.
        /// </summary>
        private string UninstallActionText =>
            AppPackageListVM.AreSelectedUninstallablesLeftovers
                ? Properties.Resources.Menu_Actions_RemoveLeftovers
                : Properties.Resources.Menu_Actions_RemoveSelectedApp;

        /// <summary>
        /// Only width changes can change which compact level fits.
        /// </summary>
        private void BatchActionBar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged)
            {
                UpdateBatchBarLayout();
            }
        }

        // Shedding is explicit: level 0 is the full bar, level 1 folds Update / Select all
        // into the More overflow, level 2 also hides the Uninstall label. The decision
        // measures the rendered content instead of guessing window breakpoints.
        private void UpdateBatchBarLayout()
        {
            // Does nothing while the bar is not visible.
            if (BatchActionBar.Visibility != Visibility.Visible)
            {
                return;
            }
            // Starts from the full bar every time, so widening the window brings dropped items
            // back.
            SetBatchBarCompactLevel(0);
            // Steps up one level at a time and stops at the first level that fits, or at level 2
            // even if that still does not fit.
            for (int level = 1; level <= 2 && !BatchBarFits(); level++)
            {
                SetBatchBarCompactLevel(level);
            }
        }

        /// <summary>
        /// Tells whether the bar's content, at its natural width, fits inside the bar.
        /// </summary>
        private bool BatchBarFits()
        {
            // The bar is not measured yet; the next arrange decides for real.
            if (BatchActionBar.ActualWidth <= 0)
            {
                return true;   // bar not measured yet; the next arrange decides for real
            }
            // Measuring with unlimited space gives the width the content wants, not the width it
            // currently has.
            BatchBarContent.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Thickness margin = BatchBarContent.Margin;
            // Example: content 520 plus margins 8 and 8 gives 536, more than a 530-wide bar, so
            // the next level is tried.
            return BatchBarContent.DesiredSize.Width + margin.Left + margin.Right <= BatchActionBar.ActualWidth;
        }

        /// <summary>
        /// Level 0 shows everything inline, level 1 moves Update and Select all into the More menu,
        /// and level 2 also hides the Uninstall label.
        /// </summary>
        private void SetBatchBarCompactLevel(int level)
        {
            // Update leads whenever an update is available - it is the frequent action
            BatchUpdateButton.Visibility = _batchUpdateAvailable && level == 0 ? Visibility.Visible : Visibility.Collapsed;
            // select-all moves to More before the Uninstall label does, so the bar
            // still fits in a narrower window
            BatchSelectAllButton.Visibility = level == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The overflow Update item exists only when an update is available, the same condition
            // as the inline button.
            BatchMoreUpdateItem.Visibility = _batchUpdateAvailable && level > 0 ? Visibility.Visible : Visibility.Collapsed;
            BatchMoreSelectAllItem.Visibility = level > 0 ? Visibility.Visible : Visibility.Collapsed;
            BatchMoreOverflowSeparator.Visibility = level > 0 ? Visibility.Visible : Visibility.Collapsed;
            BatchUninstallLabel.Visibility = level < 2 ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion

        /// <summary>
        /// Sorts the grid by the column whose SortMemberPath matches the selected Sort By option,
        /// in the direction in effect.
        /// </summary>
        private void ApplySort()
        {
            if (SortByComboBox?.SelectedItem is not SortOption opt)
            {
                return;
            }

            var grid = InstalledAppsDataGridControl?.DataGrid;
            if (grid == null || grid.Columns.Count == 0)
            {
                return;
            }

            // When no column matches, the first column is used.
            int columnIndex = 0;
            for (int i = 0; i < grid.Columns.Count; i++)
            {
                if (string.Equals(grid.Columns[i].SortMemberPath, opt.SortMemberPath, StringComparison.Ordinal))
                {
                    columnIndex = i;
                    break;
                }
            }

            // The effective direction already includes _sortReversed.
            grid.Sort(columnIndex, EffectiveSortDirection(opt), -1, ListSortDirection.Ascending, true);
        }

        /// <summary>
        /// Restricts the installed view to packages installed within the last 30 days; setting a
        /// new value refreshes all category views.
        /// </summary>
        public bool ShowRecentlyInstalledOnly
        {
            get => _showRecentlyInstalledOnly;
            set
            {
                // Setting the current value again refreshes nothing.
                if (_showRecentlyInstalledOnly != value)
                {
                    _showRecentlyInstalledOnly = value;
                    UpdateCategoryViews();
                }
            }
        }

        /// <summary>
        /// True when the package has an install date at most 30 days before the local time now;
        /// packages without a date never count.
        /// </summary>
        private static bool IsRecentlyInstalled(AppPackageVM item)
        {
            DateTime? installed = item.AppPackage?.InstalledDate;
            if (installed == null)
            {
                return false;
            }
            // Example: installed 12 days ago gives 12 ≤ 30, true; 30.5 days gives false.
            return (DateTime.Now - installed.Value).TotalDays <= RecentlyInstalledWindowDays;
        }

        /// <summary>
        /// Used by the View menu: syncs the chip bar to the chosen view, then applies the view
        /// here.
        /// </summary>
        private void NavigateToInstalled(SmartView view)
        {
            InstalledAppsSmartViewFilter.SetSelectedViewSilent(view);
            ApplySmartView(view);
        }

        public void RefreshOverviewStorage()
        {
        }

        /// <summary>
        /// The view's package rows, or an empty sequence when the view does not exist yet.
        /// </summary>
        private static IEnumerable<AppPackageVM> GetViewItems(ListCollectionView view)
            => view?.OfType<AppPackageVM>() ?? Enumerable.Empty<AppPackageVM>();

        /// <summary>
        /// Evaluates every category view again, then group tabs, columns and chip counts.
        /// </summary>
        private void UpdateCategoryViews()
        {
            this.InstalledItemsView?.Refresh();
            this.HiddenItemsView?.Refresh();
            this.NewlyDiscoveredItemsView?.Refresh();
            this.UpdatesAvailableItemsView?.Refresh();
            this.OrphanedItemsView?.Refresh();
            this.DefectAppsItemsView?.Refresh();
            this.SystemItemsView?.Refresh();
            this.FrameworkItemsView?.Refresh();
            // Clears grouping and rebuilds the group tabs and column visibility for the refreshed
            // rows.
            ApplyGroupingAndColumnVisibility(this.InstalledAppsAppPackageDataGrid);

            UpdateSmartViewCounts();
        }

        /// <summary>
        /// The views that get a count; Hidden, System and Framework have no chip (see
        /// ConfigureChipVisibility) and are not counted.
        /// </summary>
        private static readonly SmartView[] AllSmartViews =
        {
            SmartView.All,
            SmartView.UpdatesAvailable,
            SmartView.RecommendedRemoval,
            SmartView.RecentlyInstalled,
            SmartView.NewlyDiscovered,
            SmartView.Orphaned,
            SmartView.Defect,
        };

        /// <summary>
        /// Writes each view's count to its chip and enables its View menu item only when the count
        /// is above zero.
        /// </summary>
        private void UpdateSmartViewCounts()
        {
            foreach (var view in AllSmartViews)
            {
                int count = ComputeSmartViewCount(view);
                InstalledAppsSmartViewFilter.SetChipCount(view, count);
                var menuItem = GetSmartViewMenuItem(view);
                if (menuItem != null)
                {
                    // An empty view has nothing to show, so the menu item goes
                    // insensitive - the chip stays clickable.
                    menuItem.IsEnabled = count > 0;
                }
            }
        }

        /// <summary>
        /// The View menu item for a smart view, or null for a view without one.
        /// </summary>
        private MenuItem GetSmartViewMenuItem(SmartView view) => view switch
        {
            SmartView.All => Menu_View_SmartView_All,
            SmartView.UpdatesAvailable => Menu_View_SmartView_UpdatesAvailable,
            SmartView.RecommendedRemoval => Menu_View_SmartView_RecommendedRemoval,
            SmartView.RecentlyInstalled => Menu_View_SmartView_RecentlyInstalled,
            SmartView.NewlyDiscovered => Menu_View_SmartView_NewlyDiscovered,
            SmartView.Orphaned => Menu_View_SmartView_Orphaned,
            SmartView.Defect => Menu_View_SmartView_Defect,
            _ => null,
        };

        /// <summary>
        /// Counts by walking the whole collection once per view, independent of the collection
        /// views' state.
        /// </summary>
        private int ComputeSmartViewCount(SmartView view)
        {
            int count = 0;
            foreach (var item in this.AppPackageListVM)
            {
                if (MatchesSmartViewCount(view, item))
                {
                    count++;
                }
            }
            return count;
        }

        // The counts mirror each category predicate exactly - a count that
        // ignored the same filters the grid applies would promise rows the
        // view never shows.
        private static bool MatchesSmartViewCount(SmartView view, AppPackageVM item)
        {
            // The Microsoft-app filter applies to every count, as it does to the rows.
            if (AppConfig.UserSettings.FilterMicrosoftApps && item.IsMicrosoftApp)
            {
                return false;
            }

            // All, Recommended Removal and Recently Installed start from IsBaseInstalledCategory,
            // not IsInstalledCategory, so the All count does not shrink while the recent-only
            // filter is on.
            return view switch
            {
                SmartView.All => IsBaseInstalledCategory(item),
                SmartView.RecommendedRemoval => IsBaseInstalledCategory(item) && !item.HasNoRecommendation,
                SmartView.RecentlyInstalled => IsBaseInstalledCategory(item) && IsRecentlyInstalled(item),
                SmartView.Hidden => IsAvailableForInstallCategory(item),
                SmartView.NewlyDiscovered => IsNewlyDiscoveredCategory(item),
                SmartView.UpdatesAvailable => IsUpdateAvailableCategory(item),
                SmartView.Orphaned => IsOrphanedCategory(item),
                SmartView.Defect => IsDefectCategory(item),
                SmartView.System => IsSystemCategory(item),
                SmartView.Framework => IsFrameworkCategory(item),
                _ => false,
            };
        }

        /// <summary>
        /// The number of distinct packages visible across the installed, orphaned and defect views;
        /// UpdateStats and UpdateStreamingCounts use it to decide between rows and the empty
        /// message.
        /// </summary>
        private int GetVisibleItemCount()
        {
            // Count distinct packages, not raw category-view rows: a package can
            // surface in more than one of these views, and it must count once.
            var seen = new HashSet<AppPackageVM>();
            // Only these three views count; null views, before InitCategoryGrids, are skipped.
            var views = new[] { InstalledItemsView, OrphanedItemsView, DefectAppsItemsView };
            foreach (var v in views)
            {
                if (v == null) continue;
                foreach (var obj in v)
                {
                    if (obj is AppPackageVM vm)
                    {
                        seen.Add(vm);
                    }
                }
            }
            return seen.Count;
        }

        /// <summary>
        /// The base installed test, narrowed to recent installs while ShowRecentlyInstalledOnly is
        /// on.
        /// </summary>
        private bool IsInstalledCategory(AppPackageVM item)
            => IsBaseInstalledCategory(item)
            && (!_showRecentlyInstalledOnly || IsRecentlyInstalled(item));

        /// <summary>
        /// Decides whether a package belongs to the installed list; the tests run in a fixed order
        /// and the first one that decides wins.
        /// </summary>
        private static bool IsBaseInstalledCategory(AppPackageVM item)
        {
            // A broken installed app is always listed, even if it also carries orphaned or defect
            // flags.
            if (item.IsBrokenInstalledApp)
            {
                return true;
            }
            // Orphaned and defect packages have their own views and never appear here.
            if (IsOrphanedComponent(item))
            {
                return false;
            }
            var type = item.ComponentType;
            if (type.HasFlag(ComponentType.Defect))
            {
                return false;
            }
            if (item.IsAvailableForInstall && !AppConfig.UserSettings.ShowAvailableAppsForInstall)
            {
                return false;
            }
            if (IsSystemComponent(item) && !AppConfig.UserSettings.ShowSystemApps)
            {
                return false;
            }
            if (IsFrameworkComponent(item) && !AppConfig.UserSettings.ShowFrameworkApps)
            {
                return false;
            }
            // Whatever survives must be a Windows app, a desktop app, or a system or framework
            // component; example: a plain Defect|Desktop package that is not broken was already
            // rejected above.
            return type.HasFlag(ComponentType.AppX) || type.HasFlag(ComponentType.Desktop)
                || IsSystemComponent(item) || IsFrameworkComponent(item);
        }

        /// <summary>
        /// Packages available for install, minus orphaned, system and framework ones; this is the
        /// predicate behind HiddenItemsView.
        /// </summary>
        private static bool IsAvailableForInstallCategory(AppPackageVM item)
            => item.IsAvailableForInstall && !IsOrphanedComponent(item)
            && !IsSystemComponent(item) && !IsFrameworkComponent(item);

        /// <summary>
        /// Installed packages with a winget update; packages only available for install are
        /// excluded.
        /// </summary>
        private static bool IsUpdateAvailableCategory(AppPackageVM item)
            => !item.IsAvailableForInstall && item.IsWingetUpdateAvailable;

        /// <summary>
        /// Installed packages the scan marked new or changed since the stored list was last
        /// acknowledged.
        /// </summary>
        private static bool IsNewlyDiscoveredCategory(AppPackageVM item)
            => !item.IsAvailableForInstall && item.IsNewOrChanged;

        private static bool IsOrphanedCategory(AppPackageVM item)
            => IsOrphanedComponent(item);

        /// <summary>
        /// Installed packages with the Defect flag, whatever their other flags are.
        /// </summary>
        private static bool IsDefectCategory(AppPackageVM item)
            => !item.IsAvailableForInstall && item.ComponentType.HasFlag(ComponentType.Defect);

        /// <summary>
        /// A package with both the System and Framework flags is left out here, so it appears only
        /// in the Framework view.
        /// </summary>
        private static bool IsSystemCategory(AppPackageVM item)
            => !item.IsAvailableForInstall && !IsOrphanedComponent(item)
            && IsSystemComponent(item) && !IsFrameworkComponent(item);

        /// <summary>
        /// Installed, not orphaned, with the Framework flag.
        /// </summary>
        private static bool IsFrameworkCategory(AppPackageVM item)
            => !item.IsAvailableForInstall && !IsOrphanedComponent(item)
            && IsFrameworkComponent(item);

        /// <summary>
        /// Any of the three orphaned flags marks a package as orphaned.
        /// </summary>
        private static bool IsOrphanedComponent(AppPackageVM item)
            => item.ComponentType.HasFlag(ComponentType.Orphaned)
            || item.ComponentType.HasFlag(ComponentType.OrphanedMachineLevel)
            || item.ComponentType.HasFlag(ComponentType.OrphanedDevice);

        private static bool IsSystemComponent(AppPackageVM item)
            => item.ComponentType.HasFlag(ComponentType.System);

        private static bool IsFrameworkComponent(AppPackageVM item)
            => item.ComponentType.HasFlag(ComponentType.Framework);

        /// <summary>
        /// Clears any grouping on the grid's view, then rebuilds the group tabs and column
        /// visibility.
        /// </summary>
        private void ApplyGroupingAndColumnVisibility(DataGrid dataGrid)
        {
            ICollectionView view = dataGrid?.ItemsSource != null
                ? CollectionViewSource.GetDefaultView(dataGrid.ItemsSource)
                : null;
            if (view != null && view.CanGroup)
            {
                // Grouping by type is shown through the tabs, not through collection view groups,
                // so any group descriptions are removed.
                view.GroupDescriptions.Clear();
            }

            UpdateGroupByTypeTabs();
            ApplyColumnVisibility();
        }

        private void UpdateNewlyDiscoveredTab()
        {
        }

        /// <summary>
        /// Stores the current packages as the known baseline, clears the new/changed marks and
        /// refreshes the views, which empties the Newly Discovered view.
        /// </summary>
        private void AcknowledgeNewApps_Click(object sender, RoutedEventArgs e)
        {
            AppConfig.SetInstalledApplications(true);
            App.AppPackageList.ResetNewOrChangedApplications();
            this.AppPackageListVM.ShowOnlyChangedItems = false;
            this.NewlyDiscoveredItemsView?.Refresh();
            UpdateCategoryViews();
        }

        /// <summary>
        /// Yields every visual descendant of type T, depth first, each parent before its own
        /// descendants.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject dependencyObject)
            where T : DependencyObject
        {
            if (dependencyObject == null)
            {
                yield break;
            }

            int childrenCount = VisualTreeHelper.GetChildrenCount(dependencyObject);
            for (int childIndex = 0; childIndex < childrenCount; childIndex++)
            {
                var child = VisualTreeHelper.GetChild(dependencyObject, childIndex);
                if (child is T typedChild)
                {
                    yield return typedChild;
                }

                // Recurses into every child, whether or not the child itself matched.
                foreach (var nested in FindVisualChildren<T>(child))
                {
                    yield return nested;
                }
            }
        }

        #endregion

        #region Dialogs

        /// <summary>
        /// Shows the About dialog modally and applies a changed logging choice afterwards; a second
        /// call while it is open only activates it.
        /// </summary>
        public void OpenAboutDialog()
        {
            if (AboutDialog == null)
            {
                AboutDialog.Parameters parameters = new AboutDialog.Parameters(SharedGlobals.ProductNameLong, Product.VersionString)
                {
                    OpenHomePageCallback = SharedGlobals.OpenHomePage,
                    ApplicationIcon = SharedGlobals.ApplicationIcon,
                    ShowEULALink = true,
                    UpdateStatusProvider = GetUpdateStatusForAbout,
                    NewVersionAvailableProvider = () => _updater?.AvailableVersion,
                    DoUpdateCheckCallback = _ => CheckForUpdatedVersion(),
                    GetSupportTextCallback = GetSupportText,
                    LicenseValidity = AboutDialog.Parameters.LicenseValidityEnum.Public,
                    AppStatus = GetAppStatus(),
                    AppBaseName = "IxlaRa"
                };
                // Presents the dialog in the shared-tool style before it is created from these
                // parameters.
                parameters.PresentAsSharedTool();

                AboutDialog = new AboutDialog(parameters);
                // ShowDialog blocks until the dialog closes, so everything after it reads the
                // user's final choices.
                AboutDialog.ShowDialog();

                // Logging is reinitialised and saved only when the checkbox differs from the
                // stored setting; a failed save shows the INI write error.
                if (AppConfig.UserSettings.LogEnabled != AboutDialog.LogEnabled)
                {
                    AppConfig.UserSettings.LogEnabled = AboutDialog.LogEnabled;
                    App.InitializeLogging();
                    if (!AppConfig.SaveUserSettings())
                    {
                        ((App)(System.Windows.Application.Current)).MessageBoxWriteINIFileError();
                    }
                }
                // Cleared so the next call creates a fresh dialog.
                AboutDialog = null;
            }
            else
            {
                AboutDialog.Activate();
            }
        }

        /// <summary>
        /// Reports the first matching mode in a fixed order, so a configuration that is both
        /// installed and portable reports Installed.
        /// </summary>
        private AboutDialog.Parameters.AppStatusEnum GetAppStatus()
        {
            if (AppConfig.IsBlueCon)
            {
                return AboutDialog.Parameters.AppStatusEnum.BlueCon;
            }
            if (AppConfig.IsFortressMode)
            {
                return AboutDialog.Parameters.AppStatusEnum.Fortress;
            }
            if (AppConfig.IsInstalled)
            {
                return AboutDialog.Parameters.AppStatusEnum.Installed;
            }
            if (AppConfig.IsPortable)
            {
                return AboutDialog.Parameters.AppStatusEnum.Portable;
            }
            return AboutDialog.Parameters.AppStatusEnum.None;
        }

        /// <summary>
        /// Builds the support text the About dialog copies: app status, update details, license,
        /// hosts, Windows version, startup path and the user settings file.
        /// </summary>
        private string GetSupportText(AboutDialog.Parameters parameters)
        {
            var supportText = new SupportText(SharedGlobals.ProductNameLong, Product.VersionString);
            supportText.AddText("Status", parameters.AppStatusText);
            supportText.AddText("Update", parameters.AppUpdateText);
            // The updater lines appear only after AttachUpdater has supplied an updater.
            if (_updater is { } appUpdater)
            {
                supportText.AddText("Update feed", appUpdater.FeedBaseUri.ToString());
                supportText.AddText("Update state", $"{appUpdater.State}, last check: {appUpdater.LastOutcome}"
                    + (appUpdater.AvailableVersion != null ? $", available: {appUpdater.AvailableVersion}" : string.Empty)
                    + (appUpdater.CanSelfUpdate ? string.Empty : ", cannot exchange itself"));
            }
            if (!String.IsNullOrEmpty(parameters.AppLicenseText))
            {
                supportText.AddText("License", parameters.AppLicenseText);
            }
            supportText.AddText("Hosts", AppConfig.Hosting.SupportText);
            supportText.AddSeparator();
            supportText.AddText(Shared.Lib.UI.Properties.Resources.About_WindowsVersion);
            supportText.AddText(Shared.Lib.UI.Properties.Resources.WindowsVersion_Edition, SystemInfo.ProductName);
            supportText.AddText(Shared.Lib.UI.Properties.Resources.WindowsVersion_Version, SystemInfo.ReleaseId);
            supportText.AddText(Shared.Lib.UI.Properties.Resources.WindowsVersion_OSBuild, SystemInfo.OSBuildText);
            supportText.AddText(Shared.Lib.UI.Properties.Resources.WindowsVersion_Codename, SystemInfo.Codename);
            supportText.AddText(Shared.Lib.UI.Properties.Resources.WindowsVersion_SystemType, SystemInfo.SystemTypeText);
            supportText.AddSeparator();
            supportText.AddText("StartupPath", AppConfig.StartupPath);
            supportText.AddSeparator();
            // Attaches the user settings file by path under the "UserSettings" label.
            supportText.AddFile("UserSettings", AppConfig.ConfigFullPathFilename);

            return supportText.Text;
        }

        /// <summary>
        /// Shows an action dialog non-modally while the main window is disabled, so the worker's
        /// progress events keep flowing to the dialog.
        /// </summary>
        private void ShowActionDialogExclusive(ActionDialog dialog)
        {
            dialog.Owner = this;
            // The main window stays disabled until the dialog closes.
            this.IsEnabled = false;
            dialog.Closed += (_, __) => {
                // A dialog closed while its worker still runs leaves the window disabled.
                if (Worker?.IsBusy != true)
                {
                    this.IsEnabled = true;
                }
            };
            // Show, not ShowDialog, so this method returns and the caller can start the worker.
            dialog.Show();
        }

        /// <summary>
        /// Sets up a BackgroundWorker and its ActionDialog for an install, update or uninstall of
        /// the packages in argument and starts it.
        /// </summary>
        private void RunWorker(ActionDialog.ActionType actionType, object argument)
        {
            Worker = new BackgroundWorker();
            // The argument is cast to a removal type; for a package list the cast yields null.
            ActionDialog = new ActionDialog(actionType, argument as AppPackage.RemovalType?, false)
            {
                Worker = Worker,
                FinishProgress = FinishProgress
            };
            Worker.ProgressChanged += ActionDialog.Worker_ProgressChanged;
            Worker.RunWorkerCompleted += ActionDialog.Worker_RunWorkerCompleted;
            Worker.WorkerSupportsCancellation = true;
            Worker.WorkerReportsProgress = true;
            // The action type decides which method does the work on the worker thread.
            if (actionType == ActionDialog.ActionType.Install)
            {
                Worker.DoWork += _InstallApps;
            }
            else if (actionType == ActionDialog.ActionType.Update)
            {
                Worker.DoWork += _UpdateApps;
            }
            else
            {
                Worker.DoWork += _UninstallApps;
            }
            ShowActionDialogExclusive(ActionDialog);
            // Created before the worker starts so the work method finds it set.
            PauseEvent = new ManualResetEvent(true);
            // The argument becomes DoWorkEventArgs.Argument of the chosen work method.
            Worker.RunWorkerAsync(argument);
        }

        #region InstallApps

        /// <summary>
        /// Installs the selected packages after a Yes/No confirmation and the restore point prompt;
        /// does nothing during a scan or with nothing to install.
        /// </summary>
        private void InstallApps()
        {
            if (_scanInProgress)
            {
                return;
            }
            var packages = this.AppPackageListVM.SelectedPackagesForInstall;
            int installCount = packages.Count;
            if (installCount > 0)
            {
                // Singular or plural text depending on the count.
                MessageBoxResult result = MessageBoxEx.Show(
                    installCount == 1 ? Properties.Resources.PackageDialog_Explanation_Install_1 : Properties.Resources.PackageDialog_Explanation_Install,
                    Properties.Resources.PackageDialog_Title_Install,
                    MessageBoxButton.YesNo, MessageBoxImage.Question, false);
                if (result == MessageBoxResult.Yes)
                {
                    // Declining at the restore point prompt cancels the install.
                    if (!SystemRestorePoint.AskUserToCreateSystemRestorePoint(false))
                    {
                        return;
                    }

                    RunWorker(ActionDialog.ActionType.Install, packages);
                }
            }
        }

        #endregion

        #region UninstallApps

        /// <summary>
        /// Asks for the removal type in PackageDialog, then the restore point question, then starts
        /// the uninstall; does nothing during a scan or with nothing removable.
        /// </summary>
        private void UninstallApps()
        {
            if (_scanInProgress)
            {
                return;
            }
            var packagesToUninstall = this.AppPackageListVM.SelectedPackagesForUninstall;
            if (packagesToUninstall.Count == 0)
            {
                return;
            }
            // The dialog shows the packages about to be removed and lets the user pick a removal
            // type.
            PackageDialog packagesDialog = new PackageDialog(PackageDialog.DialogType.Uninstall, packagesToUninstall);
            packagesDialog.ShowDialog();
            // Nothing runs unless the dialog result is true; a closed dialog leaves it null or
            // false.
            if (packagesDialog.DialogResult.HasValue)
            {
                if (packagesDialog.DialogResult.Value)
                {
                    if (!SystemRestorePoint.AskUserToCreateSystemRestorePoint(false))
                    {
                        return;
                    }

                    StartUninstall(packagesDialog.GetSelectedRemovalType(), packagesToUninstall);
                }
            }
        }

        /// <summary>
        /// Worker argument for an uninstall: the removal type chosen in PackageDialog and the
        /// packages to remove.
        /// </summary>
        private sealed class UninstallRequest
        {
            public AppPackage.RemovalType RemovalType { get; set; }
            public List<AppPackageVM> Packages { get; set; }
        }

        /// <summary>
        /// Starts an uninstall run. The dialog is told whether the selection consists
        /// of leftovers only, and a retry it requests runs again on just the packages
        /// that failed.
        /// </summary>
        private void StartUninstall(AppPackage.RemovalType removalType, List<AppPackageVM> retryPackages)
        {
            // Each run, including a retry, gets its own worker and dialog.
            Worker = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
            // Example: three selected packages that are all leftovers give true; an empty or null
            // list gives false.
            bool leftoversOnly = retryPackages != null
                                 && retryPackages.Count > 0
                                 && retryPackages.All(p => p.IsLeftover);
            ActionDialog = new ActionDialog(ActionDialog.ActionType.Uninstall, removalType, leftoversOnly)
            {
                Worker = Worker,
                FinishProgress = FinishProgress,
                RetryRequested = failed => StartUninstall(removalType, failed)
            };
            Worker.ProgressChanged += ActionDialog.Worker_ProgressChanged;
            Worker.RunWorkerCompleted += ActionDialog.Worker_RunWorkerCompleted;
            Worker.DoWork += _UninstallApps;
            ShowActionDialogExclusive(ActionDialog);
            PauseEvent = new ManualResetEvent(true);
            // The request object carries type and packages into _UninstallApps.
            Worker.RunWorkerAsync(new UninstallRequest { RemovalType = removalType, Packages = retryPackages });
        }

        #endregion

        #region UpdateApps

        /// <summary>
        /// Updates the selected packages through winget after a Yes/No confirmation; does nothing
        /// during a scan or with nothing to update.
        /// </summary>
        private void UpdateAppsViaWinget()
        {
            if (_scanInProgress)
            {
                return;
            }
            var packagesToUpdate = this.AppPackageListVM.SelectedPackagesForUpdate;
            int updateCount = packagesToUpdate.Count;
            if (updateCount == 0)
            {
                return;
            }

            // Unlike install and uninstall, no restore point is offered before updating.
            MessageBoxResult result = MessageBoxEx.Show(
                updateCount == 1 ? Properties.Resources.Winget_Confirm_Update_1 : Properties.Resources.Winget_Confirm_Update_N,
                Properties.Resources.Winget_UpdateDialog_Title,
                MessageBoxButton.YesNo, MessageBoxImage.Question, false);

            if (result == MessageBoxResult.Yes)
            {
                RunWorker(ActionDialog.ActionType.Update, packagesToUpdate);
            }
        }

        /// <summary>
        /// Runs on the worker thread; a false result from the view model marks the run as
        /// cancelled, and a failure is reported in the action dialog.
        /// </summary>
        private void _UpdateApps(object sender, DoWorkEventArgs e)
        {
            try
            {
                // e.Cancel lets RunWorkerCompleted tell a cancelled run from a finished one.
                if (Worker != null && !this.AppPackageListVM.UpdateViaWinget(Worker, e.Argument as List<AppPackageVM>))
                {
                    e.Cancel = true;
                    return;
                }
            }
            catch (LibEngine.Elevation.ElevationDeclinedException)
            {
                // The dialog belongs to the UI thread, so its status is set through
                // Dispatcher.Invoke.
                Dispatcher.Invoke(new Action(() => ActionDialog?.SetStatus(new ActionDialog.Status()
                {
                    Progress = ActionDialog.Status.ProgressType.AbortedByError,
                    ErrorMessage = Properties.Resources.Elevation_Declined_Message
                })));
                return;
            }
            catch (AppPackageListVM.InstallOrUninstallException ex) when (ex.InnerException is LibEngine.Elevation.ElevationDeclinedException)
            {
                Dispatcher.Invoke(new Action(() => ActionDialog?.SetStatus(new ActionDialog.Status()
                {
                    Progress = ActionDialog.Status.ProgressType.AbortedByError,
                    ErrorMessage = Properties.Resources.Elevation_Declined_Message
                })));
                return;
            }
            catch (AppPackageListVM.InstallOrUninstallException ex)
            {
                {
                    Log?.Error("Winget update failed, error message: {0}", ex.Message);
                    Log?.Error("Full Stacktrace: {0}", ex.ToString());

                    var msg = string.Format(Properties.Resources.Winget_Update_Error, ex.NameOfApplication);
                    Dispatcher.Invoke(new Action(()=> ActionDialog?.SetStatus(new ActionDialog.Status()
                    {
                        Progress = ActionDialog.Status.ProgressType.AbortedByError,
                        ErrorMessage = msg
                    })));
                }
            }
        }
        #endregion

        /// <summary>
        /// Install counterpart of _UpdateApps, with the same cancellation and error reporting.
        /// </summary>
        private void _InstallApps(object sender, DoWorkEventArgs e)
        {
            try
            {
                // The argument is the package list handed to RunWorker.
                if (Worker != null && !this.AppPackageListVM.Install(Worker, e.Argument as List<AppPackageVM>))
                {
                    e.Cancel = true;
                    return;
                }
            }
            catch (LibEngine.Elevation.ElevationDeclinedException)
            {
                Dispatcher.Invoke(new Action(() => ActionDialog?.SetStatus(new ActionDialog.Status()
                {
                    Progress = ActionDialog.Status.ProgressType.AbortedByError,
                    ErrorMessage = Properties.Resources.Elevation_Declined_Message
                })));
                return;
            }
            catch (AppPackageListVM.InstallOrUninstallException ex) when (ex.InnerException is LibEngine.Elevation.ElevationDeclinedException)
            {
                Dispatcher.Invoke(new Action(() => ActionDialog?.SetStatus(new ActionDialog.Status()
                {
                    Progress = ActionDialog.Status.ProgressType.AbortedByError,
                    ErrorMessage = Properties.Resources.Elevation_Declined_Message
                })));
                return;
            }
            catch (AppPackageListVM.InstallOrUninstallException ex)
            {
                {
                    Log?.Error("Uninstall failed, error message: {0}", ex.Message);
                    Log?.Error("Full Stacktrace: {0}", ex.ToString());

                    var msg = string.Format(Properties.Resources.Msg_Install_Error, ex.NameOfApplication);
                    Dispatcher.Invoke(new Action(() => ActionDialog?.SetStatus(new ActionDialog.Status()
                    {
                        Progress = ActionDialog.Status.ProgressType.AbortedByError,
                        ErrorMessage = msg
                    })));
                }
            }
        }

        /// <summary>
        /// Uninstall counterpart of _UpdateApps; a locked file gets a message that names the file
        /// and the processes holding it.
        /// </summary>
        private void _UninstallApps(object sender, DoWorkEventArgs e)
        {
            try
            {
                // StartUninstall passes an UninstallRequest.
                var request = (UninstallRequest)e.Argument;
                if (Worker != null && !this.AppPackageListVM.Uninstall(Worker, request.RemovalType, request.Packages))
                {
                    e.Cancel = true;
                    return;
                }
            }
            catch (LibEngine.Elevation.ElevationDeclinedException)
            {
                Dispatcher.Invoke(new Action(() => ActionDialog?.SetStatus(new ActionDialog.Status()
                {
                    Progress = ActionDialog.Status.ProgressType.AbortedByError,
                    ErrorMessage = Properties.Resources.Elevation_Declined_Message
                })));
                return;
            }
            catch (AppPackageListVM.InstallOrUninstallException ex) when (ex.InnerException is LibEngine.Elevation.ElevationDeclinedException)
            {
                Dispatcher.Invoke(new Action(() => ActionDialog?.SetStatus(new ActionDialog.Status()
                {
                    Progress = ActionDialog.Status.ProgressType.AbortedByError,
                    ErrorMessage = Properties.Resources.Elevation_Declined_Message
                })));
                return;
            }
            catch (AppPackageListVM.InstallOrUninstallException ex)
            {
                {
                    Log?.Error("Uninstall failed, error message: {0}", ex.Message);
                    Log?.Error("Full Stacktrace: {0}", ex.ToString());

                    // Stays empty when the locked-file exception carries no path or process list.
                    var msg = string.Empty;
                    // The filtered catch clauses above already handled a declined elevation, so
                    // this one sees every other inner exception.
                    if (ex.InnerException is LibEngine.Support.FileOps.FileLockedByAtLeastOneProcessException fileLockedByProcesses)
                    {
                        Log?.Debug("ex.InnerException is FileLockedByAtLeastOneProcessException");
                        if (fileLockedByProcesses.PathOfFileLocked != null && fileLockedByProcesses.ProcessesLockingFile != null)
                        {
                            var pathOfFileLocked = fileLockedByProcesses.PathOfFileLocked;
                            var processLockingFile = string.Empty;
                            // One formatted line per process: two processes give two lines, each
                            // ending with a newline.
                            foreach (var p in fileLockedByProcesses.ProcessesLockingFile)
                            {
                                processLockingFile += string.Format(Properties.Resources.Msg_Uninstall_Error_FileLocked_Process, p.ProcessName, p.Id) + Environment.NewLine;
                            }
                            msg = string.Format(Properties.Resources.Msg_Uninstall_Error_FileLocked, ex.NameOfApplication, pathOfFileLocked, processLockingFile);
                        }
                    }
                    else
                    {
                        Log?.Debug("ex.InnerException is other exception");
                        msg = string.Format(Properties.Resources.Msg_Uninstall_Error, ex.NameOfApplication);
                    }
                    Log?.Debug(msg);

                    // The message is shown in the dialog and the run ends as aborted by error.
                    Dispatcher.Invoke(new Action(() => ActionDialog?.SetStatus(new ActionDialog.Status()
                    {
                        Progress = ActionDialog.Status.ProgressType.AbortedByError,
                        ErrorMessage = msg
                    })));
                }
            }
        }

        /// <summary>
        /// Called by the action dialog when a run ends: clears the row action target, refreshes the
        /// list and closes the dialog if it is still open.
        /// </summary>
        private void FinishProgress()
        {
            // Invoke waits until the UI thread has done all three steps.
            Dispatcher.Invoke(new Action(() =>
            {
                // The action has ended, so the row target it kept alive is cleared now.
                AppPackageListVM.SingleActionTarget = null;
                RefreshMainWindow();

                // Close the progress dialog
                if (ActionDialog is not null && ActionDialog.IsVisible)
                {
                    // Closing runs the Closed handler from ShowActionDialogExclusive, which
                    // enables the main window again when the worker is no longer busy.
                    ActionDialog.Close();
                }
            }));
        }

        /// <summary>
        /// Every refresh request ends in the background refresh, which defers itself while another
        /// scan runs.
        /// </summary>
        private void RefreshMainWindow()
        {
            RefreshAppPackageList();
        }
        #endregion
        #endregion

        #region Menu

        #region Automation IDs

        // Assigns automation IDs to controls that have no x:Name in code, so UI tests
        // can address each one deterministically.
        private void Init_Automation()
        {
            // custom title bar buttons - found in the titlebar's template
            SetTemplatePartAutomationId("SystemMenu", "MainWindow.TitleBar.SystemMenu");
            // A part missing from the template is skipped without error.
            SetTemplatePartAutomationId("PART_HELP", "MainWindow.TitleBar.Help");
            SetTemplatePartAutomationId("PART_MINIMIZE", "MainWindow.TitleBar.Minimize");
            SetTemplatePartAutomationId("PART_MAXIMIZE", "MainWindow.TitleBar.Maximize");
            SetTemplatePartAutomationId("PART_RESTORE", "MainWindow.TitleBar.Restore");
            SetTemplatePartAutomationId("PART_CLOSE", "MainWindow.TitleBar.Close");

            // title-bar search - the control itself, and its parts by their x:Name
            AutomationProperties.SetAutomationId(FilterControlOverview, "MainWindow.TitleBar.Search");
            // The inner parts are looked up in the filter control's own name scope.
            if (FilterControlOverview.FindName("InnerFilterControl") is FrameworkElement inner)
            {
                SetNamedAutomationId(inner, "Filter", "MainWindow.TitleBar.Search.Text");
                SetNamedAutomationId(inner, "FilterReset", "MainWindow.TitleBar.Search.Reset");
                SetNamedAutomationId(inner, "FilterStop", "MainWindow.TitleBar.Search.Stop");
            }

            // the two toolbar selectors keep their programmatic ItemsSource - see AutomationHelper.ApplyToContainers
            UI.Support.AutomationHelper.ApplyToContainers(ViewModeComboBox,
                item => item is ViewModeOption vm ? "MainWindow.Toolbar.ViewMode." + vm.Mode : null,
                item => (item as ViewModeOption)?.Label);
            // Sort By items get ids built from their sort path.
            UI.Support.AutomationHelper.ApplyToContainers(SortByComboBox,
                item => item is SortOption so ? "MainWindow.Toolbar.SortBy." + so.SortMemberPath : null);
        }

        // FrameworkTemplate.FindName walks the template's own namescope.
        private void SetTemplatePartAutomationId(string partName, string automationId)
        {
            // Sets the automation id of a named part of this window's template, if the part
            // exists.
            if (Template?.FindName(partName, this) is DependencyObject part)
            {
                AutomationProperties.SetAutomationId(part, automationId);
            }
        }

        /// <summary>
        /// Same as above, for a name looked up in an element's own name scope.
        /// </summary>
        private static void SetNamedAutomationId(FrameworkElement scope, string name, string automationId)
        {
            if (scope.FindName(name) is DependencyObject part)
            {
                AutomationProperties.SetAutomationId(part, automationId);
            }
        }

        // Scan lifecycle for UI automation: Loading while app packages are being collected,
        // Ready once the grid is populated.
        private void SetAppListState(string state) => UI.Support.AutomationHelper.SetState(InstalledAppsDataGridControl, state);

        #endregion

        #region Columns

        // {column, menu item} - shared by the menu Click routing and the sync/apply helpers below
        // so the column set is defined exactly once.
        private (AppColumn Column, MenuItem Item)[] ColumnMenuItems => new[]
        {
            (AppColumn.Recommendation, Menu_View_Column_Recommendation),
            (AppColumn.Publisher, Menu_View_Column_Publisher),
            (AppColumn.Size, Menu_View_Column_Size),
            (AppColumn.Status, Menu_View_Column_Status),
            (AppColumn.InstalledDate, Menu_View_Column_InstalledDate),
            (AppColumn.Version, Menu_View_Column_Version),
            (AppColumn.WingetUpdate, Menu_View_Column_WingetUpdate),
            (AppColumn.InstalledFor, Menu_View_Column_InstalledFor),
            (AppColumn.Type, Menu_View_Column_Type),
        };

        /// <summary>
        /// Cleans the saved hidden-column list, hides menu items for columns the grid lacks, then
        /// applies visibility and menu checks.
        /// </summary>
        private void Init_Columns()
        {
            // filter the saved hidden set to known, settable columns so a removed/invalid enum
            // value can never leave a column permanently shown after re-enabling
            var saved = AppConfig.UserSettings.HiddenAppColumns ?? Array.Empty<string>();
            // Example: a saved ["Size", "Size", "Bogus"] becomes ["Size"]; the lengths differ, so
            // the cleaned list is saved.
            var valid = saved.Distinct().Where(k => Enum.TryParse<AppColumn>(k, out _)).ToArray();
            if (valid.Length != saved.Length)
            {
                AppConfig.UserSettings.HiddenAppColumns = valid;
                AppConfig.Save();
            }

            // columns the grid does not offer lose their menu item
            foreach (var (column, item) in ColumnMenuItems)
            {
                // A column the grid control does not offer loses its View menu item.
                if (!InstalledAppsDataGridControl.IsColumnAvailable(column))
                {
                    item.Visibility = Visibility.Collapsed;
                }
            }

            // try to set the visibility of the columns
            ApplyColumnVisibility();
            SyncColumnMenuChecks();
        }

        /// <summary>
        /// Compares enum names against the saved list; a null list hides nothing.
        /// </summary>
        private bool IsColumnHidden(AppColumn col)
        {
            string[] hidden = AppConfig.UserSettings.HiddenAppColumns;
            return hidden != null && hidden.Contains(col.ToString());
        }

        /// <summary>
        /// Each toggleable column is visible only in Details mode and only when not in the hidden
        /// list.
        /// </summary>
        private void ApplyColumnVisibility()
        {
            // columns only exist in Details mode, so width changes are harmless elsewhere
            bool detailsMode = AppConfig.UserSettings.AppListViewMode == AppListViewMode.Details;
            foreach (var column in AppPackageDataGridControl.ToggleableColumns)
            {
                InstalledAppsDataGridControl.SetColumnVisible(column, detailsMode && !IsColumnHidden(column));
            }
        }

        private void SyncColumnMenuChecks()
        {
            foreach (var (column, item) in ColumnMenuItems)
            {
                item.IsChecked = !IsColumnHidden(column);
            }
        }

        /// <summary>
        /// Shows or hides the column named by the menu item's Tag and saves the choice.
        /// </summary>
        private void Menu_View_Column_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item || item.Tag is not string tag) return;
            // A Tag that does not parse as an AppColumn is ignored.
            if (!Enum.TryParse<AppColumn>(tag, out var col)) return;

            // IsChecked is already the new value
            bool show = item.IsChecked;
            string key = col.ToString();
            // The key is removed first and added back only when hiding, so it never appears twice;
            // example: hiding Size over ["Size", "Status"] gives ["Status", "Size"].
            string[] hidden = (AppConfig.UserSettings.HiddenAppColumns ?? Array.Empty<string>())
                              .Where(k => k != key).ToArray();
            AppConfig.UserSettings.HiddenAppColumns = show ? hidden : hidden.Append(key).ToArray();
            AppConfig.Save();
            ApplyColumnVisibility();
            this.AppPackageListVM.RefreshAppInfoPresentation();
        }
        #endregion

        #region FilterControl

        /// <summary>
        /// Looked up in the window template on first use; before the template is applied the lookup
        /// yields null.
        /// </summary>
        private TitleBarFilterControl FilterControlOverview
        {
            get
            {
                _FilterControlOverview ??= (TitleBarFilterControl)Template.FindName("PART_FILTER", this);

                return _FilterControlOverview;
            }
        }

        private void Init_FilterControl()
        {
            // The filter fires on its own 1000 ms after the last keystroke.
            FilterControlOverview.AutoFireMilliseconds = 1000;
            FilterControlOverview.ApplyFilter += (s, e) =>
            {
                ApplySearch(FilterControlOverview.FilterText);
            };
        }

        /// <summary>
        /// Applies the search text to the view model and, for a non-empty search, jumps to the
        /// first view that has results.
        /// </summary>
        private void ApplySearch(string filterText)
        {
            // A null text changes nothing; an empty one clears the filter but keeps the current
            // view.
            if (filterText != null)
            {
                Filter = filterText;
                this.AppPackageListVM.SetFilter(Filter);

                if (!string.IsNullOrEmpty(Filter))
                {                    
                    // If no view has results the chip and view stay as they are.
                    var firstViewWithResults = FindFirstSmartViewWithResults();
                    if (firstViewWithResults != null)
                    {
                        InstalledAppsSmartViewFilter.SetSelectedViewSilent(firstViewWithResults.Value);
                        ApplySmartView(firstViewWithResults.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first view in this fixed order whose collection view has any rows, or null
        /// if none has.
        /// </summary>
        private SmartView? FindFirstSmartViewWithResults()
        {
            var viewsInOrder = new (SmartView view, ListCollectionView listView)[]
            {
                (SmartView.All, InstalledItemsView),
                (SmartView.NewlyDiscovered, NewlyDiscoveredItemsView),
                (SmartView.Hidden, HiddenItemsView),
                (SmartView.UpdatesAvailable, UpdatesAvailableItemsView),
                (SmartView.Orphaned, OrphanedItemsView),
                (SmartView.Defect, DefectAppsItemsView),
                (SmartView.System, SystemItemsView),
                (SmartView.Framework, FrameworkItemsView),
            };

            // A view not created yet counts as empty.
            foreach (var (view, listView) in viewsInOrder)
            {
                if ((listView?.Count ?? 0) > 0)
                {
                    return view;
                }
            }
            return null;
        }

        /// <summary>
        /// True when no tab is selected or the package's type text equals the selected tab's text.
        /// </summary>
        private bool MatchesActiveGroupTab(AppPackageVM package)
        {
            if (_activeGroupTypeFilter == null)
            {
                return true;
            }
            return package.ComponentTypeText == _activeGroupTypeFilter;
        }

        /// <summary>
        /// Rebuilds the group tabs from the packages the active view accepts, keeps the selected
        /// tab when its text still exists, and refreshes the grid filter if the selection changed.
        /// </summary>
        private void UpdateGroupByTypeTabs()
        {
            // With grouping off, the tabs are removed and any tab filter is dropped.
            if (!AppConfig.UserSettings.GroupByCategory)
            {
                _updatingGroupTabs = true;
                try
                {
                    GroupByTypeTabControl.Items.Clear();
                }
                finally
                {
                    _updatingGroupTabs = false;
                }
                GroupByTypeTabControl.Visibility = Visibility.Collapsed;
                if (_activeGroupTypeFilter != null)
                {
                    _activeGroupTypeFilter = null;
                    RefreshGroupTabFilter();
                }
                return;
            }

            // Null predicate (before ApplySmartView) means every visible package.
            var inView = _activeCategoryPredicate ?? (_ => true);
            // One tab per ComponentTypeText with its package count, ordered by the lowest numeric
            // ComponentType in the group.
            var orderedTabs = AppPackageListVM
                .Where(p => !p.IsHidden && inView(p))
                .GroupBy(p => p.ComponentTypeText)
                .Select(g => new
                {
                    Text = g.Key,
                    Count = g.Count(),
                    // several types share one text, so the tab is ordered by its lowest type
                    Order = g.Min(p => (long)p.ComponentType)
                })
                .OrderBy(g => g.Order)
                .ToList();

            var previousFilter = _activeGroupTypeFilter;
            // Example: tabs [Desktop, AppX] with "AppX" selected before keep index 1; if AppX is
            // gone the first tab is chosen; with no tabs the index stays -1.
            int selectedIndex = orderedTabs.FindIndex(g => g.Text == previousFilter);
            if (selectedIndex < 0 && orderedTabs.Count > 0)
            {
                selectedIndex = 0;
            }

            // The flag stops GroupByTypeTabControl_SelectionChanged from reacting to this rebuild.
            _updatingGroupTabs = true;
            try
            {
                GroupByTypeTabControl.Items.Clear();
                foreach (var group in orderedTabs)
                {
                    var tab = new TabItem
                    {
                        Header = $"{group.Text} ({group.Count})",
                        Tag = group.Text,
                        Style = (Style)FindResource("DefaultTabItemStyle"),
                    };
                    // The id uses the enum name with flag separators replaced: "AppX, Hidden"
                    // becomes "MainWindow.GroupTabs.AppX+Hidden".
                    AutomationProperties.SetAutomationId(tab, "MainWindow.GroupTabs."
                        + ((ComponentType)group.Order).ToString().Replace(", ", "+"));
                    GroupByTypeTabControl.Items.Add(tab);
                }
                GroupByTypeTabControl.SelectedIndex = selectedIndex;
            }
            finally
            {
                _updatingGroupTabs = false;
            }

            // The tab strip is hidden when the view has no packages.
            GroupByTypeTabControl.Visibility = orderedTabs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // With no tabs the selected text is null, which turns the tab filter off.
            string selectedText = selectedIndex >= 0 ? orderedTabs[selectedIndex].Text : null;
            // The grid filter is evaluated again only when the selected text changed.
            if (selectedText != _activeGroupTypeFilter)
            {
                _activeGroupTypeFilter = selectedText;
                RefreshGroupTabFilter();
            }
        }

        /// <summary>
        /// Applies the tab the user selected as the grid's type filter.
        /// </summary>
        private void GroupByTypeTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles, so events from selectors inside the tab content are
            // ignored.
            if (_updatingGroupTabs || e.OriginalSource != GroupByTypeTabControl)
            {
                return;
            }
            _activeGroupTypeFilter = (GroupByTypeTabControl.SelectedItem as TabItem)?.Tag as string;
            RefreshGroupTabFilter();
        }

        /// <summary>
        /// The grid's filter callback reads _activeGroupTypeFilter through MatchesActiveGroupTab.
        /// </summary>
        private void RefreshGroupTabFilter()
        {
            InstalledAppsAppPackageDataGrid.RefreshFilter();
        }
        #endregion

        /// <summary>
        /// The grid's current item, or null when nothing is selected or the item is not a package.
        /// </summary>
        private AppPackageVM GetSelectedItem
        {
            get { return GetCurrentDataGrid()?.SelectedItem as AppPackageVM; }
        }

        private void Menu_Init()
        {
            MenuUpdate();
        }

        /// <summary>
        /// Enables the action menu items from the selection and the scan state, and syncs the View
        /// menu checks with the settings.
        /// </summary>
        private void MenuUpdate()
        {
            bool isAnyUninstallable = false;
            bool isSelectionForInstallPossible = false;
            bool isAnyUpdateable = false;
            // Properties, copy and open folder need the grid's current item, not the checked
            // selection count.
            bool isAnySelected = GetSelectedItem != null;

            // The action flags are worked out only when at least one package is checked.
            if (this.AppPackageListVM.CountSelected >= 1)
            {
                isAnyUninstallable = this.AppPackageListVM.CountSelectedUninstallable > 0;
                isSelectionForInstallPossible = this.AppPackageListVM.IsInstallForSelectedAppsPossible;
                if (AppConfig.WingetFeatureUsable)
                {
                    isAnyUpdateable = this.AppPackageListVM.CountSelectedForUpdate > 0;
                }
            }

            if (_scanInProgress)
            {
                // the view is rebuilding (streaming) - any action now would race the
                // scan on App.AppPackageList, so they stay off until the scan is done
                isSelectionForInstallPossible = false;
                isAnyUninstallable = false;
                isAnyUpdateable = false;
            }

            // Applied after the scan check, so during a scan every action is off.
            InstallSelectedApps.IsEnabled = isSelectionForInstallPossible;
            RemoveSelectedApps.IsEnabled = isAnyUninstallable;
            // The header follows the selection: remove leftovers or remove apps.
            RemoveSelectedApps.Header = UninstallActionText;
            UpdateSelectedApps.IsEnabled = isAnyUpdateable;

            Menu_Action_Properties.IsEnabled = isAnySelected;
            Menu_Action_CopyToClipboard.IsEnabled = isAnySelected;
            Menu_Action_OpenFolder.IsEnabled = isAnySelected;
            Menu_View_GroupByCategories.IsChecked = GroupByCategory;

            Menu_View_ShowMicrosoftApps.IsChecked = !FilterMicrosoftApps;
            Menu_View_ShowSystemFrameworkApps.IsChecked = AppConfig.UserSettings.ShowSystemApps;
            Menu_View_AvailableForInstallApps.IsChecked = ShowAvailableAppsForInstall;

            // The Update menu item is only shown while the winget feature is usable.
            UpdateSelectedApps.Visibility = AppConfig.WingetFeatureUsable
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the button's context menu below it, unless it is already open.
        /// </summary>
        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;

            // Don't reopen the menu if it is already opened, so the second click on the button can close the menu
            // if the popup appears under mouse, or if the mouse cursor does not leave the button bounds and moved back onto the button.
            if (button.ContextMenu.IsOpen == false)
            {
                button.ContextMenu.IsEnabled = true;
                button.ContextMenu.PlacementTarget = sender as Button;
                button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        #region Menu_SelectHandling

        /// <summary>
        /// Selects packages matching AppX, then deselects those matching Hidden or System; the
        /// second call runs last, so it wins for packages matched by both.
        /// </summary>
        private void Package_Recommended_Click(object sender, RoutedEventArgs e)
        {
            this.AppPackageListVM.SetSelected(ComponentType.AppX, true);
            this.AppPackageListVM.SetSelected(ComponentType.Hidden | ComponentType.System, false);
            RefreshDataGrid(false);
        }

        /// <summary>
        /// Like the item above, but Hidden packages stay selected and only System ones are
        /// deselected.
        /// </summary>
        private void Package_RecommendedAndLimited_Click(object sender, RoutedEventArgs e)
        {
            this.AppPackageListVM.SetSelected(ComponentType.Hidden | ComponentType.AppX, true);
            this.AppPackageListVM.SetSelected(ComponentType.System, false);
            RefreshDataGrid(false);
        }

        /// <summary>
        /// Selects packages matching any of the four types and refreshes the grid.
        /// </summary>
        private void Package_All_Click(object sender, RoutedEventArgs e)
        {
            this.AppPackageListVM.SetSelected(ComponentType.AppX | ComponentType.Desktop | ComponentType.System | ComponentType.Hidden, true);
            RefreshDataGrid(false);
        }

        private void Package_ResetAll_Click(object sender, RoutedEventArgs e)
        {
            this.AppPackageListVM.DeselectAll();
        }

        private void Package_SelectAllWindowsApps_Click(object sender, RoutedEventArgs e)
        {
            this.AppPackageListVM.SetSelected(ComponentType.AppX, true);
        }

        private void Package_SelectAllDesktopApps_Click(object sender, RoutedEventArgs e)
        {
            this.AppPackageListVM.SetSelected(ComponentType.Desktop, true);
        }

        private void Package_SelectAllHidden_Click(object sender, RoutedEventArgs e)
        {
            this.AppPackageListVM.SetSelected(ComponentType.Hidden, true);
        }

        /// <summary>
        /// Selects what the current filters show, as the batch bar's Select all does.
        /// </summary>
        private void Menu_Edit_SelectAll_Click(object sender, RoutedEventArgs e)
        {
            this.AppPackageListVM.SelectAllVisiblePackages();
        }

        /// <summary>
        /// Same action as Edit &gt; Select all.
        /// </summary>
        private void BatchSelectAll_Click(object sender, RoutedEventArgs e)
        {
            this.AppPackageListVM.SelectAllVisiblePackages();
        }

        // Opens the overflow menu directly below its button, the same way the regular menus do.
        private void BatchMore_Click(object sender, RoutedEventArgs e)
        {
            // A button without a context menu does nothing.
            if (BatchMoreButton.ContextMenu is not ContextMenu moreMenu)
            {
                return;
            }
            moreMenu.PlacementTarget = BatchMoreButton;
            moreMenu.Placement = PlacementMode.Bottom;
            moreMenu.IsOpen = true;
        }

        /// <summary>
        /// Selects the packages whose recommendation is removal.
        /// </summary>
        private void Menu_Edit_SelectRecommendedRemove_Click(object sender, RoutedEventArgs e)
        {
            this.AppPackageListVM.SetSelected(RecommendationType.Recommended_Removal, true);
        }

        private void Menu_Edit_SelectRecommendedOptional_Click(object sender, RoutedEventArgs e)
        {
            this.AppPackageListVM.SetSelected(RecommendationType.Optional, true);
        }

        #endregion

        /// <summary>
        /// Prompts for a restore point on its own, outside any action.
        /// </summary>
        private void Package_CreateSystemRestorePoint_Click(object sender, RoutedEventArgs e)
        {
            SystemRestorePoint.AskUserToCreateSystemRestorePoint(true);
        }

        /// <summary>
        /// Shows the start menu ads dialog modally over this window.
        /// </summary>
        private void Menu_Action_StartMenuAds_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new UI.Dialogs.StartMenuAdsDialog() { Owner = this };
            dialog.ShowDialog();
        }

        private void About_Button_Click(object sender, RoutedEventArgs e)
        {
            OpenAboutDialog();
        }

        private void Menu_Help_OnlineHelp_Click(object sender, RoutedEventArgs e)
        {
            ShowOnlineHelp();
        }

        private void Menu_Help_ExploreMoreProducts_Click(object sender, RoutedEventArgs e)
        {
            ShowProductCardsDialog(ProductCardsPresentation.TopLevelWindow);
        }

        /// <summary>
        /// Shutting down raises Window_Closing, which saves the settings.
        /// </summary>
        private void Exit_Button_Click(object sender, RoutedEventArgs e)
        {
            App.Current.Shutdown();
        }

        #region MenuActions
        /// <summary>
        /// The right-clicked row's item for a row context menu, null for the
        /// Actions menu (whose handler falls back to the grid selection instead).
        /// </summary>
        private static AppPackageVM ActionTargetFrom(object sender) =>
            (sender as FrameworkElement)?.DataContext as AppPackageVM;

        // A row menu sets SingleActionTarget to the right-clicked item; it is cleared
        // afterwards unless the started action is still running, in which case the
        // action clears it when it finishes.

        private void UninstallApps_Click(object sender, RoutedEventArgs e)
        {
            // The target is the right-clicked row's package, or null when the Actions menu was
            // used, and the action falls back to the checked selection.
            this.AppPackageListVM.SingleActionTarget = ActionTargetFrom(sender);
            try { UninstallApps(); }
            finally { ClearActionTargetUnlessRunning(); }
        }

        /// <summary>
        /// Same target handling as UninstallApps_Click.
        /// </summary>
        private void InstallApps_Click(object sender, RoutedEventArgs e)
        {
            this.AppPackageListVM.SingleActionTarget = ActionTargetFrom(sender);
            try { InstallApps(); }
            finally { ClearActionTargetUnlessRunning(); }
        }

        /// <summary>
        /// Without a usable winget feature the click does nothing.
        /// </summary>
        private void UpdateApps_Click(object sender, RoutedEventArgs e)
        {
            if (AppConfig.WingetFeatureUsable)
            {
                this.AppPackageListVM.SingleActionTarget = ActionTargetFrom(sender);
                try { UpdateAppsViaWinget(); }
                finally { ClearActionTargetUnlessRunning(); }
            }
        }

        /// <summary>
        /// A running worker still needs the target; FinishProgress clears it when the action ends.
        /// </summary>
        private void ClearActionTargetUnlessRunning()
        {
            if (Worker?.IsBusy != true)
            {
                this.AppPackageListVM.SingleActionTarget = null;
            }
        }

        /// <summary>
        /// Acts only on a row's package; from the Actions menu there is no target and nothing
        /// happens.
        /// </summary>
        private void ModifyApp_Click(object sender, RoutedEventArgs e)
        {
            var packageVM = ActionTargetFrom(sender);
            if (packageVM != null)
            {
                packageVM.Modify();
            }
        }
        #endregion

        #region MenuView

        /// <summary>
        /// The menu item's IsChecked is already the new value when Click fires.
        /// </summary>
        private void Menu_View_GroupByCategories_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi)
            {
                GroupByCategory = mi.IsChecked;
            }
        }

        /// <summary>
        /// Same background refresh as F5 and the install monitor.
        /// </summary>
        private void Menu_File_Refresh_Button_Click(object sender, RoutedEventArgs e)
        {
            RefreshMainWindow();
        }

        /// <summary>
        /// The setter saves and refreshes only when the value changes.
        /// </summary>
        private void Menu_View_AvailableForInstallApps_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi)
            {
                ShowAvailableAppsForInstall = mi.IsChecked;
            }
        }

        /// <summary>
        /// The menu item reads "show", so its check is the inverse of the filter setting.
        /// </summary>
        private void Menu_View_ShowMicrosoftApps_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi)
            {
                FilterMicrosoftApps = !mi.IsChecked;
            }
        }

        /// <summary>
        /// One menu item drives both the system and the framework settings.
        /// </summary>
        private void Menu_View_ShowSystemFrameworkApps_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi)
            {
                // Both settings are saved and the grid refreshed even if neither changed.
                AppConfig.UserSettings.ShowSystemApps = mi.IsChecked;
                AppConfig.UserSettings.ShowFrameworkApps = mi.IsChecked;
                AppConfig.Save();
                RefreshDataGrid(false);
            }
        }

        #endregion

        /// <summary>
        /// async void: every exception has to be caught here, because an uncaught one would end the
        /// process.
        /// </summary>
        private async void Menu_Help_CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The availability check is only half of the job: when an update exists this
            // hands it to the update flow, so "Check for Updates" ends with the tool
            // updated instead of with a promise.
            try
            {
                await CheckForUpdatedVersionAndReportAsync();
            }
            catch (Exception ex)
            {
                Log?.Error(ex, "Help > Check online for new version failed");
            }
        }

        /// <summary>
        /// Runs an update check and reports its outcome; without an update view model it opens the
        /// update check page instead.
        /// </summary>
        private async Task CheckForUpdatedVersionAndReportAsync()
        {
            // The view model comes from the update bar.
            var viewModel = UpdateBar.UpdateStatus.ViewModel;
            if (viewModel == null)
            {
                SharedGlobals.OpenCheckForUpdate();
                return;
            }

            // The "no update" message is suppressed here, since this method shows its own messages
            // below.
            await viewModel.CheckNowAsync(reportNoUpdate: false);

            var updater = viewModel.Updater;
            string product = SharedGlobals.ProductNameLong;
            Log?.Info("Help > Check online for new version: {0}", updater.State);
            // Only three states get a message; any other state ends silently.
            switch (updater.State)
            {
                case AppUpdateState.UpToDate:
                    MessageBoxEx.Show(
                        string.Format(CultureInfo.CurrentCulture, Properties.Resources.Menu_Help_CheckUpdate_UpToDate,
                            product, AppUpdateViewModel.FormatVersion(updater.InstalledVersion)),
                        product, MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                case AppUpdateState.UpdateAvailable:
                    // When the installation can replace itself, the update bar's own action runs
                    // the update.
                    if (updater.CanApplyAvailableUpdate)
                    {
                        await viewModel.ClickAsync();
                    }
                    else if (MessageBoxEx.Show(
                                 string.Format(CultureInfo.CurrentCulture, Shared.Lib.Products.Properties.Resources.ToolPrompt_Update,
                                     product, AppUpdateViewModel.FormatVersion(updater.AvailableVersion)),
                                 product, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // this installation cannot exchange itself: only opening the
                        // download page can update it
                        updater.OpenDownloadPage();
                    }
                    break;
                case AppUpdateState.UpdateFailed:
                    // Falls back to the generic failure text when the error has no description.
                    MessageBoxEx.Show(AppUpdateViewModel.DescribeError(updater.LastError)
                                      ?? Shared.Lib.Products.Properties.Resources.AppUpdate_Failed,
                        product, MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
            }
        }

        #endregion

        #region ToolButtons

        /// <summary>
        /// Shows properties for the row the button belongs to, or the grid selection.
        /// </summary>
        private void Toolbar_Properties_Click(object sender, RoutedEventArgs e)
        {
            // ShowProperties runs synchronously, so the target can be cleared right after it in
            // every case.
            this.AppPackageListVM.SingleActionTarget = ActionTargetFrom(sender);
            try { ShowProperties(); }
            finally { this.AppPackageListVM.SingleActionTarget = null; }
        }

        #endregion

        #region APIs

        /// <summary>
        /// Any selection change in the grid refreshes the menu states and the batch bar.
        /// </summary>
        private void AppPackageDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MenuUpdate();
            UpdateBatchBar();
        }

        /// <summary>
        /// Can be called from any thread; off the UI thread it reads the grid through
        /// Dispatcher.Invoke.
        /// </summary>
        internal DataGrid GetCurrentDataGrid()
        {
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(() => InstalledAppsDataGridControl?.DataGrid);
            }

            return InstalledAppsDataGridControl?.DataGrid;
        }

        /// <summary>
        /// Finds the package grid in a tab: content that is the grid control, then a grid control
        /// in a DockPanel (optionally inside a Border), then content that is a DataGrid; otherwise
        /// null.
        /// </summary>
        private static DataGrid FindDataGridInTab(TabItem tab)
        {
            if (tab == null)
            {
                return null;
            }

            if (tab.Content is AppPackageDataGridControl gridControl)
            {
                return gridControl.DataGrid;
            }

            // A Border is unwrapped once before the DockPanel is searched.
            object content = tab.Content;
            if (content is Border border)
            {
                content = border.Child;
            }
            if (content is DockPanel dockPanel)
            {
                foreach (var child in dockPanel.Children)
                {
                    if (child is AppPackageDataGridControl childGrid)
                    {
                        return childGrid.DataGrid;
                    }
                }
            }

            return tab.Content as DataGrid;
        }

        /// <summary>
        /// Opens the properties window for the row target or the grid's current item, or brings
        /// forward the one already open for that package.
        /// </summary>
        private void ShowProperties()
        {
            // Single action target first (a row menu's right-clicked item), then the grid selection.
            var item = AppPackageListVM.SingleActionTarget ?? GetSelectedItem;
            if (item != null)
            {
                // One window per package: opening it again must raise the existing
                // {Properties} window, not pile up duplicates.
                var existingDialog = FindOpenPropertiesDialog(item);
                // A minimized window is restored before it is activated.
                if (existingDialog != null)
                {
                    if (existingDialog.WindowState == WindowState.Minimized)
                    {
                        existingDialog.WindowState = WindowState.Normal;
                    }
                    existingDialog.Activate();
                    return;
                }
                // Each properties window is independent and non-modal.
                var propertiesDialog = new PropertiesDialog(item);
                propertiesDialog.Show();
            }
        }

        /// <summary>
        /// Finds an open properties window showing the same view model or the same underlying
        /// package model, so a view model rebuilt by a refresh still finds its window.
        /// </summary>
        private static PropertiesDialog FindOpenPropertiesDialog(AppPackageVM item)
        {
            foreach (Window window in System.Windows.Application.Current.Windows)
            {
                if (window is PropertiesDialog dialog
                    && dialog.DataContext is AppPackageVM dialogVM
                    && (ReferenceEquals(dialogVM, item)
                        || (dialogVM.AppPackageModel != null
                            && ReferenceEquals(dialogVM.AppPackageModel, item.AppPackageModel))))
                {
                    return dialog;
                }
            }
            return null;
        }

        /// <summary>
        /// Opens the package's install location in a folder window; without an argument the grid's
        /// current item is used, and nothing happens without a location.
        /// </summary>
        public void OpenFolder(AppPackageVM item = null)
        {
            if (item == null)
            {
                item = GetSelectedItem;
            }
            if (item != null)
            {
                // A package without an installed location opens nothing.
                var folder = item?.InstalledLocation;
                if (folder != null)
                {
                    BrowseFolder.Open(folder);
                }
            }
        }

        private void Menu_Action_Properties_Click(object sender, RoutedEventArgs e)
        {
            ShowProperties();
        }

        private void Menu_Action_CopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            CopyToClipboard();
        }

        private void Menu_Action_OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            OpenFolder();
        }

        /// <summary>
        /// Copies the grid's current item, if any.
        /// </summary>
        private void CopyToClipboard()
        {
            if (GetSelectedItem != null)
            {
                CopyToClipboard(GetSelectedItem);
            }
        }

        /// <summary>
        /// A double click opens properties and stops the event from reaching other handlers.
        /// </summary>
        private void AppPackageDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ShowProperties();
            e.Handled = true;
        }

        /// <summary>
        /// Temp-folder path for the text file opened in Notepad; example: "Foo" gives
        /// "Foo_AppInfo.txt", while an empty or blank name gives "AppInfo.txt".
        /// </summary>
        private static string ExportFileForNotepadPath(string appName)
        {
            var name = !String.IsNullOrEmpty(appName) && !String.IsNullOrWhiteSpace(appName) ? appName + "_" : String.Empty;
            return Path.Combine(Path.GetTempPath(), $"{name}AppInfo.txt");
        }

        /// <summary>
        /// Copies a package's information as aligned text to the clipboard and, when the user
        /// allows it, also writes it to a temp file shown in Notepad.
        /// </summary>
        public void CopyToClipboard(AppPackageVM itemVM)
        {
            Log?.Info("Copying to clipboard");

            if (itemVM != null)
            {
                List<AppPackageVM.Info> listInfo = itemVM.GetInfos();
                if (listInfo != null)
                {
                    // The longest label sets the padding: with "Name" (4) and "Version" (7), Name
                    // gets 3 spaces of padding.
                    int maxLabelLength = 0;
                    foreach (AppPackageVM.Info c in listInfo)
                    {
                        if (c.Label?.Length > maxLabelLength)
                        {
                            maxLabelLength = c.Label.Length;
                        }
                    }

                    var clipboardText = string.Empty;

                    foreach (AppPackageVM.Info ci in listInfo)
                    {
                        // An entry without a label becomes an empty line.
                        if (string.IsNullOrEmpty(ci.Label))
                        {
                            clipboardText += Environment.NewLine;
                        }
                        else
                        {
                            var text = ci.GetClipboardText(maxLabelLength - (ci.Label?.Length ?? 0));
                            if (!string.IsNullOrEmpty(text))
                            {
                                // Line breaks go only between entries, so the text has no leading
                                // break.
                                if (clipboardText.Length > 0)
                                {
                                    clipboardText += Environment.NewLine;
                                }
                                clipboardText += text;
                            }
                        }
                    }

                    try
                    {
                        MelsaRa.Shared.Lib.UI.Support.ClipboardEx.CopyTo(clipboardText, true);

                        // Without the Notepad option only a success message is shown.
                        if (!Configuration.UserSettings.AllowExportToNotepad)
                        {
                            MessageBoxEx.Show(Properties.Resources.Msg_Clipboard_CopySucceeded,
                                         Properties.Resources.Msg_Clipboard_CopySucceeded_Title,
                                         MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else if (MessageBoxEx.Show(Properties.Resources.Msg_Clipboard_CopySucceeded_LaunchNotepad,
                                               Properties.Resources.Msg_Clipboard_CopySucceeded_Title,
                                               MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.No)
                        {
                            // Ignore Non-Ansi characters
                            var clipboardFilename = PathEx.SanitizeFilename(itemVM.DisplayName ?? string.Empty, string.Empty);
                            // Any answer other than No leads here, and the display name is first
                            // reduced to a valid file name.
                            var fileToLaunchNotepad = ExportFileForNotepadPath(clipboardFilename);
                            // Spaces are removed from the file name only, not from the folder
                            // path.
                            fileToLaunchNotepad = Path.Combine(Path.GetDirectoryName(fileToLaunchNotepad), Path.GetFileName(fileToLaunchNotepad).Replace(" ", String.Empty));

                            MelsaRa.Shared.Lib.UI.Support.ClipboardEx.SendTextToNotepad(clipboardText, fileToLaunchNotepad, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Clipboard and Notepad failures are only logged.
                        Log?.Error("Error copying text to clipboard", ex);
                    }
                }
            }
        }
        #endregion


        #region Settings

        /// <summary>
        /// Shows the settings dialog, stores confirmed changes, then handles at most one follow-up:
        /// restart on a language change, else restart as administrator on a winget change, else a
        /// theme switch on a view mode change.
        /// </summary>
        public void OpenSettingsDialog()
        {
            var result = AppSettingsDialog.Show(this, AppConfig.UserSettings, CheckForUpdatedVersionAsync);
            if (result.Confirmed)
            {
                if (result.HaveSettingsChanged)
                {
                    // The dialog's settings are cloned, so the dialog keeps no reference to the
                    // live settings.
                    AppConfig.UserSettings = MelsaRa.Shared.Lib.Base.Settings.SettingsEx.Clone(result.NewUserSettings);
                    App.InitializeLogging();

                    if (!AppConfig.SaveUserSettings())
                    {
                        ((App)System.Windows.Application.Current).MessageBoxWriteINIFileError();
                    }
                }
                // A language change restarts the app and skips the other follow-ups.
                if (result.LanguageChanged)
                {
                    UICulture.SetCurrentCulture(AppConfig.ResolvedLanguageCulture, null, false);
                    MessageBoxEx.Show(Properties.Resources.Msg_AskToRestartApp,
                                 Properties.Resources.Msg_AskToRestartApp_Title,
                                 MessageBoxButton.OK, MessageBoxImage.Information);
                    ((App)System.Windows.Application.Current).RestartApp(true);
                }
                else if (result.WingetFeatureChanged)
                {
                    ((App)System.Windows.Application.Current).RestartAsAdmin();
                }
                else if (result.AppViewModeChanged)
                {
                    this.ToggleResourceSheme();
                }
            }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            OpenSettingsDialog();
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            OpenAboutDialog();
        }

        #endregion

        #region DetailsFilter

        private void Menu_View_SmartView_All_Click(object sender, RoutedEventArgs e)
        {
            NavigateToInstalled(SmartView.All);
        }

        private void Menu_View_SmartView_UpdatesAvailable_Click(object sender, RoutedEventArgs e)
        {
            NavigateToInstalled(SmartView.UpdatesAvailable);
        }

        private void Menu_View_SmartView_RecommendedRemoval_Click(object sender, RoutedEventArgs e)
        {
            NavigateToInstalled(SmartView.RecommendedRemoval);
        }

        private void Menu_View_SmartView_RecentlyInstalled_Click(object sender, RoutedEventArgs e)
        {
            NavigateToInstalled(SmartView.RecentlyInstalled);
        }

        private void Menu_View_SmartView_NewlyDiscovered_Click(object sender, RoutedEventArgs e)
        {
            NavigateToInstalled(SmartView.NewlyDiscovered);
        }

        private void Menu_View_SmartView_Orphaned_Click(object sender, RoutedEventArgs e)
        {
            NavigateToInstalled(SmartView.Orphaned);
        }

        private void Menu_View_SmartView_Defect_Click(object sender, RoutedEventArgs e)
        {
            NavigateToInstalled(SmartView.Defect);
        }
        #endregion

        #region ProductCards
        //
        // The product cards are shown once on the way out, and from the {Help}
        // menu's "Explore More Products" item.
        private void ShowProductCardsDialog(ProductCardsPresentation presentation)
        {
            // Set first, so Window_Closing does not show the cards again even if this dialog is
            // cancelled.
            _productCardsShownThisSession = true;
            bool modal = presentation == ProductCardsPresentation.Modal;

            var data = new ProductCardsControl.ProductCardsData("LORVAVIK".ToLowerInvariant());
            data.Presentation = presentation;
            data.Title = modal
                ? Shared.Lib.Products.Properties.Resources.ProductCards_Title
                : Shared.Lib.Products.Properties.Resources.ProductCards_Browse_Title;
            data.Text = modal
                ? Shared.Lib.Products.Properties.Resources.ProductCards_Description
                : Shared.Lib.Products.Properties.Resources.ProductCards_Browse_Description;
            // The entry for this application.
            data.AppEntry = ProductCatalog.AppBuster;
            data.IsNewsletterSubscribed = AppConfig.UserSettings.NewsletterSubscribed;
            data.OnNewsletterSubscribed = OnNewsletterSubscribed;
            data.Cards = ProductCardCatalog.Cards(ProductCatalog.ShutUp10, new ProductCatalogEntry[]
            {
                ProductCatalog.DiskImage,
                ProductCatalog.Defrag,
                ProductCatalog.SafeErase,
                ProductCatalog.DiskRecovery,
                ProductCatalog.Syspectr
            });

            var dialog = new ProductCardsDialog(data);
            // The choice is saved only when the dialog was confirmed, the option was offered, and
            // its value differs from the stored one.
            if (dialog.ShowDialog() == true && dialog.DoNotShowAgainOffered
                && AppConfig.UserSettings.DoNotShowProductCards != dialog.DoNotShowAgain)
            {
                AppConfig.UserSettings.DoNotShowProductCards = dialog.DoNotShowAgain;
                AppConfig.SaveUserSettings();
            }
        }

        // the newsletter subscription is persisted with the user settings
        private void OnNewsletterSubscribed()
        {
            // Set to true and saved at once, independent of the main settings save on close.
            AppConfig.UserSettings.NewsletterSubscribed = true;
            AppConfig.SaveUserSettings();
        }
        #endregion

        #region Sub-Menu-View
        /// <summary>
        /// Reads and writes the group-by-category setting; a new value is saved and the grid
        /// refreshed.
        /// </summary>
        private bool GroupByCategory
        {
            get { return AppConfig.UserSettings.GroupByCategory; }
            set
            {
                if (value != AppConfig.UserSettings.GroupByCategory)
                {
                    AppConfig.UserSettings.GroupByCategory = value;
                    AppConfig.Save();
                    RefreshDataGrid(false);
                }
            }
        }

        /// <summary>
        /// Same pattern for the recommendation filter: save and refresh only on a new value.
        /// </summary>
        private bool ShowOnlyAppsWithRecommendation
        {
            get { return AppConfig.UserSettings.ShowOnlyAppsWithRecommendation; }
            set
            {
                if (value != AppConfig.UserSettings.ShowOnlyAppsWithRecommendation)
                {
                    AppConfig.UserSettings.ShowOnlyAppsWithRecommendation = value;
                    AppConfig.Save();
                    RefreshDataGrid(false);
                }
            }
        }

        private bool ShowOrphanedApps
        {
            get { return AppConfig.UserSettings.ShowOrphanedApps; }
            set
            {
                if (value != AppConfig.UserSettings.ShowOrphanedApps)
                {
                    AppConfig.UserSettings.ShowOrphanedApps = value;
                    AppConfig.Save();
                    RefreshDataGrid(false);
                }
            }
        }

        private bool ShowOrphanedDesktopApps
        {
            get { return AppConfig.UserSettings.ShowOrphanedDesktopApps; }
            set
            {
                if (value != AppConfig.UserSettings.ShowOrphanedDesktopApps)
                {
                    AppConfig.UserSettings.ShowOrphanedDesktopApps = value;
                    AppConfig.Save();
                    RefreshDataGrid(false);
                }
            }
        }

        private bool ShowAvailableAppsForInstall
        {
            get { return AppConfig.UserSettings.ShowAvailableAppsForInstall; }
            set
            {
                if (value != AppConfig.UserSettings.ShowAvailableAppsForInstall)
                {
                    AppConfig.UserSettings.ShowAvailableAppsForInstall = value;
                    AppConfig.Save();
                    RefreshDataGrid(false);
                }
            }
        }

        /// <summary>
        /// Same pattern; HiddenAppsShowAll_Click and the Show Microsoft apps menu item go through
        /// this setter.
        /// </summary>
        private bool FilterMicrosoftApps
        {
            get { return AppConfig.UserSettings.FilterMicrosoftApps; }
            set
            {
                if (value != AppConfig.UserSettings.FilterMicrosoftApps)
                {
                    AppConfig.UserSettings.FilterMicrosoftApps = value;
                    AppConfig.Save();
                    RefreshDataGrid(false);
                }
            }
        }
        #endregion

        #region ToggleColorTheme
        //
        // ResDictSwitch saves the old xaml resources and
        // activates the new xaml resource theme.
        // Through this anything can access the colors.
        public void ToggleResourceSheme()
        {
            // The theme switch and the icon refresh each have their own try, so a failed theme
            // switch still refreshes the icons.
            try
            {
                // Created on the first call with this window and the managed dictionary paths.
                ResDictSwitch ??= new ResDictSwitch(this, StyleDictionaries);
                ResDictSwitch.ToggleResourceSheme(AppViewMode);
            }
            catch
            {
                // Silently ignore as it's only a cosmetic change
            }

            try
            {
                // Icons depend on the theme; ToList iterates a snapshot of the collection.
                foreach (var item in AppPackageListVM.ToList())
                {
                    item.RefreshIconSource();
                }
            }
            catch
            {
                // Silently ignore as it's only a cosmetic change
            }
        }

        // Effective app-view mode as resolved by the configuration.
        public static SettingsBase.AppViewModeEnum AppViewMode =>
            AppConfig.ResolvedAppViewMode;

        // True while a dark surface is on screen, so fixed tint layers can tell their inks apart -
        // high contrast carries the user's own scheme, which the app views otherwise do not follow.
        public static bool IsDarkSurface
        {
            // High contrast takes precedence over the app view mode.
            get
            {
                // In high contrast only the white schemes count as light surfaces.
                if (HighContrast.IsHighContrast)
                {
                    return !HighContrast.IsModeWhite;
                }
                // The follow-system modes read the system dark mode, the inverted one reversing
                // it; every other mode counts as light.
                return AppViewMode switch
                {
                    SettingsBase.AppViewModeEnum.Dark => true,
                    SettingsBase.AppViewModeEnum.HighContrastBlack => true,
                    SettingsBase.AppViewModeEnum.FollowSystem => ResDictSwitch.IsDarkModeOnSystemEnabled,
                    SettingsBase.AppViewModeEnum.FollowSystemInverted => !ResDictSwitch.IsDarkModeOnSystemEnabled,
                    _ => false
                };
            }
        }


        #endregion
        #region Update

        /// <summary>
        /// Supplied by AttachUpdater; null until then, and the About dialog and support text check
        /// for that.
        /// </summary>
        private MelsaRa.Shared.Lib.Install.AppUpdater _updater;
        /// <summary>
        /// Set when the update bar asks to exit, so Window_Closing skips the product cards.
        /// </summary>
        private bool _closingForUpdate = false;

        /// <summary>
        /// Connects the update bar to the updater.
        /// </summary>
        public void AttachUpdater(MelsaRa.Shared.Lib.Install.AppUpdater updater)
        {
            _updater = updater;

            UpdateBar.ProductName = () => SharedGlobals.ProductNameLong;
            // Installing is allowed only while no install, uninstall or update is running.
            UpdateBar.CanInstallNow = () => Worker?.IsBusy != true;
            UpdateBar.ExitRequested += UpdateStatus_ExitRequested;
            UpdateBar.Updater = updater;
        }

        /// <summary>
        /// The update bar asks the app to exit so the update can be installed.
        /// </summary>
        private void UpdateStatus_ExitRequested(object sender, EventArgs e)
        {
            _closingForUpdate = true;
            App.Current.Shutdown();
        }

        /// <summary>
        /// Discards the task, for the About dialog's synchronous callback.
        /// </summary>
        private void CheckForUpdatedVersion()
        {
            _ = CheckForUpdatedVersionAsync();
        }

        /// <summary>
        /// Checks through the update bar's view model, or opens the update check page when there is
        /// none.
        /// </summary>
        private Task CheckForUpdatedVersionAsync()
        {
            var viewModel = UpdateBar.UpdateStatus.ViewModel;
            if (viewModel != null)
            {
                return viewModel.CheckNowAsync();
            }
            SharedGlobals.OpenCheckForUpdate();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Maps the updater's last outcome to the About dialog's status; no updater or any other
        /// outcome gives Unknown.
        /// </summary>
        private AboutDialog.Parameters.UpdateStatusEnum GetUpdateStatusForAbout()
        {
            return _updater?.LastOutcome switch
            {
                MelsaRa.Shared.Lib.Install.AppUpdateOutcome.UpdateAvailable => AboutDialog.Parameters.UpdateStatusEnum.NewVersionAvailable,
                MelsaRa.Shared.Lib.Install.AppUpdateOutcome.UpdateFailed => AboutDialog.Parameters.UpdateStatusEnum.UpdateCheckFailed,
                MelsaRa.Shared.Lib.Install.AppUpdateOutcome.Updated => AboutDialog.Parameters.UpdateStatusEnum.UpdateSucceeded,
                MelsaRa.Shared.Lib.Install.AppUpdateOutcome.UpToDate => AboutDialog.Parameters.UpdateStatusEnum.UpToDate,
                _ => AboutDialog.Parameters.UpdateStatusEnum.Unknown
            };
        }

        #endregion

        #region ViewMode (cards / list / details)

        /// <summary>
        /// Set while SetAppListViewMode writes the combobox, so its SelectionChanged handler does
        /// not save and apply the mode again.
        /// </summary>
        private bool _syncingViewModeComboBox = false;   // suppresses SelectionChanged while the window syncs from config

        /// <summary>
        /// One entry of the view mode combobox: mode, label and icon template; ToString returns the
        /// label.
        /// </summary>
        private sealed record ViewModeOption(AppListViewMode Mode, string Label, DataTemplate Icon)
        {
            public override string ToString() => Label;
        }

        /// <summary>
        /// Fills the view mode combobox; an icon resource that cannot be found leaves that entry
        /// without an icon.
        /// </summary>
        private void Init_ViewMode()
        {
            ViewModeComboBox.ItemsSource = new[]
            {
                new ViewModeOption(AppListViewMode.Card, Properties.Resources.MainWindow_ViewMode_Cards, TryFindResource("ViewTilesPath") as DataTemplate),
                new ViewModeOption(AppListViewMode.List, Properties.Resources.MainWindow_ViewMode_List, TryFindResource("ViewListPath") as DataTemplate),
                new ViewModeOption(AppListViewMode.Details, Properties.Resources.MainWindow_ViewMode_Details, TryFindResource("ViewDetailsPath") as DataTemplate),
            };

            // persist: false, since the mode came from the saved settings.
            SetAppListViewMode(AppConfig.UserSettings.AppListViewMode, persist: false);
        }

        /// <summary>
        /// Stores the mode, syncs the combobox and applies the mode to the grid, columns and sort
        /// controls.
        /// </summary>
        private void SetAppListViewMode(AppListViewMode mode, bool persist)
        {
            // The settings file is written only when persist is requested and the mode actually
            // changed.
            bool changed = AppConfig.UserSettings.AppListViewMode != mode;
            AppConfig.UserSettings.AppListViewMode = mode;
            if (persist && changed)
            {
                AppConfig.Save();
            }

            _syncingViewModeComboBox = true;
            try
            {
                ViewModeComboBox.SelectedItem = ViewModeComboBox.Items.OfType<ViewModeOption>().FirstOrDefault(o => o.Mode == mode);
            }
            finally
            {
                _syncingViewModeComboBox = false;
            }

            // Column visibility depends on the mode, so it is applied after the grid control
            // switches.
            InstalledAppsDataGridControl.ViewMode = mode;
            ApplyColumnVisibility();
            UpdateSortControlsVisibility();
            // Only Details mode can show a hidden sort column.
            if (mode == AppListViewMode.Details)
            {
                EnsureSortedColumnVisible();
            }
        }

        /// <summary>
        /// Applies and saves the mode the user picked in the combobox.
        /// </summary>
        private void ViewModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingViewModeComboBox || ViewModeComboBox.SelectedItem is not ViewModeOption option)
            {
                return;
            }

            SetAppListViewMode(option.Mode, persist: true);
        }

        #endregion

        #region HelpHandling

        /// <summary>
        /// Win32 imports from user32 for posting and registering window messages.
        /// </summary>
        internal class NativeMethods
        {
            public const int HWND_BROADCAST = 0xffff;
            [DllImport("user32")]
            public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);
            [DllImport("user32", CharSet = CharSet.Unicode)]
            public static extern int RegisterWindowMessage(string message);
        }

        /// <summary>
        /// -1 means not registered yet; HelpInitialize registers the message once per process.
        /// </summary>
        private static int WindowsMessageShowHelp = -1;

        /// <summary>
        /// Registers the help message, routes help requests to ShowOnlineHelp and hooks this
        /// window's message loop.
        /// </summary>
        private void HelpInitialize()
        {
            if (WindowsMessageShowHelp == -1)
            {
                WindowsMessageShowHelp = NativeMethods.RegisterWindowMessage("WM_SHOWHELP");
            }
            // The hook needs the window's HwndSource, which exists only after the source is
            // initialized, so this is called from OnSourceInitialized.
            HelpProviderBase.ShowOnlineHelpCallback = ShowOnlineHelp;
            (PresentationSource.FromVisual(this) as HwndSource)?.AddHook(ShowHelp_WindowProc);
        }

        /// <summary>
        /// Opens online help for an id; a negative id (the default) opens the general help page.
        /// </summary>
        public static void ShowOnlineHelp(int helpID = -1)
        {
            if (helpID < 0)
            {
                helpID = SharedGlobals.HelpID_Help;
            }
            GoID.OpenHelpID(helpID, null);
        }

        /// <summary>
        /// Opens help for the registered help message and for F1 key-down messages, and marks those
        /// messages handled.
        /// </summary>
        private static IntPtr ShowHelp_WindowProc(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            if (msg == WindowsMessageShowHelp || (msg == 0x0100 /*WM_KEYDOWN*/ && wparam.ToInt32() == 0x70 /*VK_F1*/))
            {
                HelpProviderBase.ShowOnlineHelpWnd(hwnd);
                handled = true;
            }
            // Returns zero for every message; handled decides whether other hooks still see it.
            return IntPtr.Zero;
        }
        #endregion

        /// <summary>
        /// Runs once the window has a native handle: maximize handling, single instance, snap
        /// layout, the Ctrl+F hook, saved placement and help.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            this.InitMaximizeWindow();
            this.InitSingleInstance();
            this.InitSnapLayout();

            // The filter control lives in the window template, which is available at this point.
            FilterControlOverview.HookCtrlF(this);
            if (!String.IsNullOrEmpty(AppConfig.UserSettings.WindowPosition))
            {
                MainWindowEx.SetPlacement(this, AppConfig.UserSettings.WindowPosition, false);
            }
            // Needs the window handle created above to hook the message loop.
            HelpInitialize();
        }

    }
}
