using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MelsaRa.AppBuster.WinApp.Properties;

namespace MelsaRa.AppBuster.WinApp.UI.Controls
{
  /// <summary>
  /// Chip-strip filter selector for the smart views.
  ///
  /// Chips for features the user can't access are collapsed entirely (via
  /// <see cref="SetChipVisibility"/>), and chips whose backing list ended up empty are hidden too
  /// (via <see cref="SetChipCount"/>). The All chip always stays visible.
  ///
  /// Chips that don't fit into <see cref="ChipStrip"/> are reported to
  /// <c>ChipStrip_OverflowChanged</c>; this control then mirrors the overflow set into the More
  /// menu.
  /// </summary>
  public partial class SmartViewFilterControl : System.Windows.Controls.UserControl
  {
    /// <summary>
    /// Raised only from Select, and only when the view actually changes; setting SelectedView or
    /// calling SetSelectedViewSilent never raises it.
    /// </summary>
    public event System.EventHandler<SmartViewChangedEventArgs> SmartViewChanged;

    private SmartView _selectedView;
    /// <summary>
    /// Unlike Select, this setter never raises SmartViewChanged, and it refreshes the chips only
    /// when the value differs.
    /// </summary>
    public SmartView SelectedView
    {
      get => _selectedView;
      set
      {
        if (_selectedView != value)
        {
          _selectedView = value;
          UpdateFilterButton();
        }
      }
    }

    // Per-view edition visibility + content counts. Views without an entry count as visible and
    // non-empty; the page is expected to call SetChipVisibility / SetChipCount when each one is known.
    private readonly Dictionary<SmartView, bool> _featureVisible = new Dictionary<SmartView, bool>();
    /// <summary>
    /// Item count per view. A zero or negative count hides the chip (except All) and blanks its
    /// count text.
    /// </summary>
    private readonly Dictionary<SmartView, int> _itemCounts = new Dictionary<SmartView, int>();

    // Views currently collapsed into the More sub-menu. Kept in sync via ChipStrip_OverflowChanged;
    // UpdateMoreChip uses it to highlight the More chip when the active view lurks in the overflow.
    private readonly List<SmartView> _overflowViews = new List<SmartView>();

    /// <summary>
    /// Checks the chip matching the initial _selectedView (the enum's default value) before any
    /// selection is made.
    /// </summary>
    public SmartViewFilterControl()
    {
      InitializeComponent();
      UpdateFilterButton();
    }

    /// <summary>
    /// Sets SelectedView without firing SmartViewChanged.
    /// </summary>
    public void SetSelectedViewSilent(SmartView view) => SelectedView = view;

    /// <summary>
    /// A ToggleButton flips its own IsChecked on click. Select always re-runs UpdateFilterButton,
    /// so clicking the active chip leaves it checked instead of toggling it off.
    /// </summary>
    private void Chip_All_Click(object sender, RoutedEventArgs e)            => Select(SmartView.All);
    private void Chip_Updates_Click(object sender, RoutedEventArgs e)        => Select(SmartView.UpdatesAvailable);
    private void Chip_Recommended_Click(object sender, RoutedEventArgs e)    => Select(SmartView.RecommendedRemoval);
    private void Chip_RecentlyInstalled_Click(object sender, RoutedEventArgs e) => Select(SmartView.RecentlyInstalled);
    private void Chip_NewlyDiscovered_Click(object sender, RoutedEventArgs e)=> Select(SmartView.NewlyDiscovered);
    private void Chip_Hidden_Click(object sender, RoutedEventArgs e)         => Select(SmartView.Hidden);
    private void Chip_Orphaned_Click(object sender, RoutedEventArgs e)       => Select(SmartView.Orphaned);
    private void Chip_Defect_Click(object sender, RoutedEventArgs e)         => Select(SmartView.Defect);
    private void Chip_System_Click(object sender, RoutedEventArgs e)         => Select(SmartView.System);
    private void Chip_Framework_Click(object sender, RoutedEventArgs e)      => Select(SmartView.Framework);

    /// <summary>
    /// Mirrors the chip strip's overflow set into the More sub-menu.
    /// </summary>
    private void ChipStrip_OverflowChanged(object sender, IReadOnlyList<UIElement> overflowed)
    {
      // The list is rebuilt from scratch on each report. Elements that map to no view, such as
      // ChipMore itself, are skipped.
      _overflowViews.Clear();
      foreach (UIElement element in overflowed)
      {
        if (GetView(element) is SmartView view)
          _overflowViews.Add(view);
      }
      // _overflowViews must be filled before both calls, since the menu entries and the More
      // highlight are derived from it.
      RebuildMoreMenu();
      UpdateMoreChip();
    }

