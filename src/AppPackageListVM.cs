/*
 * Holds one row view model per scanned app package, backing the main grid, and drives filtering,
 * selection and the background uninstall, install and winget-update batches over those rows. Rows
 * come in by three routes, and all three share _hydratedPackages as the record of which package
 * models already have a row: streaming snapshots during a scan (BeginStreamingScan, then
 * MergeSnapshot), a full Init with a fresh list, or ReconcileWith after a rescan. Filtering writes
 * each row's IsHidden from the user settings, the current tab (ShowItems), the search text and the
 * changed-only switch. Selection is never stored here; every selection read or write goes to the
 * active tab's DataGrid.SelectedItems on its dispatcher thread. The batch methods run on a
 * BackgroundWorker, report each step through ReportProgress Status objects, and wait on the main
 * window's PauseEvent between packages.
 */
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.LibEngine.Support.FileOps;
using MelsaRa.AppBuster.LibEngine.Winget;
using MelsaRa.AppBuster.WinApp.Configuration;
using static MelsaRa.AppBuster.WinApp.Dialogs.ActionDialog;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using static MelsaRa.AppBuster.WinApp.Dialogs.ActionDialog.Status;

namespace MelsaRa.AppBuster.WinApp;

public class AppPackageListVM : ObservableCollection<AppPackageVM>
{
    /// <summary>
    /// Search text, always stored lowercased by SetFilter; an empty value turns search filtering
    /// off in both FilterItem and IsAccepted.
    /// </summary>
    private string Filter = string.Empty;
    /// <summary>
    /// Package models that already have a row. It compares by reference, so two distinct model
    /// objects that look equal still get one row each. MergeSnapshot and Init add to it, Init
    /// removes dropped models, and ReconcileWith and BeginStreamingScan rebuild or clear it, so it
    /// must change whenever rows are added or removed.
    /// </summary>
    private readonly HashSet<AppPackage> _hydratedPackages = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// The grid passed to <see cref="InitMain"/>. Used only as a fallback — the live grid is
    /// resolved per call via <see cref="ActiveDataGrid"/>.
    /// </summary>
    private DataGrid PrimaryDataGrid;

    /// <summary>The DataGrid of whichever tab is active right now. Must be read on the UI thread.</summary>
    private DataGrid ActiveDataGrid =>
        MainWindow.Instance?.GetCurrentDataGrid() ?? PrimaryDataGrid;

    /// <summary>
    /// Runs <paramref name="action"/> against the active DataGrid on the UI thread; returns
    /// <paramref name="fallback"/> when there is no grid.
    /// </summary>
    private T InvokeOnGrid<T>(Func<DataGrid, T> action, T fallback = default)
    {
        // The grid is resolved once and then captured, so the action runs against the same grid
        // even if the active tab changes before the dispatcher gets to it.
        DataGrid grid = ActiveDataGrid;
        if (grid == null)
            return fallback;

        // Run inline when already on the grid's dispatcher thread; otherwise Invoke blocks the
        // calling worker thread until the action has run on the UI thread and hands its result
        // back.
        return grid.Dispatcher.CheckAccess()
            ? action(grid)
            : grid.Dispatcher.Invoke(() => action(grid));
    }

    /// <summary>
    /// Void twin of the generic overload, with the same single grid lookup and the same thread
    /// switching; it does nothing when no grid exists.
    /// </summary>
    private void InvokeOnGrid(Action<DataGrid> action)
    {
        DataGrid grid = ActiveDataGrid;
        if (grid == null)
            return;

        if (grid.Dispatcher.CheckAccess())
        {
            action(grid);
            return;
        }

        grid.Dispatcher.Invoke(() => action(grid));
    }

    #region AppPackageViewModel Methods
    #region Member Variables
    private bool _ShowOnlyChangedItems = false;
    private ShowItemsType _ShowItems = ShowItemsType.All;
    #endregion

    #region Properties
    /// <summary>
    /// A real change re-runs the whole filter and, because RefreshDataGrid is called without
    /// keepSelection, also clears the grid selection. Assigning the current value does nothing.
    /// </summary>
    public bool ShowOnlyChangedItems
    {
        get { return _ShowOnlyChangedItems; }
        set
        {
            if (_ShowOnlyChangedItems != value)
            {
                _ShowOnlyChangedItems = value;
                RefreshDataGrid();
            }
        }
    }
    #endregion
    #region Public Methods
    /// <summary>
    /// All setup runs synchronously on the main window's dispatcher. When MainWindow.Instance is
    /// null, nothing happens at all, not even the assignment of PrimaryDataGrid.
    /// </summary>
    public void InitMain(AppPackageList appPackageList, DataGrid primaryDataGrid = null)
    {
        MainWindow.Instance?.Dispatcher.Invoke(() =>
        {
            PrimaryDataGrid = primaryDataGrid;
            _Init(appPackageList);
        });
    }

    /// <summary>
    /// Order matters here: the rows must exist (Init) before the filter can set their visibility,
    /// and the sort is applied last, on the filtered rows.
    /// </summary>
    private void _Init(AppPackageList appPackageList)
    {
        Init(appPackageList);
        RefreshDataGrid();

        // A sort is applied only when the active grid is a SortKeepingDataGrid; a plain DataGrid
        // keeps whatever order it has.
        if (ActiveDataGrid is SortKeepingDataGrid dataGrid)
            dataGrid.Sort(0, ListSortDirection.Ascending, -1, ListSortDirection.Ascending);
    }

    #endregion

    #region Internal Properties
    /// <summary>
    /// The selection is copied into a list inside the dispatcher call, so callers never enumerate
    /// SelectedItems off the UI thread. Each read makes a new dispatcher round trip, so
    /// CountSelected and the other counts always reflect the live selection.
    /// </summary>
    private IEnumerable<AppPackageVM> SelectedPackages => InvokeOnGrid(g => g.SelectedItems.OfType<AppPackageVM>().ToList(), Enumerable.Empty<AppPackageVM>());

    private IEnumerable<AppPackageVM> AllSelectedItems => InvokeOnGrid(g => g.SelectedItems.OfType<AppPackageVM>().ToList(), Enumerable.Empty<AppPackageVM>());

    /// <summary>
    /// Visibility is whatever IsHidden the last FilterItem pass wrote; nothing is recomputed here.
    /// </summary>
    private IEnumerable<AppPackageVM> VisiblePackages => this.Where(p => !p.IsHidden);

    /// <summary>
    /// The selectable set is the visible rows whose IsNotUninstallable is true. Selected,
    /// SetSelected, GetSelected and GetNotUninstallable all work over this set.
    /// </summary>
    private IEnumerable<AppPackageVM> SelectablePackages => VisiblePackages.Where(p => p.IsNotUninstallable);

    public List<AppPackageVM> SelectedPackagesList => SelectedPackages.ToList();

    /// <summary>
    /// A null IsInstalledForCurrentUser counts as not installed, through GetValueOrDefault.
    /// </summary>
    public int CountInstalledForCurrentUser => VisiblePackages.Count(p => p.IsInstalledForCurrentUser.GetValueOrDefault());

    public int CountSelected => SelectedPackages.Count();

    public int CountSelectedForInstall => SelectedPackages.Count(p => p.CanBeInstalled);

    private int CountSelectedAndInstalled => SelectedPackages.Count(p => p.IsInstalledForCurrentUser.GetValueOrDefault());

    private int CountSelectedAndNotInstalled => SelectedPackages.Count(p => p.CanBeInstalled);

    public int CountAvailableForInstall => VisiblePackages.Count(p => p.IsAvailableForInstall);

    public int CountCannotBeUninstalled => VisiblePackages.Count(p => p.IsUninstallable);

    /// <summary>
    /// Counts packages the CURRENT TAB would show but that the user's global view filters
    /// (Microsoft-apps filter, recommendation filter) currently hide. Used to tell the user
    /// "n hidden by filter" so the empty list isn't locked away from them.
    ///
    /// The per-type tab flags and the desktop/store split always count — those are the tabs'
    /// own reason to exist.
    /// </summary>
    public int CountHiddenByViewFilters(Func<AppPackageVM, bool> inView, bool countRecommendationFilter)
    {
        // Each item is tested twice through the side-effect-free IsAccepted: once with every
        // active filter, and once with the Microsoft filter off and the recommendation filter off
        // only when countRecommendationFilter allows it. An item counts when the second test shows
        // it and the first hides it.
        bool msFilterActive = AppConfig.UserSettings.FilterMicrosoftApps;
        bool recoFilterActive = AppConfig.UserSettings.ShowOnlyAppsWithRecommendation && countRecommendationFilter;
        // With neither global filter active, both tests would give the same answer for every item,
        // so the loop is skipped.
        if (!msFilterActive && !recoFilterActive) return 0;

        int count = 0;
        foreach (AppPackageVM item in this)
        {
            // A null inView counts every row in the collection instead of only those of one tab.
            if (inView != null && !inView(item))
                continue;

            bool full = IsAccepted(item, AppConfig.UserSettings.FilterMicrosoftApps, AppConfig.UserSettings.ShowOnlyAppsWithRecommendation);
            // Trace with ShowOnlyAppsWithRecommendation on: if countRecommendationFilter is true,
            // recoFilterActive is true and the second argument becomes false, so the
            // recommendation filter is lifted and its victims are counted. If it is false, the
            // second argument stays true, the filter applies in both tests, and those items never
            // count.
            bool withoutGlobalViewFilters = IsAccepted(item, false, !recoFilterActive && AppConfig.UserSettings.ShowOnlyAppsWithRecommendation);

            if (withoutGlobalViewFilters && !full)
                count++;
        }
        return count;
    }

