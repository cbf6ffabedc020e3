using MelsaRa.Shared.Lib.Base.Online;

namespace MelsaRa.Shared.Lib.Products.Catalog;

/// <summary>
/// One of the maker's products: its name, a one-line description and its go-link page.
/// </summary>
public class ProductCatalogEntry(string id, string name, string description, int linkID)
{
  public string Id { get; } = id;
  public string DisplayName { get; } = name;
  public string Description { get; } = description;
  public int LinkID { get; } = linkID;

  /// <summary>
  /// The product's page; appIdentifier tells the site which program sent the user.
  /// </summary>
  public string PageUri(string? appIdentifier) =>
    GoID.GetUri(LinkID) + (string.IsNullOrEmpty(appIdentifier) ? string.Empty : "&ref=" + Uri.EscapeDataString(appIdentifier));
}

/// <summary>
/// The maker's products that the program names; each display name starts with the company's
/// short name, as the program's own does ("NW AppBuster").
/// </summary>
public static class ProductCatalog
{
  public const string CompanyShortName = "NW";

  public static ProductCatalogEntry AppBuster { get; } = Entry("AppBuster", Properties.Resources.Product_AppBuster, 802);
  public static ProductCatalogEntry ShutUp10 { get; } = Entry("ShutUp10", Properties.Resources.Product_ShutUp10, 801);
  public static ProductCatalogEntry DiskImage { get; } = Entry("DiskImage", Properties.Resources.Product_DiskImage, 804);
  public static ProductCatalogEntry Defrag { get; } = Entry("Defrag", Properties.Resources.Product_Defrag, 805);
  public static ProductCatalogEntry SafeErase { get; } = Entry("SafeErase", Properties.Resources.Product_SafeErase, 803);
  public static ProductCatalogEntry DiskRecovery { get; } = Entry("DiskRecovery", Properties.Resources.Product_DiskRecovery, 806);
  public static ProductCatalogEntry Syspectr { get; } = Entry("Syspectr", Properties.Resources.Product_Syspectr, 807);

  /// <summary>
  /// The newsletter's sign-up page.
  /// </summary>
  internal const int NewsletterLinkID = 810;

  private static ProductCatalogEntry Entry(string id, string description, int linkID) =>
    new(id, $"{CompanyShortName} {id}", description, linkID);
}

/// <summary>
/// A product as the cards dialog shows it.
/// </summary>
public class ProductCard(ProductCatalogEntry entry, bool isFeatured)
{
  public ProductCatalogEntry Entry { get; } = entry;
  public bool IsFeatured { get; } = isFeatured;
}

public static class ProductCardCatalog
{
  /// <summary>
  /// The featured card first, then the others in their order; a product is never shown twice.
  /// </summary>
  public static IReadOnlyList<ProductCard> Cards(ProductCatalogEntry featured, ProductCatalogEntry[] others) =>
    others.Where(o => o.Id != featured.Id).DistinctBy(o => o.Id)
      .Select(o => new ProductCard(o, false)).Prepend(new ProductCard(featured, true)).ToList();
}
