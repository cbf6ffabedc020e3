using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>
/// A DataGrid that keeps its sort (and its filter) when its items are replaced, and sorts by two
/// columns on request.
/// </summary>
public class SortKeepingDataGrid : DataGrid
{
  /// <summary>
  /// The wanted sort, applied again each time ItemsSource changes. Both Sort and header clicks set
  /// it.
  /// </summary>
  private List<SortDescription> _Sort = [];
  private Func<object, bool>? _FilterItemCallback;

  /// <summary>
  /// Which rows are shown; RefreshFilter applies a change.
  /// </summary>
  public Func<object, bool>? FilterItemCallback
  {
    get => _FilterItemCallback;
    set => _FilterItemCallback = value;
  }

  /// <summary>
  /// Copied to a local so the filter keeps the callback current at this call; a later change takes
  /// effect only on the next RefreshFilter.
  /// </summary>
  public void RefreshFilter()
  {
    var callback = _FilterItemCallback;
    Items.Filter = callback == null ? null : item => callback(item);
    Items.Refresh();
  }

  /// <summary>
  /// Sorts by the column, then by the second one (index -1: none). Without force a sort that is
  /// already in place is not applied again.
  /// </summary>
  public void Sort(int columnIndex, ListSortDirection direction, int secondColumnIndex, ListSortDirection secondDirection, bool force = false)
  {
    var sort = new List<SortDescription>();
    // Indexes out of range and columns without a sort path are skipped. (2, -1) sorts by column 2
    // alone, and two invalid indexes clear the sort.
    foreach (var (index, dir) in new[] { (columnIndex, direction), (secondColumnIndex, secondDirection) })
    {
      if (index >= 0 && index < Columns.Count && SortPathOf(Columns[index]) is { Length: > 0 } path)
        sort.Add(new SortDescription(path, dir));
    }
    // SortDescription compares by path and direction, so an equal request leaves the view
    // untouched.
    if (!force && sort.SequenceEqual(_Sort))
      return;
    _Sort = sort;
    ApplySort();
  }

  protected override void OnSorting(DataGridSortingEventArgs eventArgs)
  {
    base.OnSorting(eventArgs);
    // Keep what the header click applied, so that replacing the items restores it.
    _Sort = Items.SortDescriptions.ToList();
  }

  protected override void OnItemsSourceChanged(System.Collections.IEnumerable oldValue, System.Collections.IEnumerable newValue)
  {
    base.OnItemsSourceChanged(oldValue, newValue);
    // A new source resets the view's sort and filter, so both are applied again.
    ApplySort();
    if (_FilterItemCallback != null)
      RefreshFilter();
  }

  private void ApplySort()
  {
    // Deferred so that clearing and adding sort the rows only once.
    using (Items.DeferRefresh())
    {
      Items.SortDescriptions.Clear();
      foreach (var description in _Sort)
        Items.SortDescriptions.Add(description);
    }
    // The header arrows do not follow SortDescriptions by themselves. Columns outside the sort
    // lose their arrow.
    foreach (var column in Columns)
    {
      var match = _Sort.FirstOrDefault(s => s.PropertyName == SortPathOf(column));
      // A default SortDescription, meaning no match, has a null PropertyName.
      column.SortDirection = match.PropertyName != null ? match.Direction : null;
    }
  }

  /// <summary>
  /// SortMemberPath comes first, else the path of a bound column's Binding; other columns give
  /// null.
  /// </summary>
  private static string? SortPathOf(DataGridColumn column) =>
    !string.IsNullOrEmpty(column.SortMemberPath) ? column.SortMemberPath
      : (column as DataGridBoundColumn)?.Binding is Binding binding ? binding.Path?.Path : null;
}

public enum InfoPanelStatus
{
  Info,
  Warning,
  Error,
}