    public bool IsUninstallForSelectedAppsPossible => CountSelected > 0;

    /// <summary>
    /// Installing needs at least one selected row, administrator rights, and at least one selected
    /// row with CanBeInstalled. CountSelected is checked first, so an empty selection returns false
    /// without reading the role.
    /// </summary>
    public bool IsInstallForSelectedAppsPossible
    {
        get
        {
            if (CountSelected == 0) return false;

            // installing needs administrator rights
            return UserRole.IsAdministrator && CountSelectedAndNotInstalled > 0;
        }
    }

    /// <summary>
    /// Reads the tri-state Selected value; writing null is treated as false, which deselects every
    /// selectable row.
    /// </summary>
    public bool? AllSelected
    {
        get { return this.Selected; }
        set { this.SetSelected(ComponentType.All, value ?? false); }
    }

    /// <summary>
    /// When set, Uninstall/Install act on exactly this one package instead of the DataGrid's
    /// current selection. Used by the per-row right-click context menu — lifting the row's
    /// package here makes the action independent of selection state, even if the user
    /// right-clicked a row that isn't selected.
    /// </summary>
    public AppPackageVM SingleActionTarget { get; set; }

    /// <summary>
    /// The right-click target bypasses every filter below, including the IsNotUninstallable test
    /// and the ordering. It is returned as a one-element list even if that row is hidden or
    /// unselected.
    /// </summary>
    public List<AppPackageVM> SelectedPackagesForUninstall
    {
        get
        {
            if (SingleActionTarget != null)
                return [SingleActionTarget];

            // Rows are ordered by ascending SortPriority, and the uninstall loop processes them in
            // that order.
            return this.SelectedPackages
                .Where(p => p.IsNotUninstallable)
                .OrderBy(p => p.SortPriority)
                .ToList();
        }
    }

    public List<AppPackageVM> SelectedPackagesForInstall
    {
        get
        {
            if (SingleActionTarget != null)
                return [SingleActionTarget];

            // Unlike the uninstall list, this one keeps the grid's selection order, apart from the
            // right-click target above.
            return this.SelectedPackages.Where(p => p.CanBeInstalled).ToList();
        }
    }
    #endregion

    #region Public Methods
    /// <summary>
    /// Unless keepSelection is set, the selection is cleared first so that no now-hidden row stays
    /// selected. After that the filter runs over every row and the main window's stats are updated.
    /// </summary>
    public void RefreshDataGrid(bool keepSelection = false)
    {
        if (!keepSelection)
            InvokeOnGrid(g => g.SelectedIndex = -1);

        RefreshFilter();
        UpdateStats();
    }

    /// <summary>
    /// Only asks each row to raise its app-info change notification; the filter and selection are
    /// left as they are.
    /// </summary>
    public void RefreshAppInfoPresentation()
    {
        foreach (var appPackageVM in this)
        {
            appPackageVM.RaiseAppInfoChanged();
        }
    }

    public void UpdateStats()
    {
        MainWindow.Instance?.UpdateStats();
    }

    /// <summary>
    /// Decides one row's visibility and writes it to IsHidden; every path ends in the final block,
    /// which sets IsHidden from isAccepted. A null item is simply left untouched.
    /// </summary>
    private void FilterItem(AppPackageVM item)
    {
        bool isAccepted = true;

        if (item != null)
        {
            // Visibility is reset before every decision, so an earlier pass's IsHidden can never
            // carry over.
            item.IsHidden = false;

            // The Microsoft filter wins over the recommendation filter and over every tab rule; an
            // item hidden here skips the tab chain entirely.
            if (AppConfig.UserSettings.FilterMicrosoftApps && item.IsMicrosoftApp)
            {
                item.IsHidden = true;
                isAccepted = false;
            }
            else if (AppConfig.UserSettings.ShowOnlyAppsWithRecommendation && item.HasNoRecommendation)
            {
                item.IsHidden = true;
                isAccepted = false;
            }
            else if (ShowItems == ShowItemsType.All)
            {
                // On the All tab the first matching flag decides, in this order. For example, an
                // item flagged both StoreApp and SystemApp is governed by ShowDesktopApps alone. A
                // WindowsApp, SystemApp or FmkApp item that IsAvailableForInstall is governed by
                // ShowAvailableAppsForInstall instead of its own category setting.
                if (item.ComponentType.HasFlag(ComponentType.StoreApp))
                    isAccepted = AppConfig.UserSettings.ShowDesktopApps;

                else if (item.ComponentType.HasFlag(ComponentType.WindowsApp))
                    isAccepted = item.IsAvailableForInstall ? AppConfig.UserSettings.ShowAvailableAppsForInstall : AppConfig.UserSettings.ShowWindowsApps;

                else if (item.ComponentType.HasFlag(ComponentType.UpdateOrHotfix))
                    isAccepted = AppConfig.UserSettings.ShowHiddenApps;

                else if (item.ComponentType.HasFlag(ComponentType.SystemApp))
                    isAccepted = item.IsAvailableForInstall ? AppConfig.UserSettings.ShowAvailableAppsForInstall : AppConfig.UserSettings.ShowSystemApps;

                else if (item.ComponentType.HasFlag(ComponentType.FmkApp))
                    isAccepted = item.IsAvailableForInstall ? AppConfig.UserSettings.ShowAvailableAppsForInstall : AppConfig.UserSettings.ShowFrameworkApps;

                else if (item.ComponentType.HasFlag(ComponentType.OrphanedApp))
                    isAccepted = AppConfig.UserSettings.ShowOrphanedApps;

                else if (item.ComponentType.HasFlag(ComponentType.OrphanedDesktopApp))
                    isAccepted = AppConfig.UserSettings.ShowOrphanedDesktopApps;

                else if (item.ComponentType.HasFlag(ComponentType.StagedRemnantApp))
                    isAccepted = AppConfig.UserSettings.ShowStagedRemnants;

                else if (item.ComponentType.HasFlag(ComponentType.DefectApp))
                    isAccepted = true;

                else
                    isAccepted = true;
            }
            else if (ShowItems == ShowItemsType.Desktop && item.ComponentType.HasFlag(ComponentType.StoreApp))
                isAccepted = AppConfig.UserSettings.ShowDesktopApps;

            else if (ShowItems == ShowItemsType.Windows && (item.ComponentType.HasFlag(ComponentType.WindowsApp) || item.ComponentType.HasFlag(ComponentType.UpdateOrHotfix)))
                isAccepted = AppConfig.UserSettings.ShowWindowsApps;

            else if (ShowItems == ShowItemsType.Framework && item.ComponentType.HasFlag(ComponentType.FmkApp))
                isAccepted = AppConfig.UserSettings.ShowSystemApps;

            else if (ShowItems == ShowItemsType.System && item.IsSystemApp)
                isAccepted = AppConfig.UserSettings.ShowSystemApps;

            else
                isAccepted = false;

            // Search only narrows items that passed the earlier rules; it can never bring back one
            // that was rejected. Both DisplayName and Description are lowercased and searched for
            // the lowered Filter.
            if (isAccepted && !string.IsNullOrEmpty(Filter))
            {
                // A row with a null DisplayName is exempt from the search and keeps its earlier
                // decision. A row that matches has SearchText set to the filter text.
                if (item.DisplayName != null)
                {
                    if (item.DisplayName.ToLower().IndexOf(Filter) >= 0 || item.Description.ToLower().IndexOf(Filter) >= 0)
                    {
                        item.SearchText = Filter;
                        isAccepted = true;
                    }
                    else
                        isAccepted = false;
                }
            }

            // The changed-only switch overrides everything above. A new or changed row is shown
            // even if the Microsoft filter, the tab or the search rejected it, and any unchanged
            // row is hidden.
            if (this.ShowOnlyChangedItems)
                isAccepted = item.IsNewOrChanged;
        }
        else
            isAccepted = false;

        // Because of this last step, UpdateOrHotfix rows end up visible on every tab and under
        // every filter; IsAccepted mirrors this with its early return.
        if (item != null)
        {
            // these rows stay visible regardless of filters
            if (item.ComponentType.HasFlag(ComponentType.UpdateOrHotfix))
                item.IsHidden = false;
            else
                item.IsHidden = !isAccepted;
        }
    }

