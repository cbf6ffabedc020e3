using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>
/// A window's Win32 placement (state, minimized point, maximized point, normal rectangle) as a
/// string, "showCmd,minX,minY,maxX,maxY,left,top,right,bottom", that the settings keep.
/// </summary>
public static class WindowPlacement
{
  private const int SW_SHOWNORMAL = 1;
  private const int SW_SHOWMINIMIZED = 2;

  /// <summary>
  /// Restores the placement; a minimized one comes back normal unless minimizeWindow is set. A
  /// malformed string is ignored.
  /// </summary>
  public static void SetPlacementList(IntPtr windowHandle, string placementList, bool minimizeWindow)
  {
    // The string is written with the invariant culture, so it is parsed the same way whatever the
    // current locale is. An empty string from GetPlacementList splits into one part and is ignored
    // here.
    var parts = placementList.Split(',');
    if (windowHandle == IntPtr.Zero || parts.Length != 9 || !parts.All(p => int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
      return;
    // Every part has already passed TryParse, so int.Parse cannot throw here.
    var v = parts.Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
    var placement = new WINDOWPLACEMENT
    {
      length = Marshal.SizeOf<WINDOWPLACEMENT>(),
      showCmd = v[0] == SW_SHOWMINIMIZED && !minimizeWindow ? SW_SHOWNORMAL : v[0],
      minPosition = new POINT(v[1], v[2]),
      maxPosition = new POINT(v[3], v[4]),
      normalPosition = new RECT(v[5], v[6], v[7], v[8]),
    };
    SetWindowPlacement(windowHandle, ref placement);
  }

  public static string GetPlacementList(IntPtr windowHandle)
  {
    // Win32 expects length to hold the structure size before the call.
    var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
    if (windowHandle == IntPtr.Zero || !GetWindowPlacement(windowHandle, ref placement))
      return string.Empty;
    // The order must match v[0]..v[8] in SetPlacementList, or a saved placement comes back
    // scrambled.
    return string.Join(",", new[]
    {
      placement.showCmd, placement.minPosition.X, placement.minPosition.Y, placement.maxPosition.X, placement.maxPosition.Y,
      placement.normalPosition.Left, placement.normalPosition.Top, placement.normalPosition.Right, placement.normalPosition.Bottom,
    }.Select(i => i.ToString(CultureInfo.InvariantCulture)));
  }

  /// <summary>
  /// A borderless (WindowStyle None) window maximizes over the taskbar; this keeps it inside the
  /// work area of its monitor.
  /// </summary>
  public static void CompatibilityMaximizedNoneWindow(Window window)
  {
    var handle = new WindowInteropHelper(window).Handle;
    // The handle is zero until the window's HWND exists, and then no hook is added. Call this once
    // the source is initialized.
    if (handle == IntPtr.Zero)
      return;
    HwndSource.FromHwnd(handle)?.AddHook(KeepInWorkArea);
  }

  private const int WM_GETMINMAXINFO = 0x0024;
  private const int MONITOR_DEFAULTTONEAREST = 2;

  private static IntPtr KeepInWorkArea(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
  {
    if (msg != WM_GETMINMAXINFO)
      return IntPtr.Zero;
    var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
    var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
    if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref info))
    {
      var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
      // The maximized position is relative to the monitor's origin. For example, a 1920x1080
      // monitor with a 40-pixel taskbar at the bottom has work area (0,0,1920,1040), giving
      // position (0,0) and size 1920x1040.
      mmi.ptMaxPosition = new POINT(info.rcWork.Left - info.rcMonitor.Left, info.rcWork.Top - info.rcMonitor.Top);
      mmi.ptMaxSize = new POINT(info.rcWork.Right - info.rcWork.Left, info.rcWork.Bottom - info.rcWork.Top);
      Marshal.StructureToPtr(mmi, lParam, true);
    }
    // handled stays false, so the message carries on with the edited values.
    return IntPtr.Zero;
  }

  /// <summary>
  /// These structs mirror the Win32 layouts field for field, so their fields must not be reordered.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct POINT(int x, int y) { public int X = x; public int Y = y; }

  [StructLayout(LayoutKind.Sequential)]
  private struct RECT(int left, int top, int right, int bottom) { public int Left = left, Top = top, Right = right, Bottom = bottom; }

  [StructLayout(LayoutKind.Sequential)]
  private struct WINDOWPLACEMENT
  {
    public int length, flags, showCmd;
    public POINT minPosition, maxPosition;
    public RECT normalPosition;
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct MINMAXINFO { public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize; }

  [StructLayout(LayoutKind.Sequential)]
  private struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public int dwFlags; }

  [DllImport("user32.dll")] private static extern bool SetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT placement);
  [DllImport("user32.dll")] private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT placement);
  [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);
  [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
}