/// <summary>
/// A text with an info, warning or error look.
/// </summary>
public class InfoPanelControl : UserControl
{
  /// <summary>
  /// A null Text is shown as empty.
  /// </summary>
  public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(InfoPanelControl),
    new PropertyMetadata(string.Empty, (d, e) => ((InfoPanelControl)d)._Text.SetFormattedText((string?)e.NewValue ?? string.Empty)));

  public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(nameof(Status), typeof(InfoPanelStatus), typeof(InfoPanelControl),
    new PropertyMetadata(InfoPanelStatus.Info, (d, _) => ((InfoPanelControl)d).UpdateLook()));

  private readonly TextBlock _Text = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
  private readonly TextBlock _Glyph = new() { FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 16, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
  private readonly Border _Border = new() { CornerRadius = new CornerRadius(4), Padding = new Thickness(12, 8, 12, 8), BorderThickness = new Thickness(1) };

  public InfoPanelControl()
  {
    var panel = new DockPanel();
    DockPanel.SetDock(_Glyph, Dock.Left);
    panel.Children.Add(_Glyph);
    panel.Children.Add(_Text);
    _Border.Child = panel;
    Content = _Border;
    // The look is set again once loaded. In the constructor the control is not yet in the window,
    // so theme resources may not be found and the light colours are used.
    Loaded += (_, _) => UpdateLook();
    UpdateLook();
  }

  public string Text
  {
    get => (string)GetValue(TextProperty);
    set => SetValue(TextProperty, value);
  }

  public InfoPanelStatus Status
  {
    get => (InfoPanelStatus)GetValue(StatusProperty);
    set => SetValue(StatusProperty, value);
  }

  private void UpdateLook()
  {
    // Each status gives a glyph from the icon font, plus a theme brush key and a light colour for
    // each of the two brushes. Any status not listed looks like Info.
    var (glyph, background, stroke, lightBackground, lightStroke) = Status switch
    {
      InfoPanelStatus.Warning => ("\uE7BA", "InfoPanelWarningBrush", "InfoPanelWarningStrokeBrush", Color.FromRgb(0xFF, 0xF4, 0xCE), Color.FromRgb(0xF0, 0xD7, 0x7A)),
      InfoPanelStatus.Error => ("\uEA39", "InfoPanelErrorBrush", "InfoPanelErrorStrokeBrush", Color.FromRgb(0xFD, 0xE7, 0xE9), Color.FromRgb(0xF1, 0xB8, 0xBE)),
      _ => ("\uE946", "InfoPanelInfoBrush", "InfoPanelInfoStrokeBrush", Color.FromRgb(0xF0, 0xF6, 0xFC), Color.FromRgb(0xC7, 0xDD, 0xF2)),
    };
    _Glyph.Text = glyph;
    SetBrush(Border.BackgroundProperty, background, lightBackground);
    SetBrush(Border.BorderBrushProperty, stroke, lightStroke);
  }

  /// <summary>
  /// The theme's brush; a light one in a window without a theme.
  /// </summary>
  private void SetBrush(DependencyProperty property, string key, Color light)
  {
    // A found key is bound by reference and follows theme changes. A fixed brush does not, until
    // UpdateLook runs again.
    if (TryFindResource(key) != null)
      _Border.SetResourceReference(property, key);
    else
      _Border.SetValue(property, new SolidColorBrush(light));
  }
}

/// <summary>
/// The search box of the main window's title bar: ApplyFilter is raised once typing has paused
/// for AutoFireMilliseconds, and at once on Enter. Its parts are named: "InnerFilterControl"
/// holds "Filter" (the text box), "FilterReset" and "FilterStop".
/// </summary>
public class TitleBarFilterControl : UserControl
{
  private readonly TextBox _Filter = new() { MinWidth = 220, VerticalContentAlignment = VerticalAlignment.Center };
  private readonly Button _Reset = new() { Content = "\uE711", Visibility = Visibility.Collapsed };
  private readonly Button _Stop = new() { Content = "\uE71A", Visibility = Visibility.Collapsed };
  private readonly DispatcherTimer _Timer = new();
  private string _AppliedText = string.Empty;

