namespace WooCommerce.Tests;

public sealed class WordPressMediaClientTests
{
    [Fact]
    public async Task Uploads_finds_and_downloads_an_image()
    {
        await using var shop = await TestShop.StartAsync();
        var ct = CancellationToken.None;
        Assert.True((await shop.Media.TestConnectionAsync(ct)).Success);
        // 5000 bytes cycling from 0 to 255, compared byte for byte after the download.
        var bytes = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();

        var uploaded = await shop.Media.UploadAsync(new MemoryStream(bytes), "foto azul.webp", "image/webp", "Vestido azul", ct);

        var found = await shop.Media.FindImageAsync(uploaded.Id, ct);
        // The space in the uploaded name comes back as a hyphen in both the source URL and the
        // download's file name.
        Assert.EndsWith("/foto-azul.webp", found!.SourceUrl);
        Assert.Equal(found, uploaded);
        lock (shop.Host.Store) Assert.Equal("Vestido azul", (string?)shop.Host.Store.Media[uploaded.Id]["alt_text"]);
        var download = await shop.Media.DownloadAsync(found.SourceUrl, ct);
        Assert.Equal(bytes, download.Content);
        Assert.Equal(("image/webp", "foto-azul.webp"), (download.MimeType, download.FileName));

        // A deleted or never uploaded image is absent, not an error.
        Assert.Null(await shop.Media.FindImageAsync(uploaded.Id + 1000, ct));
    }
}
