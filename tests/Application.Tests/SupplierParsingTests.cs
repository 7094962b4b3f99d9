using GALRALIX.Connector.Application.Media.Suppliers;

namespace Application.Tests;

public class SupplierParsingTests
{
    private static readonly Uri Page = new("https://fornecedor.example/pesquisa?q=AB-123");

    [Fact]
    public void Parser_keeps_only_images_and_pages_that_carry_the_reference()
    {
        const string html = """
            <meta property="og:image" content="/img/AB123_045_1.jpg">
            <img src="/img/banner.jpg" alt="Promo">
            <img data-src="https://cdn.fornecedor.example/x/ab-123-navy.webp" data-color="Azul Marinho" data-color-code="410">
            <a href="/produto/ab123?cor=045">Produto</a> <a href="/produto/zz999">Outro</a> <a href="https://outro.example/produto/ab123">Fora</a>
            """;
        // The reference "ab-123" still matches "AB123" in the og:image path, so matching ignores
        // case and the dash. The banner carries no reference and is dropped. Relative paths
        // resolve against Page.
        var images = SupplierImageParser.Extract(html, Page, "ab-123", "").ToArray();
        Assert.Equal(2, images.Length);
        Assert.Equal(new Uri("https://fornecedor.example/img/AB123_045_1.jpg"), images[0].Url);
        // The og:image has no data-color-code, so 045 is read from the file name.
        Assert.Equal("045", images[0].ColorCode);
        Assert.Equal(("Azul Marinho", "410"), (images[1].Color, images[1].ColorCode));
        // Only the same-host link that carries the reference survives, and its query string is
        // kept.
        Assert.Equal([new Uri("https://fornecedor.example/produto/ab123?cor=045")], SupplierImageParser.ProductPages(html, Page, "AB123", ""));

        Assert.Equal("Azul", SupplierImageParser.SuggestColor("AZUL", "", ["Preto", "Azul"]));
        // One word of a multi-word colour is enough to suggest it. With no match the result is an
        // empty string.
        Assert.Equal("Azul Marinho", SupplierImageParser.SuggestColor("marinho", "", ["Preto", "Azul Marinho"]));
        Assert.Equal("", SupplierImageParser.SuggestColor("Verde", "", ["Preto"]));
    }

    [Fact]
    public void Url_policy_allows_public_https_on_the_listed_hosts_only()
    {
        // Listed hosts are compared without case and without the trailing dot.
        SupplierUrlPolicy.EnsureAllowed(Page, ["Fornecedor.Example."]);
        Assert.Throws<InvalidDataException>(() => SupplierUrlPolicy.EnsureAllowed(Page, ["outro.example"]));
        Assert.Throws<InvalidDataException>(() => SupplierUrlPolicy.EnsurePublicUrl(new Uri("http://fornecedor.example/a")));
        // A non-default port is refused even over https.
        Assert.Throws<InvalidDataException>(() => SupplierUrlPolicy.EnsurePublicUrl(new Uri("https://fornecedor.example:8443/a")));
        Assert.Throws<InvalidDataException>(() => SupplierUrlPolicy.EnsurePublicUrl(new Uri("https://127.0.0.1/a")));
        // Host itself refuses a .local name.
        Assert.Throws<InvalidDataException>(() => SupplierUrlPolicy.Host("intranet.local"));
    }
}