    /// <summary>
    /// Evaluates one item through the full filter chain WITHOUT mutating its <c>IsHidden</c>.
    /// Powers the "hidden by filter" count — its baseline must be a side-effect-free read, or the
    /// count would corrupt the very state it measures.
    /// </summary>
    private bool IsAccepted(AppPackageVM item, bool applyMsFilter, bool applyRecommendationFilter)
    {
        // Returns the same decision as FilterItem without writing IsHidden or SearchText, so
        // CountHiddenByViewFilters can probe rows repeatedly without changing what the grid shows.
        if (item == null)
            return false;

        // always counts as shown — see FilterItem
        if (item.ComponentType.HasFlag(ComponentType.UpdateOrHotfix))
            return true;

        bool accepted;

        // Each global filter applies only when both the caller's flag and the user setting are on.
        // Passing false therefore lifts that filter for this one evaluation without touching the
        // settings.
        if (applyMsFilter && AppConfig.UserSettings.FilterMicrosoftApps && item.IsMicrosoftApp)
            accepted = false;

        else if (applyRecommendationFilter && AppConfig.UserSettings.ShowOnlyAppsWithRecommendation && item.HasNoRecommendation)
            accepted = false;

        else if (ShowItems == ShowItemsType.All)
        {
            if (item.ComponentType.HasFlag(ComponentType.StoreApp))
                accepted = AppConfig.UserSettings.ShowDesktopApps;

            else if (item.ComponentType.HasFlag(ComponentType.WindowsApp))
                accepted = item.IsAvailableForInstall ? AppConfig.UserSettings.ShowAvailableAppsForInstall : AppConfig.UserSettings.ShowWindowsApps;

            else if (item.ComponentType.HasFlag(ComponentType.UpdateOrHotfix))
                accepted = AppConfig.UserSettings.ShowHiddenApps;

            else if (item.ComponentType.HasFlag(ComponentType.SystemApp))
                accepted = item.IsAvailableForInstall ? AppConfig.UserSettings.ShowAvailableAppsForInstall : AppConfig.UserSettings.ShowSystemApps;

            else if (item.ComponentType.HasFlag(ComponentType.FmkApp))
                accepted = item.IsAvailableForInstall ? AppConfig.UserSettings.ShowAvailableAppsForInstall : AppConfig.UserSettings.ShowFrameworkApps;

            else if (item.ComponentType.HasFlag(ComponentType.OrphanedApp))
                accepted = AppConfig.UserSettings.ShowOrphanedApps;

            else if (item.ComponentType.HasFlag(ComponentType.OrphanedDesktopApp))
                accepted = AppConfig.UserSettings.ShowOrphanedDesktopApps;

            else if (item.ComponentType.HasFlag(ComponentType.StagedRemnantApp))
                accepted = AppConfig.UserSettings.ShowStagedRemnants;

            else if (item.ComponentType.HasFlag(ComponentType.DefectApp))
                accepted = true;

            else
                accepted = true;
        }
        else if (ShowItems == ShowItemsType.Desktop && item.ComponentType.HasFlag(ComponentType.StoreApp))
            accepted = AppConfig.UserSettings.ShowDesktopApps;

        else if (ShowItems == ShowItemsType.Windows && (item.ComponentType.HasFlag(ComponentType.WindowsApp) || item.ComponentType.HasFlag(ComponentType.UpdateOrHotfix)))
            accepted = AppConfig.UserSettings.ShowWindowsApps;

        else if (ShowItems == ShowItemsType.Framework && item.ComponentType.HasFlag(ComponentType.FmkApp))
            accepted = AppConfig.UserSettings.ShowSystemApps;

        else if (ShowItems == ShowItemsType.System && item.IsSystemApp)
            accepted = AppConfig.UserSettings.ShowSystemApps;

        else
            accepted = false;

        // This matches FilterItem's search step, except that SearchText is not written; a null
        // DisplayName again leaves the decision unchanged.
        if (accepted && !string.IsNullOrEmpty(Filter) && item.DisplayName != null)
            accepted = item.DisplayName.ToLower().IndexOf(Filter) >= 0 || item.Description.ToLower().IndexOf(Filter) >= 0;

        // The same changed-only override as in FilterItem, applied last.
        if (this.ShowOnlyChangedItems)
            accepted = item.IsNewOrChanged;

        return accepted;
    }

    /// <summary>
    /// Re-evaluates every row in collection order; selection and stats are the callers' concern.
    /// </summary>
    private void RefreshFilter()
    {
        foreach (var item in this)
        {
            FilterItem(item);
        }
    }

    /// <summary>
    /// The comparison is made against the stored, lowercased Filter, and the early return skips the
    /// selection clear and re-filter when nothing changed.
    /// </summary>
    public void SetFilter(string filter)
    {
        if (Filter == filter)
            return;

        Filter = filter.ToLower();

        // FilterItem writes SearchText only on rows that match, so every row's old search text is
        // cleared first; otherwise rows that stopped matching would keep showing the previous
        // term.
        foreach (var item in this)
            item.SearchText = string.Empty;

        // The selection is dropped before re-filtering so that no row hidden by the new search
        // stays selected.
        InvokeOnGrid(g => g.SelectedIndex = -1);

        RefreshFilter();
        UpdateStats();
    }

    #region Streaming scan
    //
    // Streaming builds the grid as packages are enriched instead of after the whole scan,
    // so progress is visible while the scan runs.

    public void BeginStreamingScan()
    {
        // Rows are removed before the hydration record is cleared; both must be empty for the
        // first snapshot of a new scan to add every package again.
        this.Clear();
        // clear the hydration record too, or the first snapshot would skip packages it added before
        _hydratedPackages.Clear();
        InvokeOnGrid(g => g.SelectedIndex = -1);
    }

    /// <summary>
    /// Adds grid rows for the packages of the snapshot that have no row yet. Runs on the UI thread.
    /// </summary>
    public void MergeSnapshot(IReadOnlyList<AppPackage> snapshot)
    {
        // Returns quietly on a null snapshot or when no grid exists. In that second case the
        // packages are not recorded as hydrated, so a later snapshot or Init will still create
        // their rows.
        if (snapshot == null)
            return;

        DataGrid grid = ActiveDataGrid;
        if (grid == null)
            return;

        foreach (AppPackage package in snapshot)
        {
            // HashSet.Add returns false for a model already recorded, so a package that appears in
            // several consecutive snapshots is turned into a row only once.
            if (package == null || !_hydratedPackages.Add(package))
                continue;

            AppPackageVM viewModel = new AppPackageVM(grid, this, package);
            // The row is filtered before it is added, so it enters the grid with its final
            // visibility instead of briefly showing and then hiding.
            FilterItem(viewModel);
            base.Add(viewModel);
        }
    }
    #endregion

    /// <summary>
    /// Merges a fresh list into the existing rows in three steps while keeping the rows that
    /// survive, so their selection and bindings stay intact. It does nothing when no grid exists.
    /// </summary>
    private void Init(AppPackageList appPackageList)
    {
        if (ActiveDataGrid == null)
            return;

        // Membership is tested by reference, in line with _hydratedPackages; a row whose model is
        // a different object than the one in the fresh list is dropped and recreated.
        HashSet<AppPackage> canonical = new(appPackageList, ReferenceEqualityComparer.Instance);

        // 1) drop rows whose model is missing or no longer in the fresh list
        for (int i = Count - 1; i >= 0; i--)
        {
            // The loop runs backwards so that RemoveAt never shifts an index that has not been
            // visited yet.
            var packageModel = this[i].AppPackageModel;
            if (packageModel == null || !canonical.Contains(packageModel))
            {
                // The dropped model leaves the hydration record too, so that if it comes back in a
                // later list it gets a new row.
                if (packageModel != null)
                    _hydratedPackages.Remove(packageModel);

                this.RemoveAt(i);
            }
        }

        // 2) add a VM only for models that have no row yet — kept rows retain their
        //    selection and grid binding.
        foreach (var model in appPackageList)
        {
            // Add returns false for models that kept their row in step 1, so only new models get a
            // view model.
            if (_hydratedPackages.Add(model))
                this.Add(new AppPackageVM(ActiveDataGrid, this, model));
        }

        // Duplicate numbering is computed after all additions and removals, because group sizes
        // depend on the final set of rows.
        AssignOrphanedDuplicateIndices();

        // 3) refresh every row (kept rows + new rows)
        foreach (var appPackageVM in this)
        {
            // Every row is refreshed, kept and new alike; unlike MergeSnapshot and ReconcileWith,
            // Init does not filter here, and _Init filters afterwards.
            appPackageVM.RefreshAfterScan();
        }
    }

