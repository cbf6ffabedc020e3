using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.Products.Catalog;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.Shared.Lib.Products.Controls.ProductCards;

public enum ProductCardsPresentation
{
  /// <summary>On the way out, over the closing program: offers "do not show again".</summary>
  Modal,
  /// <summary>From the Help menu, as a window of its own.</summary>
  TopLevelWindow,
}

/// <summary>
/// The maker's product cards: a title and text, the program's own entry, the featured card, the
/// other cards and the newsletter.
/// </summary>
public class ProductCardsControl : UserControl
{
  /// <summary>
  /// This object is shared with the caller and read again later: a newsletter click sets
  /// IsNewsletterSubscribed on it.
  /// </summary>
  public class ProductCardsData(string appIdentifier)
  {
    /// <summary>Tells the product pages which program sent the user.</summary>
    public string AppIdentifier { get; } = appIdentifier;
    public ProductCardsPresentation Presentation { get; set; }
    public string? Title { get; set; }
    public string? Text { get; set; }
    public ProductCatalogEntry? AppEntry { get; set; }
    public bool IsNewsletterSubscribed { get; set; }
    /// <summary>Called once the sign-up page is opened.</summary>
    public Action? OnNewsletterSubscribed { get; set; }
    public IReadOnlyList<ProductCard>? Cards { get; set; }
  }

  public ProductCardsControl(ProductCardsData data)
  {
    // A width of 620 fits a featured card (600 plus its 8 margin) alone in a row, or three normal
    // cards side by side (3 × (192 + 8) = 600).
    var panel = new StackPanel { Width = 620 };
    if (data.Title != null)
      panel.Children.Add(new TextBlock { Text = data.Title, FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
    if (data.Text != null)
      panel.Children.Add(new TextBlock { Text = data.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
    if (data.AppEntry != null)
      panel.Children.Add(new TextBlock { Text = string.Format(Properties.Resources.ProductCards_YouUse, data.AppEntry.DisplayName), Opacity = 0.75, Margin = new Thickness(0, 6, 0, 0) });

    var cards = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
    // Without cards the row stays empty.
    foreach (var card in data.Cards ?? [])
      cards.Children.Add(Card(card, data.AppIdentifier));
    panel.Children.Add(cards);

    var newsletter = new Button { Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Left };
    // Runs at construction and after each click, so the text and the enabled state follow
    // IsNewsletterSubscribed.
    void ShowNewsletterState()
    {
      newsletter.Content = data.IsNewsletterSubscribed ? Properties.Resources.ProductCards_NewsletterSubscribed : Properties.Resources.ProductCards_Newsletter;
      newsletter.IsEnabled = !data.IsNewsletterSubscribed;
    }
    newsletter.Click += (_, _) =>
    {
      // The identifier is escaped and sent as the ref parameter. Opening the page alone counts as
      // subscribing, and the button is disabled afterwards.
      Browser.OpenURI(GoID.GetUri(ProductCatalog.NewsletterLinkID) + "&ref=" + Uri.EscapeDataString(data.AppIdentifier));
      data.IsNewsletterSubscribed = true;
      data.OnNewsletterSubscribed?.Invoke();
      ShowNewsletterState();
    };
    ShowNewsletterState();
    panel.Children.Add(newsletter);
    Content = panel;
  }

  private static FrameworkElement Card(ProductCard card, string appIdentifier)
  {
    var content = new StackPanel();
    if (card.IsFeatured)
      content.Children.Add(new TextBlock { Text = Properties.Resources.ProductCards_Featured, FontSize = 11, FontWeight = FontWeights.SemiBold });
    content.Children.Add(new TextBlock { Text = card.Entry.DisplayName, FontSize = card.IsFeatured ? 18 : 14, FontWeight = FontWeights.SemiBold });
    content.Children.Add(new TextBlock { Text = card.Entry.Description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) });
    var open = new Button { Content = Properties.Resources.ProductCards_Open, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 2, 10, 2) };
    open.Click += (_, _) => Browser.OpenURI(card.Entry.PageUri(appIdentifier));
    content.Children.Add(open);
    var border = new Border
    {
      Child = content,
      Width = card.IsFeatured ? 600 : 192,
      Margin = new Thickness(0, 0, 8, 8),
      Padding = new Thickness(12),
      CornerRadius = new CornerRadius(6),
      BorderThickness = new Thickness(card.IsFeatured ? 2 : 1),
    };
    border.SetResourceReference(Border.BackgroundProperty, "CardSurfaceBrush");
    border.SetResourceReference(Border.BorderBrushProperty, card.IsFeatured ? "Win11AccentBrush" : "CardStrokeBrush");
    return border;
  }
}

/// <summary>
/// The product cards in a window. Shown modally on the way out, it offers "do not show again".
/// </summary>
public class ProductCardsDialog : DialogWindow
{
  private readonly CheckBox? _DoNotShowAgain;

  public ProductCardsDialog(ProductCardsControl.ProductCardsData data)
  {
    Title = data.Title ?? string.Empty;
    // A top-level window gets its own taskbar entry, no owner, and a place in the centre of the
    // screen.
    if (data.Presentation == ProductCardsPresentation.TopLevelWindow)
    {
      ShowInTaskbar = true;
      Owner = null;
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }
    var root = new DockPanel { Margin = new Thickness(24) };
    var bottom = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
    // Close always sets DialogResult to true; the "do not show again" choice is read from
    // DoNotShowAgain instead.
    var close = MakeButton(Properties.Resources.ProductCards_Close, (_, _) => DialogResult = true, isDefault: true);
    DockPanel.SetDock(close, Dock.Right);
    bottom.Children.Add(close);
    // The assignment inside the condition records whether the check box is offered, which happens
    // only for Modal.
    if (DoNotShowAgainOffered = data.Presentation == ProductCardsPresentation.Modal)
    {
      _DoNotShowAgain = new CheckBox { Content = Properties.Resources.ProductCards_DoNotShowAgain, VerticalAlignment = VerticalAlignment.Center };
      bottom.Children.Add(_DoNotShowAgain);
    }
    // The bottom panel is docked and added before the cards control, so the cards, as the last
    // child, take the remaining space.
    DockPanel.SetDock(bottom, Dock.Bottom);
    root.Children.Add(bottom);
    root.Children.Add(new ProductCardsControl(data));
    Content = root;
  }

  public bool DoNotShowAgainOffered { get; }

  /// <summary>
  /// False when the check box is not offered.
  /// </summary>
  public bool DoNotShowAgain => _DoNotShowAgain?.IsChecked == true;
}
