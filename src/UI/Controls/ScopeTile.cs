/*
 * Draws a rounded tile from a template that is parsed once and shared by every instance, with a
 * named inner border that lays a translucent fill over the background and under the content.
 * Mouse, focus and key handlers keep a pressed flag and recolour that fill through one method. A
 * click is raised when a press and its release both happen without the mouse leaving the tile, or
 * when Enter or Space is pressed, and only while the tile is available.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace MelsaRa.AppBuster.WinApp.UI.Controls
{
  /// <summary>
  /// A selectable tile of the package dialog's scope choice. The dialog sets its background,
  /// border, IsSelected and IsAvailable; the tile draws the hover, pressed and selected fill on
  /// top and raises Click when an available tile is clicked (or Enter or Space pressed on it).
  /// </summary>
  public class ScopeTile : ContentControl
  {
    private static readonly ControlTemplate TileTemplate = (ControlTemplate)XamlReader.Parse(
      "<ControlTemplate TargetType='ContentControl' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
      "<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='6'>" +
      "<Grid><Border x:Name='Fill' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' CornerRadius='6' />" +
      "<ContentPresenter Margin='{TemplateBinding Padding}' /></Grid></Border></ControlTemplate>");

    private Border _Fill;
    private bool _IsSelected;
    private bool _IsAvailable = true;
    private bool _Pressed;

    public ScopeTile()
    {
      Template = TileTemplate;
      Focusable = true;
      MouseEnter += (_, _) => UpdateFill();
      MouseLeave += (_, _) => { _Pressed = false; UpdateFill(); };
    }

    public event EventHandler Click;

    public bool IsSelected
    {
      get => _IsSelected;
      set { _IsSelected = value; UpdateFill(); }
    }

    public bool IsAvailable
    {
      get => _IsAvailable;
      set { _IsAvailable = value; UpdateFill(); }
    }

    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();
      // Until the template is applied _Fill is null and UpdateFill returns at once, so any state
      // the dialog set earlier is first drawn here.
      _Fill = GetTemplateChild("Fill") as Border;
      UpdateFill();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
      base.OnMouseLeftButtonDown(e);
      _Pressed = true;
      // Taking focus on press lets Enter or Space then act on the tile the user last clicked.
      Focus();
      UpdateFill();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
      base.OnMouseLeftButtonUp(e);
      var clicked = _Pressed;
      _Pressed = false;
      UpdateFill();
      if (clicked)
        RaiseClick();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
      base.OnKeyDown(e);
      if (e.Key is Key.Enter or Key.Space)
      {
        RaiseClick();
        // The key counts as handled even on an unavailable tile, where RaiseClick drops the click.
        e.Handled = true;
      }
    }

    private void RaiseClick()
    {
      if (_IsAvailable)
        Click?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateFill()
    {
      if (_Fill == null)
        return;
      // The first matching state wins: unavailable 0, pressed 0x30, hovered 0x18, selected 0x10,
      // otherwise 0; a selected tile under the mouse therefore gets 0x18 and not 0x10.
      byte alpha = !_IsAvailable ? (byte)0 : _Pressed ? (byte)0x30 : IsMouseOver ? (byte)0x18 : _IsSelected ? (byte)0x10 : (byte)0;
      // Falls back to a fixed colour when the resource is missing or is not a solid brush.
      var accent = (TryFindResource("Win11AccentBrush") as SolidColorBrush)?.Color ?? Color.FromRgb(0x00, 0x5F, 0xB8);
      _Fill.Background = new SolidColorBrush(_IsSelected ? Color.FromArgb(alpha, accent.R, accent.G, accent.B) : Color.FromArgb(alpha, 0x80, 0x80, 0x80));
    }
  }
}