    /// <summary>
    /// Rebinds the current rows onto a freshly scanned package list. The new scan is
    /// authoritative: matching rows are rebound to their new model, rows that vanished from
    /// the list are dropped and new packages get new rows — otherwise an uninstalled app
    /// would survive as a stale grid row.
    /// </summary>
    public void ReconcileWith(IReadOnlyList<AppPackage> scannedPackages)
    {
        // Rows are matched to scanned packages by ScanIdentity text instead of by reference,
        // because a rescan produces new model objects. It does nothing without a grid or a list.
        DataGrid grid = ActiveDataGrid;

        if (grid == null || scannedPackages == null)
            return;

        // Queue existing view-models by identity key (multiple could be "equal" after rescan)
        Dictionary<string, Queue<AppPackageVM>> queues = new(StringComparer.Ordinal);
        // Each identity maps to a queue of existing rows in collection order, so duplicate
        // identities are paired in order. Rows with no model never enter a queue and are removed
        // below.
        foreach (var vm in this)
        {
            if (vm.AppPackageModel == null) continue;
            if (!queues.TryGetValue(vm.AppPackageModel.ScanIdentity, out var q)) { q = new Queue<AppPackageVM>(); queues[vm.AppPackageModel.ScanIdentity] = q; }
            q.Enqueue(vm);
        }

        // For each scanned package, pop an existing VM if its identity matches, rebind it
        HashSet<AppPackageVM> matched = new(ReferenceEqualityComparer.Instance);
        List<AppPackage> newcomers = new();

        // For each scanned package, the oldest unclaimed row with the same identity is rebound to
        // it. Example: rows A1 and A2 share identity "x" and the scan has one "x": A1 is rebound
        // to the new model, A2 stays unmatched and is removed by the backwards loop that follows.
        // A scanned package with no free row is kept as a newcomer.
        foreach (var scanned in scannedPackages)
        {
            if (scanned != null && queues.TryGetValue(scanned.ScanIdentity, out var q) && q.Count > 0)
            {
                var vm = q.Dequeue();
                vm.RebindModel(scanned);
                matched.Add(vm);
            }
            else if (scanned != null)
                newcomers.Add(scanned);        // new package → create a fresh VM
        }

        // remove VMs that no longer exist after rescan
        for (int i = Count - 1; i >= 0; i--)
            if (!matched.Contains(this[i])) RemoveAt(i);

        // add new VMs
        foreach (var pkg in newcomers)
        {
            // Newcomers are filtered before being added, as in MergeSnapshot; rebound rows keep
            // the IsHidden they already had.
            var vm = new AppPackageVM(grid, this, pkg);
            FilterItem(vm);           // apply current filters/visibility
            Add(vm);
        }

        // the list just became authoritative — restart the incremental hydration memory from it
        _hydratedPackages.Clear();
        // The hydration record is rebuilt from the scanned models themselves, so a following
        // MergeSnapshot or Init recognises them by reference.
        foreach (AppPackage package in scannedPackages)
            if (package != null)
                _hydratedPackages.Add(package);

        // Numbering is recalculated after the removals and additions above.
        AssignOrphanedDuplicateIndices();

        // Only new rows are refreshed; rebound rows rely on RebindModel for their updated state.
        foreach (var vm in this)
            if (!matched.Contains(vm))
                vm.RefreshAfterScan();   // new rows still need their state filled in
    }

    /// <summary>
    /// Numbers the rows of every duplicated orphaned-leftover group (1, 2, …) so they can be
    /// told apart. Unique leftovers get no number.
    /// </summary>
    private void AssignOrphanedDuplicateIndices()
    {
        // Orphaned and orphaned-desktop rows are grouped by their classification's
        // ResourceKeyPrefix, and only groups of two or more are numbered, in collection order.
        // Example: three leftovers share one prefix and get 1, 2 and 3; a leftover alone under its
        // prefix is left as it is.
        foreach (var duplicateGroup in this
                    .Where(vm => vm.IsOrphanedApp || vm.IsOrphanedDesktopApp)
                    .Where(vm => vm.AppPackageModel?.OrphanedClassification != null)
                    .GroupBy(vm => vm.AppPackageModel.OrphanedClassification.ResourceKeyPrefix)
                    .Where(g => g.Count() > 1))
        {
            int i = 1;
            foreach (var vm in duplicateGroup)
                vm.OrphanedDuplicateIndex = i++;
        }
    }

    /// <summary>
    /// A tri-state value for a header checkbox, comparing the number of selected rows with the
    /// number of selectable rows. Example: 5 selectable and 5 selected gives true; 0 selected gives
    /// false; 3 selected gives null. The selected count includes any selected row, selectable or
    /// not.
    /// </summary>
    public bool? Selected
    {
        get
        {
            int selected = SelectedPackages.Count();
            int selectable = SelectablePackages.Count();

            if (selected != selectable)
            {
                if (selected == 0)
                    return false;

                return null;
            }

            return true;
        }
        // A null value acts as false. Nothing is done when the value equals the current state, so
        // setting true on a fully selected list does not touch the grid.
        set
        {
            bool? v = value;
            if (v != this.Selected)
                this.SetSelected(value.GetValueOrDefault());
        }
    }

    /// <summary>
    /// Selects or deselects one visible row by Fullname and returns true only when the grid
    /// selection actually changed. The finally block updates the stats in every case, including
    /// failure.
    /// </summary>
    public bool SetSelected(string fullname, bool value)
    {
        try
        {
            // First throws when no visible row has that Fullname; the catch turns that into a
            // false result.
            AppPackageVM package = this.First(p => p.IsHidden == false && p.Fullname == fullname);

            // The Contains checks prevent duplicate additions and make this method return false
            // when the row was already in the requested state.
            return InvokeOnGrid(g =>
            {
                if (value)
                {
                    if (!g.SelectedItems.Contains(package))
                    {
                        g.SelectedItems.Add(package);
                        return true;
                    }
                }
                else if (g.SelectedItems.Contains(package))
                {
                    g.SelectedItems.Remove(package);
                    return true;
                }
                return false;
            }, false);
        }
        catch
        {
            return false;
        }
        finally
        {
            UpdateStats();
        }
    }

    /// <summary>
    /// Adds or removes every selectable row. Rows outside SelectablePackages, such as hidden ones,
    /// keep whatever selection state they already had. Exceptions are swallowed.
    /// </summary>
    public void SetSelected(bool value)
    {
        try
        {
            InvokeOnGrid(g =>
            {
                if (value == false)
                {
                    // The selectable rows are copied to a list before the removals start.
                    foreach (var p in SelectablePackages.ToList())
                    {
                        g.SelectedItems.Remove(p);
                    }
                }
                else
                {
                    // The Contains check avoids adding a row to SelectedItems a second time.
                    foreach (AppPackageVM p in SelectablePackages)
                    {
                        if (!g.SelectedItems.Contains(p))
                        {
                            g.SelectedItems.Add(p);
                        }
                    }
                }
            });
        }
        catch { }
    }

    /// <summary>
    /// Delegates to DataGrid.SelectAll, which is not limited to SelectablePackages as
    /// SetSelected(bool) is.
    /// </summary>
    public void SelectAllVisiblePackages()
    {
        try
        {
            InvokeOnGrid(g => g.SelectAll());
        }
        catch { }
    }

    public void DeselectAll()
    {
        try
        {
            InvokeOnGrid(g => g.SelectedItems.Clear());
        }
        catch { }
    }



    /// <summary>
    /// Counts selected rows with IsNotUninstallable; unlike SelectedPackagesForUninstall, it
    /// ignores SingleActionTarget.
    /// </summary>
    public int CountSelectedUninstallable => this.SelectedPackages.Count(p => p.IsNotUninstallable);

    /// <summary>
    /// True only when there is at least one package to uninstall and all of them are leftovers. It
    /// uses SelectedPackagesForUninstall, so a right-click target is judged on its own.
    /// </summary>
    public bool AreSelectedUninstallablesLeftovers
    {
        get
        {
            List<AppPackageVM> selectedUninstallables = this.SelectedPackagesForUninstall;

            // The count check is needed because All on an empty list returns true, which would
            // report an empty selection as all leftovers.
            if (selectedUninstallables.Count > 0)
                return selectedUninstallables.All(p => p.IsLeftover);

            return false;
        }
    }

    public void SetSelected(ComponentType componentType, bool value)
    {
        try
        {
            InvokeOnGrid(g =>
            {
                // The test is componentType.HasFlag(p.ComponentType): a row matches when all of
                // its own type flags are contained in the given value. A row whose ComponentType
                // is zero therefore matches any argument.
                foreach (AppPackageVM p in this.SelectablePackages.Where(p => componentType.HasFlag(p.ComponentType)))
                {
                    if (value)
                    {
                        if (!g.SelectedItems.Contains(p))
                            g.SelectedItems.Add(p);
                    }
                    else
                        g.SelectedItems.Remove(p);
                }
            });
        }
        catch { }
    }

    public void SetSelected(RecommendationType recommendation, bool value)
    {
        try
        {
            InvokeOnGrid(g =>
            {
                // Rows with RecommendationType.None are excluded before the flag test, so only
                // rows with a real recommendation can be selected or deselected by recommendation.
                foreach (AppPackageVM p in this.SelectablePackages.Where(p => p.Recommendation != RecommendationType.None && recommendation.HasFlag(p.Recommendation)))
                {
                    if (value)
                    {
                        if (!g.SelectedItems.Contains(p))
                            g.SelectedItems.Add(p);
                    }
                    else
                        g.SelectedItems.Remove(p);
                }
            });
        }
        catch { }
    }

