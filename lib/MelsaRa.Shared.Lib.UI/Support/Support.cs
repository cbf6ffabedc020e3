using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.Shared.Lib.UI.Support;

public static class StockIcons
{
  private const uint SIID_SHIELD = 77;
  private const uint SHGSI_ICON = 0x100;
  private const uint SHGSI_SMALLICON = 0x1;

  /// <summary>
  /// Windows' UAC shield, small size.
  /// </summary>
  public static Image GetUACShieldImage()
  {
    var info = new SHSTOCKICONINFO { cbSize = (uint)Marshal.SizeOf<SHSTOCKICONINFO>() };
    Marshal.ThrowExceptionForHR(SHGetStockIconInfo(SIID_SHIELD, SHGSI_ICON | SHGSI_SMALLICON, ref info));
    try
    {
      var source = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
      source.Freeze();
      return new Image { Source = source, Width = 16, Height = 16 };
    }
    finally
    {
      DestroyIcon(info.hIcon);
    }
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct SHSTOCKICONINFO
  {
    public uint cbSize;
    public IntPtr hIcon;
    public int iSysIconIndex;
    public int iIcon;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szPath;
  }

  [DllImport("shell32.dll")] private static extern int SHGetStockIconInfo(uint siid, uint flags, ref SHSTOCKICONINFO info);
  [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr icon);
}

/// <summary>
/// Shows the wait cursor until disposed.
/// </summary>
public sealed class WaitCursor : IDisposable
{
  private readonly Cursor? _Previous = Mouse.OverrideCursor;

  public WaitCursor() => Mouse.OverrideCursor = Cursors.Wait;

  public void Dispose() => Mouse.OverrideCursor = _Previous;
}

public static class WindowEx
{
  /// <summary>
  /// Centres the window on its owner, or on the screen when it has none.
  /// </summary>
  public static void CenterWindow(this Window window)
  {
    if (window.Owner != null)
      CenterOnOwner(window, true);
    else
      window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
  }

  /// <summary>
  /// Centres the window on its owner; without an owner on the screen, unless onlyIfOwnerSet.
  /// </summary>
  public static void CenterOnOwner(Window window, bool onlyIfOwnerSet)
  {
    if (window.Owner != null)
      window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
    else if (!onlyIfOwnerSet)
      window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
  }
}

/// <summary>
/// The inline markup of the program's texts: &lt;b&gt;, &lt;i&gt;, &lt;u&gt;, &lt;br/&gt; and the
/// search highlight &lt;hl&gt;; line breaks stay line breaks, anything else is plain text.
/// </summary>
public static class TextBlockHelper
{
  public static void SetFormattedText(this TextBlock textBlock, string text)
  {
    textBlock.Inlines.Clear();
    foreach (var (part, bold, italic, underline, highlight, lineBreak) in Parse(text ?? string.Empty))
    {
      if (lineBreak)
      {
        textBlock.Inlines.Add(new LineBreak());
        continue;
      }
      Inline run = new Run(part);
      if (bold) run = new Bold(run);
      if (italic) run = new Italic(run);
      if (underline) run = new Underline(run);
      if (highlight)
      {
        run.SetResourceReference(TextElement.BackgroundProperty, "HighlightBackgroundBrush");
        run.FontWeight = FontWeights.SemiBold;
      }
      textBlock.Inlines.Add(run);
    }
  }

