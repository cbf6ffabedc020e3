using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions;

/// <summary>
/// Window set-up for the program's main window with its own title bar.
/// </summary>
public static class MetroWindowExtensions
{
  private const int WM_NCHITTEST = 0x0084;
  private const int WM_NCLBUTTONDOWN = 0x00A1;
  private const int WM_NCLBUTTONUP = 0x00A2;
  private const int HTMAXBUTTON = 9;

  /// <summary>
  /// Maximized, the window stays inside the work area (the taskbar stays visible).
  /// </summary>
  public static void InitMaximizeWindow(this Window window) => WindowPlacement.CompatibilityMaximizedNoneWindow(window);

  /// <summary>
  /// A second start of the program brings this window to the front (see SingleInstance).
  /// </summary>
  public static void InitSingleInstance(this Window window)
  {
    var message = SingleInstance.ActivateMessage;
    HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.AddHook((IntPtr _, int msg, IntPtr _, IntPtr _, ref bool handled) =>
    {
      if (msg == message && message != 0)
      {
        if (window.WindowState == WindowState.Minimized)
          window.WindowState = WindowState.Normal;
        window.Show();
        window.Activate();
        handled = true;
      }
      return IntPtr.Zero;
    });
  }

  /// <summary>
  /// Windows 11 offers its snap layouts over the title bar's own maximize button: the button tells
  /// Windows it is the maximize button.
  /// </summary>
  public static void InitSnapLayout(this Window window)
  {
    HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.AddHook((IntPtr _, int msg, IntPtr _, IntPtr lParam, ref bool handled) =>
    {
      if (msg is not (WM_NCHITTEST or WM_NCLBUTTONDOWN or WM_NCLBUTTONUP))
        return IntPtr.Zero;
      var button = MaximizeButton(window);
      if (button == null)
        return IntPtr.Zero;
      var screen = new Point((short)(lParam.ToInt64() & 0xFFFF), (short)((lParam.ToInt64() >> 16) & 0xFFFF));
      Point local;
      try { local = button.PointFromScreen(screen); }
      catch (InvalidOperationException) { return IntPtr.Zero; }
      if (local.X < 0 || local.Y < 0 || local.X > button.ActualWidth || local.Y > button.ActualHeight)
        return IntPtr.Zero;
      handled = true;
      if (msg == WM_NCLBUTTONUP)
        window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
      return msg == WM_NCHITTEST ? new IntPtr(HTMAXBUTTON) : IntPtr.Zero;
    });
  }

  private static FrameworkElement? MaximizeButton(Window window)
  {
    foreach (var name in new[] { "PART_MAXIMIZE", "PART_RESTORE" })
      if (window.Template?.FindName(name, window) is FrameworkElement { IsVisible: true } part)
        return part;
    return null;
  }
}
