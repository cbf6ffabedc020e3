/*
 * Lays out a centred column of title, text and progress bar in code, then fills it once the
 * control has loaded. The control's Name picks which pair of resource texts is shown and whether
 * the bar is visible.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.AppBuster.WinApp.UI.Controls
{
  /// <summary>
  /// A hint where the app list is empty. Named NoPackagesFoundControl it says that no apps were
  /// found; otherwise it is the loading hint shown while the first scan runs.
  /// </summary>
  public class HintWhenEmpty : UserControl
  {
    private readonly TextBlock _Title = new() { FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly TextBlock _Text = new() { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 8, 0, 0), Opacity = 0.8 };
    private readonly ProgressBar _Progress = new() { IsIndeterminate = true, Height = 4, Width = 240, Margin = new Thickness(0, 16, 0, 0) };

    public HintWhenEmpty()
    {
      var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 520, Margin = new Thickness(24) };
      panel.Children.Add(_Title);
      panel.Children.Add(_Text);
      panel.Children.Add(_Progress);
      Content = panel;
      // Name is read on Loaded and not here, because a name given in XAML is set only after the
      // constructor has run, so checking it now would pick the loading texts.
      Loaded += (_, _) => ShowHint();
    }

    private bool IsNoPackagesHint => Name == "NoPackagesFoundControl";

    private void ShowHint()
    {
      _Title.Text = IsNoPackagesHint ? Properties.Resources.MainWindow_NoPackagesFoundControl_Title : Properties.Resources.MainWindow_InitAppPackagesList_Title;
      _Text.Text = IsNoPackagesHint
        ? Properties.Resources.MainWindow_NoPackagesFoundControl_Text
        : Properties.Resources.MainWindow_InitAppPackagesList_Text;
      // The bar is indeterminate and only shows that work is going on; the no-apps hint has
      // nothing pending, so it collapses the bar without keeping its space.
      _Progress.Visibility = IsNoPackagesHint ? Visibility.Collapsed : Visibility.Visible;
    }
  }
}
