/*
 * Shows the program's update state as a bar built entirely in code. Setting Updater on the outer
 * bar creates a view model for the inner control, and the inner control binds its text and button
 * to that view model. The control is shown only while the view model's IsVisible is true, and this
 * is checked again on each of the view model's PropertyChanged events.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MelsaRa.Shared.Lib.Install;

namespace MelsaRa.Shared.Lib.Products.Controls.AppUpdate;

/// <summary>
/// The status bar of the program's update: hidden while there is nothing to say, a line and a
/// button when an update is available, a failure line after a failed check.
/// </summary>
public class AppUpdateStatusBar : UserControl
{
  private AppUpdater? _Updater;

  public AppUpdateStatusBar()
  {
    Content = UpdateStatus;
  }

  public AppUpdateStatusControl UpdateStatus { get; } = new();

  public Func<string>? ProductName { get; set; }

  public Func<bool>? CanInstallNow { get; set; }

  /// <summary>
  /// Raised once an update is staged and the program should exit for it.
  /// </summary>
  public event EventHandler? ExitRequested;

  public AppUpdater? Updater
  {
    get => _Updater;
    set
    {
      _Updater = value;
      // The lambdas read ProductName, CanInstallNow and ExitRequested each time they run, so
      // handlers set after Updater still apply. A missing CanInstallNow allows installing. Setting
      // null clears the view model, which collapses the bar.
      UpdateStatus.ViewModel = value == null ? null : new AppUpdateViewModel(value,
        () => ProductName?.Invoke() ?? string.Empty,
        () => CanInstallNow?.Invoke() ?? true,
        () => ExitRequested?.Invoke(this, EventArgs.Empty));
    }
  }
}

/// <summary>
/// The bar's content, bound to its view model.
/// </summary>
public class AppUpdateStatusControl : UserControl
{
  private AppUpdateViewModel? _ViewModel;

  public AppUpdateStatusControl()
  {
    var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    text.SetBinding(TextBlock.TextProperty, new Binding(nameof(AppUpdateViewModel.StatusText)));
    var action = new Button { Margin = new Thickness(12, 0, 0, 0), Padding = new Thickness(12, 2, 12, 2) };
    action.SetBinding(ContentProperty, new Binding(nameof(AppUpdateViewModel.ButtonText)));
    // ButtonText is null unless an update is available and the bar is not dismissed; then the
    // action button is removed from the layout.
    action.SetBinding(VisibilityProperty, new Binding(nameof(AppUpdateViewModel.ButtonText)) { Converter = new NullToCollapsed() });
    // Clicks before a view model is set do nothing.
    action.Click += async (_, _) => { if (_ViewModel != null) await _ViewModel.ClickAsync(); };
    var dismiss = new Button { Content = Properties.Resources.AppUpdate_Dismiss, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 2, 12, 2) };
    dismiss.Click += (_, _) => _ViewModel?.Dismiss();

    var panel = new DockPanel { Margin = new Thickness(12, 6, 12, 6) };
    var buttons = new StackPanel { Orientation = Orientation.Horizontal };
    buttons.Children.Add(action);
    buttons.Children.Add(dismiss);
    // The docked buttons are added before the text, so the text, as the last child, fills the
    // remaining width and wraps.
    DockPanel.SetDock(buttons, Dock.Right);
    panel.Children.Add(buttons);
    panel.Children.Add(text);
    var border = new Border { Child = panel, BorderThickness = new Thickness(0, 1, 0, 0) };
    // Resource references follow later changes of these brushes; an undefined key leaves the brush
    // unset.
    border.SetResourceReference(Border.BackgroundProperty, "CardSurfaceBrush");
    border.SetResourceReference(Border.BorderBrushProperty, "CardStrokeBrush");
    Content = border;
    Visibility = Visibility.Collapsed;
  }

  public AppUpdateViewModel? ViewModel
  {
    get => _ViewModel;
    internal set
    {
      // Unsubscribing first stops a replaced view model from still toggling this control.
      if (_ViewModel != null)
        _ViewModel.PropertyChanged -= OnChanged;
      _ViewModel = value;
      DataContext = value;
      if (value != null)
        value.PropertyChanged += OnChanged;
      // Assigning a view model raises no event, so visibility is computed here; a view model whose
      // updater already reports UpdateAvailable shows the bar at once.
      UpdateVisibility();
    }
  }

  // The updater reports from its worker threads.
  private void OnChanged(object? sender, PropertyChangedEventArgs e) => Dispatcher.BeginInvoke(UpdateVisibility);

  private void UpdateVisibility() => Visibility = _ViewModel?.IsVisible == true ? Visibility.Visible : Visibility.Collapsed;

  private sealed class NullToCollapsed : IValueConverter
  {
    /// <summary>
    /// Any non-null value shows the target, an empty string included.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
      value == null ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
      throw new NotSupportedException();
  }
}
