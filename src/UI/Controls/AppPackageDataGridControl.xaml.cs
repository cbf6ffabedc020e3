using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.Shared.Lib.UI.Controls;
namespace MelsaRa.AppBuster.WinApp.UI.Controls;

public partial class AppPackageDataGridControl : UserControl
{
	/* Fixed width of a card in the list view */
	private const double ListCardWidth = 320;

	public AppPackageDataGridControl()
	{
		InitializeComponent();

		/* Hide the winget update column if the winget feature is not usable */
		if (!AppConfig.WingetFeatureUsable)
			AppPackage_WingetUpdate.Visibility = Visibility.Collapsed;

		/* In card/list mode the content must fit the grid width - the horizontal scrolling of the details view must be off */
		AppPackageDataGrid.Loaded += (_, _) => ApplyHorizontalScroll();
		// Taken from the XAML before any view mode change, so details and card mode can put the
		// row panel back after list mode swapped in the WrapPanel.
		_rowsItemsPanel = AppPackageDataGrid.ItemsPanel;
	}

	public MelsaRa.Shared.Lib.UI.Controls.SortKeepingDataGrid DataGrid => AppPackageDataGrid;

	public AppListViewMode ViewMode {
		get => _viewMode;
		set {
			_viewMode = value;
			// Every set re-applies the mode, even when the value is unchanged.
			ApplyViewMode();
		}
	}

	private readonly ItemsPanelTemplate _rowsItemsPanel;
	private AppListViewMode             _viewMode;
	private Style                       _detailsRowStyle;
	private Style                       _listRowStyle;

	/// <summary>
	/// Built once on first use and then cached. Because it is based on the theme's row style rather
	/// than CardRowStyle, the automation bindings are repeated here. The whole row carries the
	/// actions menu, since the details name cell has no more button.
	/// </summary>
	private Style DetailsRowStyle {
		get {
			if (_detailsRowStyle == null)
			{
				_detailsRowStyle = new Style(typeof(DataGridRow), (Style)FindResource("FluentDataGridRowStyle"));
				_detailsRowStyle.Setters.Add(new Setter(ContextMenuProperty, FindResource("RowActionsContextMenu")));
				_detailsRowStyle.Setters.Add(new Setter(AutomationProperties.AutomationIdProperty, new Binding("AutomationId") { Mode = BindingMode.OneWay }));
				_detailsRowStyle.Setters.Add(new Setter(AutomationProperties.HelpTextProperty, new Binding("SublineText") { Mode = BindingMode.OneWay }));
				_detailsRowStyle.Setters.Add(new Setter(AutomationProperties.ItemStatusProperty, new Binding("AccessibleStatus") { Mode = BindingMode.OneWay }));
			}
			return _detailsRowStyle;
		}
	}

	private Style ListRowStyle {
		get {
			if (_listRowStyle == null)
			{
				_listRowStyle = new Style(typeof(DataGridRow), (Style)FindResource("ListRowStyle"));
				// Every list card is 320 wide, so the WrapPanel lays the cards out in equal
				// columns. The name column uses the same width.
				_listRowStyle.Setters.Add(new Setter(WidthProperty, ListCardWidth));
			}
			return _listRowStyle;
		}
	}

