using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelsaRa.Shared.Lib.UI.Dialogs;

/// <summary>
/// The base of the library's dialogs: a plain window that takes the theme dictionaries of the
/// program's main window and centres on it.
/// </summary>
public class DialogWindow : Window
{
  public DialogWindow()
  {
    SizeToContent = SizeToContent.WidthAndHeight;
    ResizeMode = ResizeMode.NoResize;
    ShowInTaskbar = false;
    SetResourceReference(StyleProperty, "DialogWindowStyle");
    SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");
    SetResourceReference(ForegroundProperty, "WindowForegroundBrush");
    var main = Application.Current?.MainWindow;
    if (main != null && !ReferenceEquals(main, this))
    {
      foreach (var dictionary in main.Resources.MergedDictionaries.Where(d => d.Source != null))
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = dictionary.Source });
      if (main.IsVisible)
      {
        Owner = main;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
      }
    }
    if (Owner == null)
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
  }

  protected internal static Button MakeButton(string text, RoutedEventHandler click, bool isDefault = false, bool isCancel = false)
  {
    var button = new Button { Content = text, MinWidth = 88, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4), IsDefault = isDefault, IsCancel = isCancel };
    button.Click += click;
    return button;
  }

  protected internal static TextBlock MakeText(string text, double size = 0, FontWeight? weight = null)
  {
    var block = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 520 };
    Support.TextBlockHelper.SetFormattedText(block, text);
    if (size > 0) block.FontSize = size;
    if (weight is { } w) block.FontWeight = w;
    return block;
  }

  internal static Image? SystemIcon(MessageBoxImage icon)
  {
    var source = icon switch
    {
      MessageBoxImage.Error => System.Drawing.SystemIcons.Error,
      MessageBoxImage.Warning => System.Drawing.SystemIcons.Warning,
      MessageBoxImage.Question => System.Drawing.SystemIcons.Question,
      MessageBoxImage.Information => System.Drawing.SystemIcons.Information,
      _ => null,
    };
    if (source == null)
      return null;
    var bitmap = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(source.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
    return new Image { Source = bitmap, Width = 32, Height = 32, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Top };
  }
}
