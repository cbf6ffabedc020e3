using System.Windows;
using System.Windows.Interop;
using MelsaRa.Shared.Lib.UI.Support.Help;

namespace MelsaRa.Shared.Lib.UI.ResDict;

/// <summary>
/// The title bar buttons of MetroWindowStyle.
/// </summary>
public partial class WindowStyleHandlers : ResourceDictionary
{
  public WindowStyleHandlers() => InitializeComponent();

  private static Window? WindowOf(object sender) => sender is DependencyObject d ? Window.GetWindow(d) : null;

  private void SystemMenu_Click(object sender, RoutedEventArgs e)
  {
    if (WindowOf(sender) is { } window && sender is FrameworkElement element)
      SystemCommands.ShowSystemMenu(window, element.PointToScreen(new Point(0, element.ActualHeight)) is var p
        ? new Point(p.X / (PresentationSource.FromVisual(window)?.CompositionTarget?.TransformToDevice.M11 ?? 1), p.Y / (PresentationSource.FromVisual(window)?.CompositionTarget?.TransformToDevice.M22 ?? 1))
        : default);
  }

  private void Help_Click(object sender, RoutedEventArgs e)
  {
    if (WindowOf(sender) is { } window)
      HelpProviderBase.ShowOnlineHelpWnd(new WindowInteropHelper(window).Handle);
  }

  private void Minimize_Click(object sender, RoutedEventArgs e)
  {
    if (WindowOf(sender) is { } window) SystemCommands.MinimizeWindow(window);
  }

  private void Maximize_Click(object sender, RoutedEventArgs e)
  {
    if (WindowOf(sender) is { } window) SystemCommands.MaximizeWindow(window);
  }

  private void Restore_Click(object sender, RoutedEventArgs e)
  {
    if (WindowOf(sender) is { } window) SystemCommands.RestoreWindow(window);
  }

  private void Close_Click(object sender, RoutedEventArgs e)
  {
    if (WindowOf(sender) is { } window) SystemCommands.CloseWindow(window);
  }
}