	private void ApplyViewMode()
	{
		if (_viewMode == AppListViewMode.Details)
		{
			AppPackageDataGrid.RowStyle           = DetailsRowStyle;
			AppPackage_Name.CellTemplate          = (DataTemplate)FindResource("DetailsNameCellTemplate");
			AppPackage_Name.CanUserSort           = true;
			AppPackage_Name.MinWidth              = 160;
			AppPackage_Name.Width                 = new DataGridLength(300);
			AppPackageDataGrid.HeadersVisibility  = DataGridHeadersVisibility.Column;
			AppPackageDataGrid.CanUserSortColumns = true;
			AppPackageDataGrid.ItemsPanel         = _rowsItemsPanel;
		}
		else if (_viewMode == AppListViewMode.List)
		{
			AppPackageDataGrid.RowStyle           = ListRowStyle;
			AppPackage_Name.CellTemplate          = (DataTemplate)FindResource("ListNameCellTemplate");
			AppPackage_Name.CanUserSort           = false;
			AppPackage_Name.MinWidth              = 0;
			AppPackage_Name.Width                 = new DataGridLength(ListCardWidth);
			AppPackageDataGrid.HeadersVisibility  = DataGridHeadersVisibility.None;
			AppPackageDataGrid.CanUserSortColumns = false;
			// The WrapPanel makes rows flow side by side instead of stacking.
			AppPackageDataGrid.ItemsPanel         = (ItemsPanelTemplate)FindResource("ListItemsPanel");
		}
		else
		{
			AppPackageDataGrid.RowStyle           = (Style)FindResource("CardRowStyle");
			AppPackage_Name.CellTemplate          = (DataTemplate)FindResource("CardNameCellTemplate");
			AppPackage_Name.CanUserSort           = false;
			AppPackage_Name.MinWidth              = 0;
			// A star width stretches the single card cell over the full grid width.
			AppPackage_Name.Width                 = new DataGridLength(1, DataGridLengthUnitType.Star);
			AppPackageDataGrid.HeadersVisibility  = DataGridHeadersVisibility.None;
			AppPackageDataGrid.CanUserSortColumns = false;
			AppPackageDataGrid.ItemsPanel         = _rowsItemsPanel;
		}

		/* Card/list mode = transparent grid, so the tiles read as floating cards on the client area */
		if (_viewMode == AppListViewMode.Details)
			AppPackageDataGrid.SetResourceReference(BackgroundProperty, "CardSurfaceBrush");
		else
			AppPackageDataGrid.Background = Brushes.Transparent;

		/* Horizontal scrolling belongs to the details view */
		ApplyHorizontalScroll();
	}

	private void ApplyHorizontalScroll()
	{
		// The ScrollViewer exists only once the grid template is applied, so this can find nothing
		// before Loaded, which is why Loaded calls it again. It is cached once found.
		_gridScrollViewer ??= FindVisualChild<ScrollViewer>(AppPackageDataGrid);
		if (_gridScrollViewer != null)
			_gridScrollViewer.HorizontalScrollBarVisibility = (_viewMode == AppListViewMode.Details) ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
	}

	/// <summary>
	/// Depth-first search; returns the first match in child order, or null.
	/// </summary>
	private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
	{
		if (parent == null) return null;
		int count = VisualTreeHelper.GetChildrenCount(parent);
		for (int i = 0; i < count; i++)
		{
			DependencyObject child = VisualTreeHelper.GetChild(parent, i);
			if (child is T hit) return hit;
			T found = FindVisualChild<T>(child);
			if (found != null) return found;
		}
		return null;
	}

	private ScrollViewer _gridScrollViewer;

	/// <summary>Shared list of the columns the user can hide/show.</summary>
	public static readonly System.Collections.Generic.IReadOnlyList<AppColumn> ToggleableColumns = new[]
	{
		AppColumn.Recommendation,
		AppColumn.Publisher,
		AppColumn.Size,
		AppColumn.Status,
		AppColumn.InstalledDate,
		AppColumn.Version,
		AppColumn.WingetUpdate,
		AppColumn.InstalledFor,
		AppColumn.Type
	};

	/** Returns the underlying WPF column that backs the given <see cref="AppColumn"/>. */
	private DataGridColumn? GetColumn(AppColumn column)
	{
		// AppColumn values without a mapping give null; callers treat that as hidden, or ignore
		// the change.
		System.Windows.Controls.DataGridTemplateColumn template = column switch
		{
			AppColumn.Name           => AppPackage_Name,
			AppColumn.Version        => AppPackage_Version,
			AppColumn.WingetUpdate   => AppPackage_WingetUpdate,
			AppColumn.Recommendation => AppPackage_Recommendation,
			AppColumn.Publisher      => AppPackage_Publisher,
			AppColumn.InstalledDate  => AppPackage_InstalledDate,
			AppColumn.Status         => AppPackage_Status,
			AppColumn.InstalledFor   => AppPackage_InstalledFor,
			AppColumn.Size           => AppPackage_Size,
			AppColumn.Type           => AppPackage_Type,
			_                        => null
		};
		return template;
	}

	/// <summary>
	/// WingetUpdate is the only column that can be unavailable.
	/// </summary>
	public bool IsColumnAvailable(AppColumn column)
		=> column != AppColumn.WingetUpdate || AppConfig.WingetFeatureUsable;

	public bool IsColumnVisible(AppColumn column)
	{
		DataGridColumn? gridColumn = GetColumn(column);
		return gridColumn != null && gridColumn.Visibility == Visibility.Visible;
	}