  public TitleBarFilterControl()
  {
    foreach (var button in new[] { _Reset, _Stop })
    {
      button.FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
      button.SetResourceReference(StyleProperty, "TitleBarButtonStyle");
    }
    _Reset.ToolTip = Properties.Resources.Filter_Reset;
    _Stop.ToolTip = Properties.Resources.Filter_Stop;
    _Filter.ToolTip = Properties.Resources.Filter_Placeholder;
    _Filter.SetResourceReference(StyleProperty, "TitleBarFilterTextBoxStyle");

    var inner = new DockPanel { LastChildFill = true };
    // Right-docked children line up from the right in the order they are added. Stop is outermost,
    // Reset sits to its left, and the text box, added last, fills the rest.
    DockPanel.SetDock(_Stop, Dock.Right);
    DockPanel.SetDock(_Reset, Dock.Right);
    inner.Children.Add(_Stop);
    inner.Children.Add(_Reset);
    inner.Children.Add(_Filter);
    // The parts resolve by name within "InnerFilterControl", which itself resolves within this
    // control's own scope, so none of these names mixes with the window's.
    var innerScope = new NameScope();
    NameScope.SetNameScope(inner, innerScope);
    innerScope.RegisterName("Filter", _Filter);
    innerScope.RegisterName("FilterReset", _Reset);
    innerScope.RegisterName("FilterStop", _Stop);
    var scope = new NameScope();
    NameScope.SetNameScope(this, scope);
    scope.RegisterName("InnerFilterControl", inner);
    Content = inner;

    _Timer.Tick += (_, _) => Fire();
    // Every change restarts the timer, so the filter applies AutoFireMilliseconds after the last
    // keystroke. Stop shows while a search is pending.
    _Filter.TextChanged += (_, _) =>
    {
      _Reset.Visibility = _Filter.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
      _Stop.Visibility = Visibility.Visible;
      _Timer.Stop();
      _Timer.Start();
    };
    _Filter.KeyDown += (_, e) =>
    {
      // Clear raises TextChanged, which restarts the timer, and Fire right after stops it again.
      // The same holds for Reset, so each raises the event only once.
      if (e.Key == Key.Enter) { Fire(); e.Handled = true; }
      else if (e.Key == Key.Escape) { _Filter.Clear(); Fire(); e.Handled = true; }
    };
    _Reset.Click += (_, _) => { _Filter.Clear(); Fire(); _Filter.Focus(); };
    // Stop drops the pending search and keeps the one applied last.
    _Stop.Click += (_, _) => { _Timer.Stop(); _Stop.Visibility = Visibility.Collapsed; };
    AutoFireMilliseconds = 500;
  }

  public event EventHandler? ApplyFilter;

  public int AutoFireMilliseconds
  {
    get => (int)_Timer.Interval.TotalMilliseconds;
    // Values below 1 become 1 millisecond.
    set => _Timer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, value));
  }

  public string FilterText => _Filter.Text;

  /// <summary>
  /// Ctrl+F anywhere in the window puts the focus into the search box.
  /// </summary>
  public void HookCtrlF(Window window)
  {
    // PreviewKeyDown sees the key before the focused control does, and marking it handled keeps it
    // from going further.
    window.PreviewKeyDown += (_, e) =>
    {
      if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
      {
        _Filter.Focus();
        _Filter.SelectAll();
        e.Handled = true;
      }
    };
  }

  private void Fire()
  {
    _Timer.Stop();
    _Stop.Visibility = Visibility.Collapsed;
    // The same non-empty text is not applied twice, for example when the text is edited back to
    // the applied one. Empty text always raises the event.
    if (_Filter.Text == _AppliedText && _Filter.Text.Length > 0)
      return;
    _AppliedText = _Filter.Text;
    ApplyFilter?.Invoke(this, EventArgs.Empty);
  }
}