    /// <summary>
    /// The same tri-state logic as Selected, but limited to selectable rows whose type flags are
    /// contained in componentType. With no matching rows it returns false instead of true.
    /// </summary>
    public bool? GetSelected(ComponentType componentType = ComponentType.All)
    {
        var matchingPackages = SelectablePackages.Where(p => componentType.HasFlag(p.ComponentType)).ToList();
        if (matchingPackages.Count == 0) return false;

        // Only the matching rows are counted here, so selected rows of other types cannot push the
        // result to true.
        return InvokeOnGrid(g =>
        {
            int count = matchingPackages.Count(p => g.SelectedItems.Contains(p));

            if (count == matchingPackages.Count)
                return true;

            if (count == 0)
                return false;

            return default(bool?);
        }, false);
    }

    /// <summary>
    /// Despite the name, this returns true when any matching selectable row has IsNotUninstallable
    /// set; any exception gives false.
    /// </summary>
    public bool GetNotUninstallable(ComponentType componentType = ComponentType.All)
    {
        try
        {
            return SelectablePackages.Where(p => componentType.HasFlag(p.ComponentType)).Any(p => p.IsNotUninstallable);
        }
        catch { return false; }
    }

    /// <summary>
    /// Uninstalls each selected package SEQUENTIALLY, blocking the caller (this method runs on
    /// the background worker) until every app has finished.
    /// </summary>
    public bool Uninstall(BackgroundWorker worker, AppPackage.RemovalType removalType)
        => Uninstall(worker, removalType, packages: null);

    /// <param name="packages">If given, uninstalls exactly these — otherwise the grid's current selection.</param>
    public bool Uninstall(BackgroundWorker worker, AppPackage.RemovalType removalType, IEnumerable<AppPackageVM> packages)
    {
        // Holds the display name of the package being processed, so the outer catch can name the
        // app in flight; it may be null when a row has none.
        string name = string.Empty;

        try
        {
            // A null packages argument falls back to SelectedPackagesForUninstall, which also
            // honours SingleActionTarget. The list is copied once, so changes to the selection
            // during the run do not affect it.
            List<AppPackageVM> selectedPackagesToUninstall = (packages ?? SelectedPackagesForUninstall).ToList();
            // Decides two things: whether the dialog is told up front that the removal scope does
            // not apply, and whether the final Status carries the removal type.
            bool anyWindowsApp = selectedPackagesToUninstall.Any(p => p?.IsWindowsApp ?? false);

            //
            // Without a Windows app in the batch the removal scope does not apply — tell the dialog.
            //

            if (!anyWindowsApp)
            {
                worker.ReportProgress(0,
                    new Status
                    {
                        Progress = ProgressType.CurrentAppProgress,
                        ScopeNotApplicable = true,
                    });
            }

            // count is the 1-based index of the current package once incremented. removedCount
            // counts removals that completed now, and reboot-scheduled ones are tracked separately
            // in completedRestartNames.
            int count = 0;
            int removedCount = 0;
            int totalCount = selectedPackagesToUninstall.Count;

            var failures = new List<UninstallFailure>();
            var removedNames = new List<string>();
            // Apps the uninstall completed but which want a reboot to finish removing.
            var completedRestartNames = new List<string>();
            // Stays null until the user ticks "apply to all" in the locked-file prompt; after
            // that, every later locked app reuses the choice without asking.
            LockedFileChoice? applyLockedChoiceToAll = null;

            Internals.Log?.Info("Starting uninstall of {0} app(s) (removal type: {1}).", totalCount, removalType);

            foreach (AppPackageVM appPackageVM in selectedPackagesToUninstall)
            {
                // Cancellation is checked both before and after waiting on PauseEvent, because a
                // cancel can arrive while the batch is paused. Either check returns false without
                // sending the final summary Status.
                if (worker.CancellationPending)
                    return false;

                MainWindow.Instance?.PauseEvent?.WaitOne();

                if (worker.CancellationPending)
                    return false;

                // CurrentCount is count + 1 here because count is only incremented a few lines
                // further down.
                worker.ReportProgress(0,
                    new Status
                    {
                        Progress = ProgressType.Running,
                        Package = appPackageVM,
                        CurrentCount = count + 1,
                        TotalCount = totalCount,
                    });

                name = appPackageVM?.DisplayName;
                count++;

                try
                {
                    // Per-package progress goes through WorkerAppProgress with the already
                    // incremented count, so its CurrentCount matches the Running report above.
                    appPackageVM?.Uninstall(removalType, App.ElevationService,
                        new WorkerAppProgress(worker, appPackageVM, count, totalCount));
                    removedCount++;

                    if (!string.IsNullOrEmpty(name))
                    {
                        removedNames.Add(name);
                        // An app whose removal completed but which reports RestartRequired goes on
                        // both the removed list and the reboot list.
                        if (appPackageVM?.AppPackage?.RestartRequired == true)
                            completedRestartNames.Add(name);
                    }

                    worker.ReportProgress(0,
                        new Status
                        {
                            Progress = ProgressType.FinishedPackage,
                            Package = appPackageVM,
                        });
                }
                catch (ElevationDeclinedException)
                {
                    // Declining elevation aborts the whole batch — otherwise the user would be
                    // prompted again for every remaining app.
                    throw;
                }
                catch (InstallOrUninstallException ioEx) when (ioEx.InnerException is ElevationDeclinedException)
                {
                    // A declined elevation wrapped in InstallOrUninstallException is rethrown as
                    // well. Either way it reaches the outer catch, which ends the whole batch with
                    // the current app's name.
                    throw;
                }
                catch (FileLockedByAtLeastOneProcessException lockEx)
                {
                    // a file is in use by other processes — ask the user what to do, then retry,
                    // reboot-remove, or skip.
                    LockedFileChoice choice;

                    // Trace: the user picked "close processes" with "apply to all" on the first
                    // locked app. A later app locked only by processes that cannot be closed is
                    // silently skipped instead of getting a futile close attempt.
                    if (applyLockedChoiceToAll.HasValue)
                    {
                        choice = applyLockedChoiceToAll.Value;

                        // a kept "close processes" choice is useless when no locking process
                        // can be closed — skip instead.
                        if (choice == LockedFileChoice.CloseProcesses
                            && !(lockEx.Lockers?.Any(l => l.CanBeClosed) ?? false))
                            choice = LockedFileChoice.Skip;

                        Internals.Log?.Info("Locked app '{0}': applying the choice kept for all remaining apps ({1}) without prompting.", name, choice);
                    }
                    else
                    {
                        (choice, bool remember) = PromptForLockedApp(name, lockEx, count < totalCount);
                        // The "apply to all" flag can only be true when more apps follow, because
                        // PromptForLockedApp offers the checkbox only when count < totalCount.
                        if (remember)
                        {
                            applyLockedChoiceToAll = choice;
                            Internals.Log?.Info("User chose {0} for all remaining apps in use — no further locked-file prompts this run.", choice);
                        }
                    }

                    // A single retry is made after the locking processes are closed. If the retry
                    // fails for any reason, including a new lock, it is recorded as a failure with
                    // no second prompt.
                    if (choice == LockedFileChoice.CloseProcesses)
                    {
                        try
                        {
                            // The lock information captured in the original exception is passed
                            // on, so the processes closed are the ones reported at the time of the
                            // failure.
                            if (appPackageVM != null)
                                appPackageVM.AppPackage?.CloseLockingProcesses(lockEx.LockingProcessInfos, App.ElevationService);

                            // retry with the same progress wiring
                            appPackageVM?.Uninstall(removalType, App.ElevationService,
                                new WorkerAppProgress(worker, appPackageVM, count, totalCount));
                            // A successful retry counts as a normal removal; unlike the first
                            // attempt, it does not check RestartRequired.
                            removedCount++;
                            if (!string.IsNullOrEmpty(name))
                                removedNames.Add(name);
                            worker.ReportProgress(0,
                                new Status { Progress = ProgressType.FinishedPackage, Package = appPackageVM });
                        }
                        catch (Exception retryEx)
                        {
                            Internals.Log?.Info("Retry after closing processes failed for '{0}' — {1}", name, retryEx.Message);
                            failures.Add(new UninstallFailure { Package = appPackageVM, Reason = BuildSkipReason(retryEx) });
                        }
                    }
                    else if (choice == LockedFileChoice.RemoveOnReboot)
                    {
                        try
                        {
                            // Only a true result counts as scheduled. A false or null result,
                            // including a null package, is recorded as a failure with the lock
                            // reason.
                            if (appPackageVM?.AppPackage?.ScheduleRemovalOnReboot(removalType, App.ElevationService,
                                new WorkerAppProgress(worker, appPackageVM, count, totalCount)) == true)
                            {
                                // a scheduled removal is not a failure — remember its name for
                                // the reboot note
                                if (!string.IsNullOrEmpty(name))
                                    completedRestartNames.Add(name);

                                worker.ReportProgress(0,
                                    new Status { Progress = ProgressType.FinishedPackage, Package = appPackageVM });
                            }
                            else
                                failures.Add(new UninstallFailure { Package = appPackageVM, Reason = BuildSkipReason(lockEx) });
                        }
                        catch (Exception schedEx)
                        {
                            Internals.Log?.Info("Scheduling reboot-removal failed for '{0}' — {1}", name, schedEx.Message);
                            failures.Add(new UninstallFailure { Package = appPackageVM, Reason = BuildSkipReason(schedEx) });
                        }
                    }
                    else
                    {
                        // Skip is both the explicit choice and the fallback for any other value,
                        // and the recorded reason is the locked-file message.
                        Internals.Log?.Info("Skipping locked app '{0}' at user request.", name);
                        failures.Add(new UninstallFailure { Package = appPackageVM, Reason = BuildSkipReason(lockEx) });
                    }
                }
                catch (Exception appEx)
                {
                    //
                    // Skip the apps we cannot uninstall and keep going. The failure is recorded
                    // in the log and shown on the results screen.
                    //

                    Internals.Log?.Info("Skipping '{0}' — {1}", name, appEx.Message);
                    // Any other exception skips only this package. A ScopeNotApplicableException,
                    // either thrown directly or as the immediate inner exception, gets the
                    // not-installed-for-scope text; everything else goes through BuildSkipReason.
                    failures.Add(new UninstallFailure
                    {
                        Package = appPackageVM,
                        Reason = (appEx is ScopeNotApplicableException || appEx.InnerException is ScopeNotApplicableException)
                            ? Properties.Resources.ActionDialog_Skip_NotInstalledForScope
                            : BuildSkipReason(appEx),
                    });
                }
            }

            // The summary Status sent next uses null instead of empty lists, and sends a
            // RemovalType only when the batch contained a Windows app.
            Internals.Log?.Info("Uninstall finished: {0} removed, {1} scheduled for restart, {2} skipped, {3} total.", removedCount, completedRestartNames.Count, failures.Count, totalCount);

            //
            // Report the overall result, which the results screen lists.
            //

            worker.ReportProgress(0,
                new Status
                {
                    Progress = failures.Count > 0 ? ProgressType.FinishedWithErrors : ProgressType.Finished,
                    Package = null,
                    TotalCount = totalCount,
                    RemovedCount = removedCount,
                    RemovedNames = removedNames.Count > 0 ? removedNames : null,
                    RebootNames = completedRestartNames.Count > 0 ? completedRestartNames : null,
                    Failures = failures.Count > 0 ? failures : null,
                    RemovalType = anyWindowsApp ? removalType : null,
                });

            // True means the loop ran to the end, even if some packages failed; false is returned
            // only when the batch was cancelled.
            return true;
        }
        catch (Exception ex)
        {
            // wrap with the app name so the caller can report which app failed
            throw new InstallOrUninstallException(name, "Error during uninstall", ex);
        }
    }