    private void Chip_More_Click(object sender, RoutedEventArgs e)
    {
      // The click has just toggled ChipMore.IsChecked. This restores it so it again reflects
      // whether the active view is in the overflow set.
      UpdateMoreChip();

      // Empty overflow — leave the menu closed.
      if (MoreMenu.Items.Count == 0)
        return;

      // Opens directly below the More chip with a 4-pixel gap.
      MoreMenu.PlacementTarget = ChipMore;
      MoreMenu.Placement       = PlacementMode.Bottom;
      MoreMenu.VerticalOffset  = 4;
      MoreMenu.IsOpen          = true;
    }

    /// <summary>
    /// Clicking a More-menu entry filters the list the same way a strip chip would.
    /// </summary>
    private void MoreMenuItem_Click(object sender, RoutedEventArgs e)
    {
      // Tag carries the SmartView assigned in RebuildMoreMenu.
      if (sender is MenuItem menuItem && menuItem.Tag is SmartView view)
        Select(view);
    }

    /// <summary>Mirror the current overflow set into the More drop-down. Called only in response to
    /// ChipStrip_OverflowChanged.</summary>
    private void RebuildMoreMenu()
    {
      // Old entries are dropped along with their Click handlers, and each new entry gets its own
      // handler.
      MoreMenu.Items.Clear();
      foreach (SmartView view in _overflowViews)
      {
        MenuItem item = new MenuItem
          {
            Header             = GetViewLabel(view),
            InputGestureText = GetCountText(view),
            IsCheckable        = true,
            IsChecked          = view == _selectedView,
            Tag                = view,
          };
        // The id ends with the enum name, e.g. SmartView.Hidden gives
        // "MainWindow.SmartViewFilter.More.Hidden".
        AutomationProperties.SetAutomationId(item, "MainWindow.SmartViewFilter.More." + view);
        item.Click += MoreMenuItem_Click;
        MoreMenu.Items.Add(item);
      }
    }

    /// <summary>Count text for a view, empty when the count is unknown or zero.</summary>
    private string GetCountText(SmartView view) =>
      _itemCounts.TryGetValue(view, out int count) && count > 0 ? count.ToString() : string.Empty;

    /// <summary>
    /// Refreshes the More chip's IsChecked state and re-checks every menu entry against
    /// SelectedView.
    /// </summary>
    private void UpdateMoreChip()
    {
      // Highlights the More chip whenever the active view lives in the overflow set, so the strip
      // still visually indicates which filter is on even when the active chip is collapsed out.
      ChipMore.IsChecked = _overflowViews.Contains(_selectedView);

      // Entries are re-checked so that at most one, the active view, shows a check mark.
      foreach (object item in MoreMenu.Items)
      {
        if (item is MenuItem menuItem && menuItem.Tag is SmartView view)
          menuItem.IsChecked = (view == _selectedView);
      }
    }

    /// <summary>Selects a view, updates the chips and fires SmartViewChanged if it changed.</summary>
    private void Select(SmartView view)
    {
      // Captured before the assignment so the event fires only on a real change, while the chips
      // are refreshed either way.
      bool changed = _selectedView != view;
      _selectedView = view;
      UpdateFilterButton();
      if (changed)
        SmartViewChanged?.Invoke(this, new SmartViewChangedEventArgs(view));
    }

    /// <summary>Toggle visibility of a chip by edition gate. Collapsed chips don't take layout space.</summary>
    public void SetChipVisibility(SmartView view, bool visible)
    {
      // Stored before applying, because ApplyItemVisibility reads the gate back from the
      // dictionary.
      _featureVisible[view] = visible;
      ApplyItemVisibility(view);
    }

    /// <summary>Reflect the current item count for a view: text on the chip if visible, plus the
    /// data-driven half of the visibility decision (hide on zero), plus mirror the count into the
    /// matching More-menu entry's InputGestureText so it stays in sync after an overflow toggle.</summary>
    public void SetChipCount(SmartView view, int count)
    {
      // Stored first because GetCountText and HasItems read the dictionary. For example, a count
      // of 0 blanks the chip text and collapses the chip.
      _itemCounts[view] = count;
      if (GetCountTextBlock(view) is TextBlock tb)
        tb.Text = count > 0 ? count.ToString() : string.Empty;

      // Only the entry for this view is touched. If the view is not currently in the overflow,
      // nothing here changes.
      foreach (object item in MoreMenu.Items)
      {
        if (item is MenuItem menuItem && menuItem.Tag is SmartView menuView && menuView == view)
          menuItem.InputGestureText = GetCountText(view);
      }

      // Called last so that the hide-on-zero decision sees the count just stored.
      ApplyItemVisibility(view);
    }

    /// <summary>
    /// No entry means visible, so chips stay shown until the page reports a gate.
    /// </summary>
    private bool IsEditionVisible(SmartView view) =>
      !_featureVisible.TryGetValue(view, out bool v) || v;