	public void SetColumnVisible(AppColumn column, bool visible)
	{
		DataGridColumn? gridColumn = GetColumn(column);
		if (gridColumn == null) return;

		// An unavailable column stays collapsed even when asked to be shown.
		bool show = visible && IsColumnAvailable(column);
		gridColumn.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
	}

    public event System.Windows.Controls.SelectionChangedEventHandler   GridSelectionChanged;
    public event System.Windows.Input.MouseButtonEventHandler  GridMouseDoubleClick;
    public event           RoutedEventHandler RowInstallClick;
    public event           RoutedEventHandler RowUninstallClick;
    public event           RoutedEventHandler RowUpdateClick;
    public event           RoutedEventHandler RowPropertiesClick;
    public event           RoutedEventHandler RowModifyClick;

    private void AppPackageDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
		GridSelectionChanged?.Invoke(sender, e);
    }

	private void AppPackageDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		/* Looking at the original source in the preview event (before executing the event chain), it will show the exact element that has triggered the mouse click event. */
		DependencyObject original = e.OriginalSource as DependencyObject;

		/* A click on a row's more button opens the row menu and must not reach the DataGrid */
		System.Windows.Controls.Button moreButton = FindAncestor<System.Windows.Controls.Button>(original);
		if (moreButton != null)
		{
			e.Handled = true;
			// Marking the press handled keeps the grid from selecting the row. The menu opens at
			// Input priority, after the current mouse-down handling has finished.
			Dispatcher.BeginInvoke(new System.Action(() => OpenRowMenu(moreButton)), System.Windows.Threading.DispatcherPriority.Input);
			return;
		}

		/* In card and list mode a click toggles the selection of the row under the mouse; the details view keeps the grid's own selection */
		if (_viewMode == AppListViewMode.Details)
			return;

		/* Shift and Ctrl clicks are left to the grid */
		if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != ModifierKeys.None)
			return;

		/* Only single clicks toggle the selection */
		if (e.ClickCount != 1)
			return;

		DataGridRow row = FindAncestor<DataGridRow>(original);
		if (row == null)
			return;

		// In card and list mode the row style binds IsSelected two-way, so this toggle also
		// reaches the item.
		row.IsSelected = !row.IsSelected;
		e.Handled      = true;
	}

	/* A row's more button opens its menu right below it */
	private void RowMoreButton_Click(object sender, RoutedEventArgs e)
	{
		// Mouse presses on this button are already handled in the preview handler, so this path
		// mainly serves activations that do not go through it, such as the keyboard.
		if (sender is not System.Windows.Controls.Button btn)
			return;
		OpenRowMenu(btn);
		e.Handled = true;
	}

	private static void OpenRowMenu(System.Windows.Controls.Button btn)
	{
		// A button without a menu does nothing.
		if (btn.ContextMenu == null)
			return;
		// The menu is placed relative to the button, not at the mouse position.
		btn.ContextMenu.PlacementTarget = btn;
		btn.ContextMenu.Placement       = System.Windows.Controls.Primitives.PlacementMode.Bottom;
		btn.ContextMenu.IsOpen          = true;
	}

	/* Walks up the visual tree (via the logical tree as fallback) and returns the first ancestor of the given type */
	private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
	{
		while (current != null)
		{
			if (current is T hit)
				return hit;

			// Text elements such as Run are not Visuals and have only a logical parent.
			current = current is Visual
				? VisualTreeHelper.GetParent(current)
				: LogicalTreeHelper.GetParent(current);
		}
		return null;
	}

	private void AppPackageDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
	{
		// Raised per cell through the cell style's EventSetter. Handling it stops the same double
		// click from bubbling further up.
		e.Handled = true;
		GridMouseDoubleClick?.Invoke(sender, e);
	}

	private void RowInstallButton_Click(object sender, RoutedEventArgs e)
	{
		RowInstallClick?.Invoke(sender, e);
	}

	private void RowUninstallButton_Click(object sender, RoutedEventArgs e)
	{
		RowUninstallClick?.Invoke(sender, e);
	}

	private void RowUpdateButton_Click(object sender, RoutedEventArgs e)
	{
		RowUpdateClick?.Invoke(sender, e);
	}

	private void RowPropertiesButton_Click(object sender, RoutedEventArgs e)
	{
		RowPropertiesClick?.Invoke(sender, e);
	}

	private void RowModifyButton_Click(object sender, RoutedEventArgs e)
	{
		RowModifyClick?.Invoke(sender, e);
	}
}