    /// <summary>Plain-words reason for the results screen.</summary>
    private static string BuildSkipReason(Exception ex)
    {
        // Only the exception itself and its immediate InnerException are examined, never deeper.
        // For uninstaller failures the nested conditional works like this: still running gives the
        // still-running text; no exit code gives not started; an exit code with Cancelled gives
        // the cancelled text; otherwise the failed text with the exit code.
        var uninstallerFailure = ex as UninstallerFailedException ?? ex.InnerException as UninstallerFailedException;
        if (uninstallerFailure != null)
            return !uninstallerFailure.StillRunning
                ? uninstallerFailure.ExitCode is not null
                    ? uninstallerFailure.Cancelled
                        ? Properties.Resources.ActionDialog_Uninstaller_Cancelled
                        : string.Format(Properties.Resources.ActionDialog_Uninstaller_Failed, uninstallerFailure.ExitCode)
                    : Properties.Resources.ActionDialog_Uninstaller_NotStarted
                : Properties.Resources.ActionDialog_Uninstaller_StillRunning;

        // checked before UnsafeDeletionPathException: locked files must say "files still in use", never a protected-folder issue
        if (ex is FileLockedByAtLeastOneProcessException || ex.InnerException is FileLockedByAtLeastOneProcessException)
            return Properties.Resources.ActionDialog_Skip_FileLocked;

        // The protected-folder message includes the path carried by the exception.
        var unsafePath = ex as UnsafeDeletionPathException ?? ex.InnerException as UnsafeDeletionPathException;
        if (unsafePath != null)
            return string.Format(Properties.Resources.ActionDialog_Skip_ProtectedFolder, unsafePath.Path);

        // The HResult is formatted as eight uppercase hex digits; for example, 255 becomes
        // "0x000000FF".
        var packageFailure = ex as PackageRemovalFailedException ?? ex.InnerException as PackageRemovalFailedException;
        if (packageFailure != null)
            return string.Format(Properties.Resources.ActionDialog_Skip_WindowsError, string.Format("0x{0:X8}", packageFailure.HResult));

        // The another-user message includes the UserName carried by the exception.
        var anotherUser = ex as InstalledForAnotherUserException ?? ex.InnerException as InstalledForAnotherUserException;
        if (anotherUser != null)
            return string.Format(Properties.Resources.ActionDialog_Skip_AnotherUser, anotherUser.UserName);

        // The generic reason is used when none of the known exception types is found at either
        // level.
        return Properties.Resources.ActionDialog_Skip_Generic;
    }

    /// <summary>
    /// Marshals to the UI thread to ask the user what to do with an app whose files are
    /// locked by other processes. Blocks the background worker until the dialog is closed.
    /// </summary>
    /// <param name="appName">Display name of the app</param>
    /// <param name="lockEx">Lock exception — Lockers property populates the dialog's process list (may be empty)</param>
    /// <param name="offerApplyToAll">true when more apps follow in this batch — shows the "apply to all" checkbox so later apps don't each prompt again</param>
    /// <returns>Choice and whether the user checked "apply to all" — always Skip/false when the dialog is unavailable</returns>
    private static (LockedFileChoice Choice, bool ApplyToAll) PromptForLockedApp(string appName, FileLockedByAtLeastOneProcessException lockEx, bool offerApplyToAll)
    {
        // A null Lockers list is treated as empty. Then the dialog lists no processes, offers no
        // close button, and its default becomes the reboot option.
        var lockers = lockEx.Lockers ?? new List<LockerInfo>();
        bool anyCloseable = lockers.Any(l => l.CanBeClosed);

        // Each locker becomes one bullet line, formatted from its Name and Pid, and the lines are
        // joined with newlines into the message.
        string processBlock = lockers.Count > 0
            ? string.Join(Environment.NewLine, lockers.Select(l => "•  " + string.Format(Properties.Resources.Msg_Uninstall_Error_FileLocked_Process, l.Name, l.Pid)))
            : string.Empty;

        string body = string.Format(Properties.Resources.ActionDialog_Locked_Message, appName, processBlock);
        if (anyCloseable)
            body += Environment.NewLine + Environment.NewLine + Properties.Resources.ActionDialog_Locked_CloseNote;

        Dispatcher dispatcher = MainWindow.Instance?.Dispatcher;

        // Without a main window there is no way to ask, so the app is skipped and no choice is
        // kept for later apps.
        if (dispatcher == null)
            return (LockedFileChoice.Skip, false); // main window gone — fail safe

        // Invoke blocks the worker thread until the dialog closes, and the choice is returned
        // across the thread boundary.
        return dispatcher.Invoke(() =>
        {
            // pause the batch while the dialog is open
            MainWindow.Instance?.PauseEvent?.Reset();

            try
            {
                // Button1 is labelled only when some locker can be closed. Button3 acts as the
                // cancel button, so closing the dialog without picking a button also counts as
                // Skip.
                var overrides = new MessageBoxEx.MessageBoxButtonOverride
                {
                    Button1 = anyCloseable ? Properties.Resources.ActionDialog_Locked_Close : null,
                    Button2 = Properties.Resources.ActionDialog_Locked_Reboot,
                    Button3 = Properties.Resources.ActionDialog_Locked_Skip,
                    DefaultButton = anyCloseable
                        ? MessageBoxEx.MessageBoxButtonOverride.Button.Button1
                        : MessageBoxEx.MessageBoxButtonOverride.Button.Button2,
                    CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button3,
                    CheckBoxText = offerApplyToAll ? Properties.Resources.ActionDialog_Locked_ApplyToAll : null,
                };

                var (result, applyToAll) = MessageBoxEx.Show(
                    message: body,
                    caption: Properties.Resources.ActionDialog_Locked_Title,
                    overrides: overrides,
                    icon: MessageBoxImage.Warning,
                    hasCheckBox: offerApplyToAll,
                    checkBoxChecked: false);

                // OK gives the close choice only when something can be closed, and Skip otherwise.
                // Yes gives reboot removal. Every other result, including cancel, gives Skip.
                LockedFileChoice choice = result switch
                {
                    MessageBoxResult.OK => anyCloseable ? LockedFileChoice.CloseProcesses : LockedFileChoice.Skip,
                    MessageBoxResult.Yes => LockedFileChoice.RemoveOnReboot,
                    _ => LockedFileChoice.Skip,
                };

                // The checkbox state counts only when it was offered, so a single remaining app
                // can never set a choice for the rest of the batch.
                return (choice, offerApplyToAll && applyToAll);
            }
            finally
            {
                // always un-pause, no matter how the dialog was dismissed
                MainWindow.Instance?.PauseEvent?.Set();
            }
        });
    }

