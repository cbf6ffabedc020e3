using System.Windows;
using System.Windows.Controls;
using MelsaRa.AppBuster.WinApp.ViewModel;

namespace MelsaRa.AppBuster.WinApp.UI.Controls
{
  /// <summary>
  /// An app's details as label and value rows, in the order of Logic/ProfileItems; a separator
  /// entry leaves a gap.
  /// </summary>
  public class DetailsControl : UserControl
  {
    private readonly Grid _Rows = new();

    public DetailsControl()
    {
      _Rows.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      _Rows.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      Content = new ScrollViewer { Content = _Rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    public void DisplayDetails(AppPackageVM appPackageVM)
    {
      // Each call rebuilds the grid from scratch, so the old rows and children go first.
      _Rows.Children.Clear();
      _Rows.RowDefinitions.Clear();
      // If GetInfos returns null, the grid stays empty.
      foreach (var info in appPackageVM.GetInfos() ?? new List<AppPackageVM.Info>())
      {
        // The index is taken before the row is added, so the label and value land in the new row.
        var row = _Rows.RowDefinitions.Count;
        // An invalid entry is a separator: a fixed 12-pixel row with no children.
        _Rows.RowDefinitions.Add(new RowDefinition { Height = info.IsValid ? GridLength.Auto : new GridLength(12) });
        if (!info.IsValid)
          continue;
        var label = new TextBlock { Text = info.Label, Opacity = 0.7, Margin = new Thickness(0, 2, 16, 2), VerticalAlignment = VerticalAlignment.Top };
        // Read-only text boxes, so a value can be selected and copied.
        var value = new TextBox { Text = info.Content, IsReadOnly = true, BorderThickness = new Thickness(0), Background = null, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        // A resource reference follows the brush if the theme replaces it.
        value.SetResourceReference(ForegroundProperty, "WindowForegroundBrush");
        Grid.SetRow(label, row);
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);
        _Rows.Children.Add(label);
        _Rows.Children.Add(value);
      }
    }
  }
}