  /// <summary>
  /// The text's pieces with the formatting that applies to each.
  /// </summary>
  internal static List<(string Text, bool Bold, bool Italic, bool Underline, bool Highlight, bool LineBreak)> Parse(string text)
  {
    var parts = new List<(string, bool, bool, bool, bool, bool)>();
    int bold = 0, italic = 0, underline = 0, highlight = 0;
    var current = new System.Text.StringBuilder();
    void Flush()
    {
      if (current.Length > 0)
        parts.Add((current.ToString(), bold > 0, italic > 0, underline > 0, highlight > 0, false));
      current.Clear();
    }
    for (var i = 0; i < text.Length; i++)
    {
      if (text[i] == '\n' || text[i] == '\r')
      {
        Flush();
        if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
          i++;
        parts.Add((string.Empty, false, false, false, false, true));
        continue;
      }
      if (text[i] == '<' && text.IndexOf('>', i) is var end and > 0)
      {
        var tag = text[(i + 1)..end].Replace(" ", string.Empty).ToLowerInvariant();
        var known = true;
        switch (tag)
        {
          case "b": Flush(); bold++; break;
          case "/b": Flush(); bold = Math.Max(0, bold - 1); break;
          case "i": Flush(); italic++; break;
          case "/i": Flush(); italic = Math.Max(0, italic - 1); break;
          case "u": Flush(); underline++; break;
          case "/u": Flush(); underline = Math.Max(0, underline - 1); break;
          case "hl": Flush(); highlight++; break;
          case "/hl": Flush(); highlight = Math.Max(0, highlight - 1); break;
          case "br" or "br/": Flush(); parts.Add((string.Empty, false, false, false, false, true)); break;
          default: known = false; break;
        }
        if (known)
        {
          i = end;
          continue;
        }
      }
      current.Append(text[i]);
    }
    Flush();
    return parts;
  }
}

public static class ClipboardEx
{
  public static void CopyTo(string text, bool showErrorMessage)
  {
    try
    {
      Clipboard.SetText(text);
    }
    catch (Exception ex)
    {
      if (showErrorMessage)
        MessageBoxEx.Show(string.Format(Properties.Resources.Clipboard_Error, ex.Message), Title.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
  }

  /// <summary>
  /// Hands a text to Notepad through the file (a bare name goes to the temp folder), deleted
  /// once Notepad has read it when asked.
  /// </summary>
  public static void SendTextToNotepad(string text, string fileName, bool deleteFileAfterwards)
  {
    var file = Path.IsPathRooted(fileName) ? fileName : Path.Combine(Path.GetTempPath(), fileName.Length > 0 ? fileName : "text.txt");
    File.WriteAllText(file, text);
    var notepad = Process.Start(new ProcessStartInfo("notepad.exe") { ArgumentList = { file }, UseShellExecute = false });
    if (deleteFileAfterwards && notepad != null)
    {
      _ = Task.Run(() =>
      {
        using (notepad)
        {
          notepad.WaitForInputIdle(10000);
          Thread.Sleep(2000);
          try { File.Delete(file); } catch (Exception) { }
        }
      });
    }
  }
}

public static class Title
{
  internal static string ApplicationName { get; private set; } = string.Empty;

  /// <summary>
  /// The window title: the name, with "(Administrator)" when the process is elevated.
  /// </summary>
  public static string GetApplicationTitle(string applicationName, bool isAdministrator)
  {
    ApplicationName = applicationName;
    return isAdministrator ? string.Format(Properties.Resources.Title_Administrator, applicationName) : applicationName;
  }
}

/// <summary>
/// The process's language: thread, UI and default cultures, which the resource lookups use.
/// </summary>
public static class UICulture
{
  /// <summary>
  /// Sets the culture (a name such as "de-DE"; an empty or unknown name leaves it as it is) for
  /// this thread, the threads to come and the resource lookups. The second and third parameters
  /// are kept for the callers and have no effect.
  /// </summary>
  public static void SetCurrentCulture(string culture, object? unknown, bool flag)
  {
    if (string.IsNullOrEmpty(culture))
      return;
    CultureInfo info;
    try { info = CultureInfo.GetCultureInfo(culture); }
    catch (CultureNotFoundException) { return; }
    CultureInfo.CurrentCulture = info;
    CultureInfo.CurrentUICulture = info;
    CultureInfo.DefaultThreadCurrentCulture = info;
    CultureInfo.DefaultThreadCurrentUICulture = info;
    Thread.CurrentThread.CurrentCulture = info;
    Thread.CurrentThread.CurrentUICulture = info;
  }

  /// <summary>
  /// True when the UI already runs in the language of the code ("de" or "de-DE").
  /// </summary>
  public static bool IsLangAlreadySet(string langCode) =>
    !string.IsNullOrEmpty(langCode) &&
    (string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, langCode.Split('-')[0], StringComparison.OrdinalIgnoreCase));
}

public static class HighContrast
{
  public static bool IsHighContrast => SystemParameters.HighContrast;

  /// <summary>
  /// A high-contrast scheme with a light window background.
  /// </summary>
  public static bool IsModeWhite
  {
    get
    {
      var window = SystemColors.WindowColor;
      return (0.299 * window.R + 0.587 * window.G + 0.114 * window.B) > 128;
    }
  }
}
