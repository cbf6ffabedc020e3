/*
 * Extension methods let a WPF window save and restore its placement as a string by passing its
 * native handle to WindowPlacement.
 */
using System.Windows;
using System.Windows.Interop;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.AppBuster.WinApp;

public static class MainWindowEx
{
    public static void SetPlacement(this Window window, string placementList, bool minimizeWindow)
    {
        // Handle stays zero until the native window exists, so call this after SourceInitialized.
        var handle = new WindowInteropHelper(window).Handle;
        WindowPlacement.SetPlacementList(handle, placementList, minimizeWindow);
    }

    public static string GetPlacement(this Window window)
    {
        // (determine the window handle)
        var handle = new WindowInteropHelper(window).Handle;
        return WindowPlacement.GetPlacementList(handle);
    }
}