    /// <summary>Plain-words reason for the results screen.</summary>
    private static string BuildInstallFailureReason(Exception ex)
    {
        // Only the exception and its immediate inner exception are checked. Missing package files
        // take priority over the HResult, and an HResult of zero falls through to the generic
        // reason.
        var packageFailure = ex as PackageInstallFailedException ?? ex.InnerException as PackageInstallFailedException;
        if (packageFailure != null)
        {
            if (packageFailure.PackageFilesMissing)
                return Properties.Resources.ActionDialog_Install_FilesMissing;

            if (packageFailure.HResult != 0)
                return string.Format(Properties.Resources.ActionDialog_Install_Failed, string.Format("0x{0:X8}", packageFailure.HResult));
        }

        return Properties.Resources.ActionDialog_Install_Generic;
    }

    /// <summary>
    /// Attempts to install each selected package SEQUENTIALLY, blocking the caller (this method
    /// runs on the background worker) until every app has actually finished.
    /// </summary>
    public bool Install(BackgroundWorker worker, IEnumerable<AppPackageVM> packages = null)
    {
        string name = string.Empty;

        try
        {
            // A null packages argument falls back to SelectedPackagesForInstall; the list is
            // copied once, as in Uninstall.
            List<AppPackageVM> selectedPackagesToInstall = (packages ?? this.SelectedPackagesForInstall).ToList();
            // Here count is incremented at the end of each iteration, so count + 1 is the 1-based
            // index in both the Running report and the progress wiring. removedCount counts
            // successful installs.
            int count = 0;
            int removedCount = 0;
            int totalCount = selectedPackagesToInstall.Count;
            var failures = new List<UninstallFailure>();

            foreach (var appPackageVM in selectedPackagesToInstall)
            {
                if (worker.CancellationPending)
                    return false;

                // The same pause and double cancellation check as in the uninstall loop.
                MainWindow.Instance?.PauseEvent?.WaitOne();

                if (worker.CancellationPending)
                    return false;

                worker.ReportProgress(0,
                    new Status
                    {
                        Progress = ProgressType.Running,
                        Package = appPackageVM,
                        CurrentCount = count + 1,
                        TotalCount = totalCount,
                    });

                // Remembered for the outer catch, so a batch-ending error names the app being
                // installed.
                name = appPackageVM?.DisplayName;

                try
                {
                    // A null row is skipped by the null-conditional call yet still counted as
                    // installed.
                    appPackageVM?.Install(App.ElevationService, new WorkerAppProgress(worker, appPackageVM, count + 1, totalCount));
                    removedCount++;

                    worker.ReportProgress(0,
                        new Status
                        {
                            Progress = ProgressType.FinishedPackage,
                            Package = appPackageVM,
                        });
                }
                catch (ElevationDeclinedException)
                {
                    // see matching catch at the uninstall loop — abort the whole batch
                    throw;
                }
                catch (Exception innerEx) when (innerEx.InnerException is not ElevationDeclinedException)
                {
                    // The filter lets an exception wrapping a declined elevation pass through to
                    // the outer catch, which ends the batch, like the direct
                    // ElevationDeclinedException clause above. Other failures are logged and
                    // recorded, and the loop continues.
                    Internals.Log?.Info("Could not install '{0}' — {1}", name, innerEx.Message);
                    failures.Add(new UninstallFailure
                    {
                        Package = appPackageVM,
                        Reason = BuildInstallFailureReason(innerEx),
                    });
                }
                // Reached after both success and recorded failure, so the index keeps advancing
                // whatever the outcome.
                count++;
            }

            // There is no name list here; the summary carries only counts and failures, with null
            // failures when there are none.
            worker.ReportProgress(0,
                new Status
                {
                    Progress = failures.Count > 0 ? ProgressType.FinishedWithErrors : ProgressType.Finished,
                    Package = null,
                    TotalCount = totalCount,
                    RemovedCount = removedCount,
                    Failures = failures.Count > 0 ? failures : null,
                });

            return true;
        }
        catch (Exception ex)
        {
            // same as Uninstall above: wrap with the app name
            throw new InstallOrUninstallException(name, "Error during install", ex);
        }
    }
    #endregion
    #endregion
    #region Public Exceptions
    /// <summary>
    /// Carries the name of the app that was being processed when a batch ended, so the caller can
    /// report it alongside the wrapped cause.
    /// </summary>
    public class InstallOrUninstallException : Exception
    {
        public string NameOfApplication { get; set; }

        public InstallOrUninstallException()
        {
        }

        public InstallOrUninstallException(string message) : base(message)
        {
        }

        /// <summary>
        /// The only constructor the batch methods use; it keeps the original exception as
        /// InnerException.
        /// </summary>
        public InstallOrUninstallException(string nameOfApplication, string message, Exception inner) : base(message, inner) 
        { 
            this.NameOfApplication = nameOfApplication;
        }
    }

    /// <summary>
    /// Bridges <c>IProgress&lt;AppActionProgress&gt;</c> onto the
    /// <c>BackgroundWorker.ReportProgress</c> contract, reported as
    /// <c>ProgressType.CurrentAppProgress</c>.
    /// </summary>
    private sealed class WorkerAppProgress : IProgress<AppActionProgress>
    {
        /// <summary>
        /// The package and its position in the batch are fixed for one app, so each app gets its
        /// own instance and its own logging state.
        /// </summary>
        private readonly BackgroundWorker _worker;
        private readonly AppPackageVM _package;
        private readonly int _currentCount;
        private readonly int _totalCount;

        // last logged status text and 20% bucket, so only changes are logged
        private string _lastLoggedStatus;
        /// <summary>
        /// The bucket starts at -1, so the first report that has a percentage is always logged.
        /// </summary>
        private int _lastLoggedBucket = -1;

        public WorkerAppProgress(BackgroundWorker worker, AppPackageVM package, int currentCount, int totalCount)
        {
            _worker = worker;
            _package = package;
            _currentCount = currentCount;
            _totalCount = totalCount;
        }

        /// <summary>
        /// Every report is forwarded to the worker; only the log line is throttled.
        /// </summary>
        public void Report(AppActionProgress value)
        {
            _worker.ReportProgress(0,
                new Status
                {
                    Progress = ProgressType.CurrentAppProgress,
                    Package = _package,
                    CurrentCount = _currentCount,
                    TotalCount = _totalCount,
                    CurrentAppPercent = value.Percent,
                    CurrentAppStatus = value.StatusText,
                });

            LogBreadcrumb(value);
        }

        /// <summary>
        /// Logs a line whenever the status text changes or the percentage crosses a 20% step,
        /// so a log shows the phase that was in flight.
        /// </summary>
        private void LogBreadcrumb(AppActionProgress value)
        {
            bool worthLogging = false;

            // An empty status text is treated as no status, so it neither triggers a log line nor
            // replaces the remembered status.
            string status = string.IsNullOrEmpty(value.StatusText) ? null : value.StatusText;
            if (status != null && status != _lastLoggedStatus)
            {
                _lastLoggedStatus = status;
                worthLogging = true;
            }

            if (value.Percent.HasValue)
            {
                // Integer division gives buckets 0 to 19 → 0, 20 to 39 → 1, up to 100 → 5.
                // Example: reports of 10%, 15% and 25% under one status text log at 10% (new text
                // and bucket) and at 25% (new bucket) only.
                int bucket = value.Percent.Value / 20;
                if (bucket != _lastLoggedBucket)
                {
                    _lastLoggedBucket = bucket;
                    worthLogging = true;
                }
            }

            if (!worthLogging)
                return;

            string package = _package?.DisplayName ?? "?";
            // The remembered status is used, so a report with a percentage but no text still logs
            // as, for example, "Uninstalling 45%" when an earlier report set that text.
            string progress = value.Percent.HasValue && !string.IsNullOrEmpty(_lastLoggedStatus)
                ? $"{_lastLoggedStatus} {value.Percent.Value}%"
                : value.Percent.HasValue
                    ? $"{value.Percent.Value}%"
                    : _lastLoggedStatus ?? string.Empty;

            Internals.Log?.Info("Progress: '{0}' — {1}", package, progress);
        }
    }

    /// <summary>
    /// The three answers to the locked-file prompt; Skip is also the fallback whenever the dialog
    /// cannot be shown or is dismissed.
    /// </summary>
    private enum LockedFileChoice
    {
        CloseProcesses = 0,
        RemoveOnReboot = 1,
        Skip = 2
    }
    #endregion

    #region Winget

    #region Public Methods

