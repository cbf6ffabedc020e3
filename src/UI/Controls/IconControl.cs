using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MelsaRa.AppBuster.WinApp.ViewModel;

namespace MelsaRa.AppBuster.WinApp.UI.Controls
{
  /// <summary>
  /// The icon of the AppPackageVM it gets as DataContext, on the app's tile colour.
  /// </summary>
  public class IconControl : UserControl
  {
    public IconControl()
    {
      var image = new Image { Stretch = System.Windows.Media.Stretch.Uniform };
      image.SetBinding(Image.SourceProperty, new Binding(nameof(AppPackageVM.IconSource)));
      var border = new Border { Child = image, CornerRadius = new CornerRadius(4), Padding = new Thickness(2) };
      border.SetBinding(Border.BackgroundProperty, new Binding(nameof(AppPackageVM.AppIconBackgroundColorBrush)));
      Content = border;
    }
  }
}
