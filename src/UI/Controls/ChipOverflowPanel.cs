using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.AppBuster.WinApp.UI.Controls
{
  /// <summary>
  /// Lays its chips out in one row. The last child is the More chip: it is shown only while some
  /// chips don't fit, and those chips are hidden and reported through OverflowChanged. Collapsed
  /// chips take no part.
  /// </summary>
  public class ChipOverflowPanel : Panel
  {
    private const double Spacing = 6;
    private List<UIElement> _Overflowed = new();

    public ChipOverflowPanel()
    {
      ClipToBounds = true;
    }

    public event Action<object, IReadOnlyList<UIElement>> OverflowChanged;

    protected override Size MeasureOverride(Size availableSize)
    {
      double width = 0, height = 0;
      foreach (UIElement child in InternalChildren)
      {
        child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
        if (child.Visibility == Visibility.Collapsed)
          continue;
        width += child.DesiredSize.Width + Spacing;
        height = Math.Max(height, child.DesiredSize.Height);
      }
      return new Size(double.IsInfinity(availableSize.Width) ? width : Math.Min(width, availableSize.Width), height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
      var children = InternalChildren.Cast<UIElement>().ToList();
      var more = children.Count > 0 ? children[^1] : null;
      var chips = children.Take(children.Count - 1).Where(c => c.Visibility != Visibility.Collapsed).ToList();
      var moreWidth = more?.DesiredSize.Width + Spacing ?? 0;

      var total = chips.Sum(c => c.DesiredSize.Width + Spacing);
      var room = total <= finalSize.Width ? finalSize.Width : finalSize.Width - moreWidth;
      var overflowed = new List<UIElement>();
      double x = 0;
      foreach (var chip in chips)
      {
        if (overflowed.Count == 0 && x + chip.DesiredSize.Width <= room)
        {
          chip.Arrange(new Rect(x, 0, chip.DesiredSize.Width, finalSize.Height));
          x += chip.DesiredSize.Width + Spacing;
        }
        else
        {
          // Placed beyond the right edge, where the clip hides it.
          overflowed.Add(chip);
          chip.Arrange(new Rect(finalSize.Width + 1, 0, chip.DesiredSize.Width, finalSize.Height));
        }
      }
      if (more != null)
        more.Arrange(overflowed.Count > 0 ? new Rect(x, 0, more.DesiredSize.Width, finalSize.Height) : new Rect(finalSize.Width + 1, 0, 0, 0));

      if (!overflowed.SequenceEqual(_Overflowed))
      {
        _Overflowed = overflowed;
        // After the layout pass, so the handler may change the chips.
        Dispatcher.BeginInvoke(() => OverflowChanged?.Invoke(this, overflowed));
      }
      return finalSize;
    }
  }
}