    /// <summary>
    /// Checks winget for available package upgrades and matches them against the currently
    /// listed app packages by display name and version.
    /// </summary>
    public void CheckForWingetUpdates(System.Threading.CancellationToken cancellationToken = default)
    {
        // Without winget nothing is matched, and no row's winget properties are refreshed.
        if (!WingetManager.IsWingetAvailable)
        {
            Internals.Log?.Info("winget is not available on this system — update checks skipped.");
            return;
        }

        // The upgrade list comes from WingetManager's cache, which UpdateViaWinget resets after a
        // completed update run.
        var upgrades = WingetManager.GetAvailableUpgradesCached(cancellationToken);
        if (upgrades.Count == 0)
        {
            Internals.Log?.Info("winget reported no available upgrades.");
            return;
        }

        Internals.Log?.Info("winget: {0} upgrade(s) available, matching against {1} installed apps.", upgrades.Count, this.Count);

        // winget IDs already claimed in this pass, compared case-insensitively. The set is passed
        // to FindMatchingUpgrade along with each row's name and version.
        var matchedWingetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int matched = 0;

        // Desktop apps first, so they claim matching winget IDs before Store apps do.
        var orderedPackages = this.OrderByDescending(p => p.IsDesktopApp);

        // OrderByDescending on a bool puts true first, so desktop apps are matched before the
        // rest. Every row, matched or not, gets a winget refresh queued on the UI thread. A
        // cancellation throws OperationCanceledException out of the loop.
        foreach (var packageVM in orderedPackages)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Matching uses only the row's DisplayName and VersionText; a match is recorded only
            // when the row also has an AppPackage.
            var upgrade = WingetManager.FindMatchingUpgrade(
                packageVM.DisplayName, packageVM.VersionText, upgrades, matchedWingetIds);

            if (upgrade != null && packageVM.AppPackage != null)
            {
                //
                // Never offer an update for a defective or orphaned app.
                //

                if (packageVM.IsDefectApp || packageVM.IsOrphanedDesktopApp)
                {
                    // A defective or orphaned-desktop app still claims the ID, so it cannot be
                    // offered to another row instead.
                    matchedWingetIds.Add(upgrade.Id);
                    Internals.Log?.Debug("winget: not offering {0} for \"{1}\" — defect or orphaned", upgrade.Id, packageVM.DisplayName);
                }

                //
                // Already at the version winget offers — there is nothing to update to.
                //
                else if (string.Equals(packageVM.VersionText, upgrade.AvailableVersion, StringComparison.OrdinalIgnoreCase))
                {
                    // The version comparison is a plain case-insensitive string compare, and an
                    // app already at that version also claims the ID.
                    matchedWingetIds.Add(upgrade.Id);
                    Internals.Log?.Debug("winget: skipping \"{0}\" — already at available version {1}", packageVM.DisplayName, upgrade.AvailableVersion);
                }
                else
                {
                    // Only this branch stores a winget ID and version on the package model, and
                    // only this branch increments the matched count.
                    packageVM.AppPackage.WingetPackageId = upgrade.Id;
                    packageVM.AppPackage.WingetAvailableVersion = upgrade.AvailableVersion;
                    matchedWingetIds.Add(upgrade.Id);   // reserve this ID — never assign it to another app
                    matched++;
                    Internals.Log?.Debug("winget: matched \"{0}\" → {1} (available: {2})", packageVM.DisplayName, upgrade.Id, upgrade.AvailableVersion);
                }
            }

            // refresh the row on the UI thread
            MainWindow.Instance?.Dispatcher.BeginInvoke(() => packageVM.RefreshWingetProperties());
        }

        Internals.Log?.Info("winget: matched {0} installed app(s) to available upgrades.", matched);
    }

    /// <summary>
    /// Updates each selected package that has a winget match, sequentially on the background
    /// worker thread.
    /// </summary>
    public bool UpdateViaWinget(BackgroundWorker worker, IEnumerable<AppPackageVM> packages = null)
    {
        // Remembered for the outer catch, so a batch-ending error names the app being updated.
        string name = string.Empty;

        try
        {
            int count = 0;
            // A null packages argument falls back to SelectedPackagesForUpdate, which also honours
            // SingleActionTarget.
            List<AppPackageVM> selectedPackages = (packages ?? this.SelectedPackagesForUpdate).ToList();
            int totalCount = selectedPackages.Count;
            bool anyError = false;

            Internals.Log?.Info("Starting winget update of {0} app(s).", totalCount);

            foreach (var package in selectedPackages)
            {
                if (worker.CancellationPending)
                    return false;

                MainWindow.Instance?.PauseEvent?.WaitOne();

                if (worker.CancellationPending)
                    return false;

                worker.ReportProgress(0,
                    new Status
                    {
                        Progress = ProgressType.Running,
                        Package = package,
                        CurrentCount = count + 1,
                        TotalCount = totalCount,
                    });

                name = package?.DisplayName;

                string wingetId = package?.WingetPackageId;
                // A row without a winget ID still gets its Running and FinishedPackage reports but
                // runs no upgrade and counts as no error.
                if (!string.IsNullOrEmpty(wingetId))
                {
                    // The async upgrade is awaited synchronously, so the worker thread stays
                    // blocked until winget finishes with this app.
                    var result = ServiceLocator.Winget
                        .UpgradeAsync(wingetId, new WorkerAppProgress(worker, package, count + 1, totalCount))
                        .GetAwaiter().GetResult();

                    bool success = result.Success;
                    string output = result.Output ?? result.Error;

                    // The status text is written through BeginInvoke on the UI thread without
                    // waiting, so the loop continues at once.
                    MainWindow.Instance?.Dispatcher.BeginInvoke(() =>
                    {
                        if (package != null)
                            package.WingetUpdateStatus = success ? Properties.Resources.Winget_UpdateStatus_Success : Properties.Resources.Winget_UpdateStatus_Failed;
                    });

                    // A failure is logged with the command output, or with the error text when
                    // there is no output, and marks the batch as finished with errors; the loop
                    // continues.
                    if (!success)
                    {
                        anyError = true;
                        Internals.Log?.Error("winget upgrade failed for {0}: {1}", wingetId, output);
                    }
                }

                worker.ReportProgress(0,
                    new Status
                    {
                        Progress = ProgressType.FinishedPackage,
                        Package = package,
                    });
                count++;
            }

            Internals.Log?.Info("winget update finished: {0} app(s) processed, errors: {1}.", totalCount, anyError);

            // The cache is cleared only after a run that completes, so the next update check asks
            // winget again; a cancelled run returns before this point.
            WingetManager.ResetUpgradeCache();

            worker.ReportProgress(0,
                new Status
                {
                    Progress = anyError ? ProgressType.FinishedWithErrors : ProgressType.Finished,
                    Package = null,
                    TotalCount = totalCount,
                });

            // As with Uninstall, true means the loop finished; per-app failures show only as
            // FinishedWithErrors.
            return true;
        }
        catch (Exception ex)
        {
            // same as Uninstall/Install above: wrap with the app name
            throw new InstallOrUninstallException(name, "Error during winget update", ex);
        }
    }

    #endregion

    #endregion

    #region Categorized (Tab) Properties

    /// <summary>
    /// Controls which category of apps are shown in the current tab.
    /// </summary>
    [Flags]
    public enum ShowItemsType
    {
        /// <summary>
        /// FilterItem and IsAccepted compare ShowItems with == against one of these values, and
        /// each tab corresponds to exactly one value.
        /// </summary>
        All = 0,
        Desktop = 1,
        Windows = 2,
        Framework = 3,
        System = 4
    }

    /// <summary>
    /// Changing the tab re-runs the filter and clears the grid selection; setting the current value
    /// does nothing.
    /// </summary>
    public ShowItemsType ShowItems
    {
        get { return _ShowItems; }
        set
        {
            if (_ShowItems != value)
            {
                _ShowItems = value;
                RefreshDataGrid();
            }
        }
    }

    /// <summary>How many selected packages have a winget update available.</summary>
    public int CountSelectedForUpdate => this.SelectedPackages.Count(p => p.IsWingetUpdateAvailable);

    /// <summary>How many visible packages have a winget update available.</summary>
    public int CountUpdatesAvailable => this.VisiblePackages.Count(p => p.IsWingetUpdateAvailable);

    /// <summary>Whether an "Update via winget" action is possible for selected apps.</summary>
    public bool IsUpdateForSelectedAppsPossible => CountSelectedForUpdate > 0;

    /// <summary>
    /// Packages to update — same semantics as <see cref="SelectedPackagesForUninstall"/>:
    /// either the right-click target or the grid selection, filtered to packages with a winget match.
    /// </summary>
    public List<AppPackageVM> SelectedPackagesForUpdate
    {
        get
        {
            // The right-click target is returned even if it has no winget update; UpdateViaWinget
            // then only reports it, because it has no winget ID.
            if (SingleActionTarget != null)
                return [SingleActionTarget];

            return this.SelectedPackages.Where(p => p.IsWingetUpdateAvailable).ToList();
        }
    }

    #endregion
}
