using MelsaRa.Shared.Lib.UI.Support;
using PresentationMedia = global::System.Windows.Media;

namespace MelsaRa.AppBuster.WinApp.Support
{
  /// <summary>
  /// Process-cached source for the Windows UAC shield. Loaded once on first access, then handed out
  /// to every caller, so the OS's icon extractor is not hit again for each one.
  /// </summary>
  internal static class UacShield
  {
    private static bool _loaded;
    private static PresentationMedia.ImageSource _image;

    public static PresentationMedia.ImageSource Image
    {
      get
      {
        // The flag is set before the load, so a failed load is never retried and later callers get
        // null.
        if (!_loaded)
        {
          _loaded = true;
          try { _image = StockIcons.GetUACShieldImage().Source; }
          catch { _image = null; }      // OS hiccup — caller falls back to no shield
        }
        return _image;
      }
    }
  }
}
