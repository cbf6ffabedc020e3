/*
 * Reports whether Shift is held right now by reading its Win32 key state.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace MelsaRa.AppBuster.WinApp.Support
{
  public class KeyboardHelper
  {
    private const Int32 VK_SHIFT = 16;

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int nVirtKey);

    public static bool IsShiftKeyPressed()
    {
      // The key is down when the high bit of the returned short is set.
      return (GetKeyState(VK_SHIFT) & 0x8000) == 0x8000;
    }
  }
}
