/*
 * Tests the product card list and the app update view model. The update tests publish a zip
 * package and a JSON manifest carrying the package's SHA-256 into a temporary folder. A FeedServer
 * serves that folder, and an AppUpdater with installed version 1.2.0 reads from it behind an
 * AppUpdateViewModel. The assertions then read StatusText, ButtonText and IsVisible, and record
 * the calls to the exit callback.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using MelsaRa.Shared.Lib.Install;
using MelsaRa.Shared.Lib.Products.Catalog;
using MelsaRa.Shared.Lib.Products.Controls.AppUpdate;
using UpdateFeedStandIn;

namespace AppBuster.Tests;

public sealed class ProductsTests : IDisposable
{
  /// <summary>
  /// The same id names the manifest file in Publish and goes to the updater, so the two always
  /// agree.
  /// </summary>
  private static readonly Guid ProductId = new("6a027002-0df2-4823-b8af-dddde7717221");
  private readonly string _Feed = Directory.CreateTempSubdirectory("ab-products-").FullName;

  public void Dispose() => Directory.Delete(_Feed, true);

  [Fact]
  public void Cards_PutTheFeaturedEntryFirst_AndShowNoProductTwice()
  {
    // The featured entry plus a list with repeats: the expected result puts the featured entry
    // first, keeps the other entries in first-seen order and drops every repeat.
    var cards = ProductCardCatalog.Cards(ProductCatalog.ShutUp10, [ProductCatalog.DiskImage, ProductCatalog.ShutUp10, ProductCatalog.Defrag, ProductCatalog.DiskImage]);

    Assert.Equal([ProductCatalog.ShutUp10, ProductCatalog.DiskImage, ProductCatalog.Defrag], cards.Select(c => c.Entry));
    Assert.Equal([true, false, false], cards.Select(c => c.IsFeatured));
  }

  /// <summary>
  /// The view model gets a product name callback, a callback that returns true, and an exit
  /// callback that adds "exit" to the returned list.
  /// </summary>
  private (AppUpdateViewModel ViewModel, List<string> Exits) CreateViewModel(Uri feed, string? staging = null)
  {
    var install = Directory.CreateDirectory(Path.Combine(_Feed, "install")).FullName;
    var updater = new AppUpdater(new AppUpdateContext
    {
      ProductId = ProductId,
      FeedBaseUri = feed,
      InstalledVersion = new Version(1, 2, 0),
      ExecutablePath = Path.Combine(install, "app.sh"),
      StagingDirectory = staging,
    });
    var exits = new List<string>();
    return (new AppUpdateViewModel(updater, () => "NW AppBuster", () => true, () => exits.Add("exit")), exits);
  }

  private void Publish(string version)
  {
    var content = Directory.CreateDirectory(Path.Combine(_Feed, "content")).FullName;
    File.WriteAllText(Path.Combine(content, "app.sh"), "#!/bin/sh\n");
    // 0b111_101_101 gives the owner read, write and execute, and gives group and others read and
    // execute, so the script is executable before it is zipped.
    File.SetUnixFileMode(Path.Combine(content, "app.sh"), (UnixFileMode)0b111_101_101);
    var package = Path.Combine(_Feed, "app.zip");
    // ZipFile.CreateFromDirectory throws if the target exists, and File.Delete does nothing for a
    // missing file, so Publish can run twice in one test.
    File.Delete(package);
    ZipFile.CreateFromDirectory(content, package);
    // The hash covers the finished zip and is written as uppercase hex; packageUrl in the manifest
    // is given relative to the feed.
    var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package)));
    // Using $$ keeps single braces literal for the JSON, while {{ }} does the interpolation.
    File.WriteAllText(Path.Combine(_Feed, $"{ProductId}.json"), $$"""{"productId":"{{ProductId}}","version":"{{version}}","packageUrl":"app.zip","sha256":"{{sha}}"}""");
  }

  [Fact]
  public async Task StatusTexts_FollowTheUpdaterState()
  {
    using var server = new FeedServer(_Feed);
    Publish("1.2");
    var (upToDate, _) = CreateViewModel(server.BaseUri);

    // With the same version and reportNoUpdate: false the view stays hidden; the default call
    // reports up to date and shows "1.2" as "1.2.0".
    await upToDate.CheckNowAsync(reportNoUpdate: false);
    Assert.False(upToDate.IsVisible);
    await upToDate.CheckNowAsync();
    Assert.Equal("NW AppBuster is up to date (1.2.0).", upToDate.StatusText);
    Assert.Null(upToDate.ButtonText);

    Publish("1.3");
    var (available, _) = CreateViewModel(server.BaseUri);
    await available.CheckNowAsync(reportNoUpdate: false);
    Assert.Equal("NW AppBuster 1.3.0 is available.", available.StatusText);
    Assert.Equal("Install now", available.ButtonText);
    available.Dismiss();
    Assert.False(available.IsVisible);

    // No feed is served at this loopback address, so the check must end in the unreachable-server
    // message.
    var (failed, _) = CreateViewModel(new Uri("http://127.0.0.1:1/"));
    await failed.CheckNowAsync(reportNoUpdate: false);
    Assert.Equal("The update check failed: The update server could not be reached.", failed.StatusText);
    // Null inputs: DescribeError returns null and FormatVersion returns an empty string.
    Assert.Null(AppUpdateViewModel.DescribeError(null));
    Assert.Equal(string.Empty, AppUpdateViewModel.FormatVersion(null));
  }

  [Fact]
  public async Task Click_AsksTheProgramToExitForTheUpdate()
  {
    using var server = new FeedServer(_Feed);
    Publish("2.0");
    // This view model has a staging folder, and ClickAsync is expected to call the exit callback
    // exactly once.
    var (viewModel, exits) = CreateViewModel(server.BaseUri, Path.Combine(_Feed, "staging"));
    await viewModel.CheckNowAsync(reportNoUpdate: false);

    await viewModel.ClickAsync();

    Assert.Equal(["exit"], exits);
  }
}