    private bool HasItems(SmartView view) =>
      !_itemCounts.TryGetValue(view, out int c) || c > 0; // unknown count = show

    private void ApplyItemVisibility(SmartView view)
    {
      // Views without a chip mapping are ignored.
      if (!(GetChip(view) is ToggleButton chip))
        return;
      // All is shown regardless of gate or count. Every other chip needs both a passing edition
      // gate and a known count above zero, or an unknown count.
      bool show = view == SmartView.All || (IsEditionVisible(view) && HasItems(view));
      chip.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private ToggleButton GetChip(SmartView view) => view switch
    {
      SmartView.All                => ChipAll,
      SmartView.UpdatesAvailable   => ChipUpdates,
      SmartView.RecommendedRemoval => ChipRecommended,
      SmartView.RecentlyInstalled  => ChipRecentlyInstalled,
      SmartView.NewlyDiscovered    => ChipNewlyDiscovered,
      SmartView.Hidden             => ChipHidden,
      SmartView.Orphaned           => ChipOrphaned,
      SmartView.Defect             => ChipDefect,
      SmartView.System             => ChipSystem,
      SmartView.Framework          => ChipFramework,
      _                            => null,
    };

    /// <summary>
    /// Reverse lookup by scanning every enum value. Returns null for any element that is not one of
    /// the view chips.
    /// </summary>
    private SmartView? GetView(UIElement element)
    {
      foreach (SmartView view in System.Enum.GetValues<SmartView>())
      {
        // Compares references, so only the exact chip instance matches.
        if (GetChip(view) == element)
          return view;
      }
      return null;
    }

    private TextBlock GetCountTextBlock(SmartView view) => view switch
    {
      SmartView.All                => CountAll,
      SmartView.UpdatesAvailable   => CountUpdates,
      SmartView.RecommendedRemoval => CountRecommended,
      SmartView.RecentlyInstalled  => CountRecentlyInstalled,
      SmartView.NewlyDiscovered    => CountNewlyDiscovered,
      SmartView.Hidden             => CountHidden,
      SmartView.Orphaned           => CountOrphaned,
      SmartView.Defect             => CountDefect,
      SmartView.System             => CountSystem,
      SmartView.Framework          => CountFramework,
      _                            => null,
    };

    /// <summary>
    /// Values without a mapping fall back to the All label.
    /// </summary>
    private static string GetViewLabel(SmartView view) => view switch
    {
      SmartView.All                => Properties.Resources.SmartView_All,
      SmartView.UpdatesAvailable   => Properties.Resources.SmartView_UpdatesAvailable,
      SmartView.RecommendedRemoval => Properties.Resources.SmartView_RecommendedRemoval,
      SmartView.RecentlyInstalled  => Properties.Resources.SmartView_RecentlyInstalled,
      SmartView.NewlyDiscovered    => Properties.Resources.SmartView_NewlyDiscovered,
      SmartView.Hidden             => Properties.Resources.SmartView_Hidden,
      SmartView.Orphaned           => Properties.Resources.SmartView_Orphaned,
      SmartView.Defect             => Properties.Resources.SmartView_Defect,
      SmartView.System             => Properties.Resources.SmartView_System,
      SmartView.Framework          => Properties.Resources.SmartView_Framework,
      _                            => Properties.Resources.SmartView_All
    };

    /// <summary>
    /// Checks the chip of the active view and unchecks all others, then refreshes the More chip.
    /// </summary>
    private void UpdateFilterButton()
    {
      // At most one chip ends up checked. If the selected view has no chip, none are.
      ChipAll.IsChecked               = _selectedView == SmartView.All;
      ChipUpdates.IsChecked           = _selectedView == SmartView.UpdatesAvailable;
      ChipRecommended.IsChecked       = _selectedView == SmartView.RecommendedRemoval;
      ChipRecentlyInstalled.IsChecked = _selectedView == SmartView.RecentlyInstalled;
      ChipNewlyDiscovered.IsChecked   = _selectedView == SmartView.NewlyDiscovered;
      ChipHidden.IsChecked            = _selectedView == SmartView.Hidden;
      ChipOrphaned.IsChecked          = _selectedView == SmartView.Orphaned;
      ChipDefect.IsChecked            = _selectedView == SmartView.Defect;
      ChipSystem.IsChecked            = _selectedView == SmartView.System;
      ChipFramework.IsChecked         = _selectedView == SmartView.Framework;

      // The lit chip needs to be visible somewhere — either directly in the strip or via the
      // More chip if it landed in the overflow set.
      UpdateMoreChip();
    }
  }

  /// <summary>
  /// Carries the newly selected view. It is created only when the selection actually changes.
  /// </summary>
  public sealed class SmartViewChangedEventArgs : System.EventArgs
  {
    public SmartView View { get; }

    public SmartViewChangedEventArgs(SmartView view)
    {
      View = view;
    }
  }
}
