// Part of the shop stand-in (stubs/ShopServer); not part of the product. It stands in for a
// supplier's public web site (host fornecedor.example): a search page and product pages whose photos
// carry the manufacturer reference, as the connector's supplier photo search reads them.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ShopServer;

/// <summary>
/// Photos on this site are not real pictures: each one is a generated 64x64 PNG in one flat colour,
/// taken from the SHA-256 of its file name. Any name of the form reference_colour_anything.png is
/// served if it names a listed product and one of its colour codes, so the third part is never
/// checked.
/// </summary>
public sealed class SupplierProduct
{
    public string Reference { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Colour code -> colour name, as the supplier spells it.</summary>
    public Dictionary<string, string> Colors { get; set; } = [];
}

public static class SupplierSite
{
    public const string Host = "fornecedor.example";

    public static void MapSupplierSite(this WebApplication app, ShopServerSettings settings)
    {
        SupplierProduct? Find(string reference) => settings.SupplierProducts.FirstOrDefault(x => x.Reference.Equals(reference, StringComparison.OrdinalIgnoreCase));

        app.MapGet("/pesquisa", (string? q) =>
        {
            var query = (q ?? "").Trim();
            var hits = settings.SupplierProducts.Where(x => query.Length > 0 && x.Reference.Contains(query, StringComparison.OrdinalIgnoreCase));
            return Html($"Pesquisa: {query}", string.Concat(hits.Select(x => $"<li><a href=\"/produto/{Uri.EscapeDataString(x.Reference)}\">{Encode(x.Name)}</a></li>")));
        }).RequireHost(Host);

        app.MapGet("/produto/{reference}", (string reference) =>
        {
            if (Find(reference) is not { } product) return Results.NotFound();
            var images = product.Colors.Select(c => $"<figure><img src=\"/imagens/{Uri.EscapeDataString(product.Reference)}_{Uri.EscapeDataString(c.Key)}_1.png\" alt=\"{Encode(product.Name)}\" data-color=\"{Encode(c.Value)}\"><figcaption>{Encode(c.Value)}</figcaption></figure>");
            return Html(product.Name, "<img src=\"/imagens/logo.png\" alt=\"Logótipo\">" + string.Concat(images));
        }).RequireHost(Host);

        app.MapGet("/imagens/{file}", (string file) =>
        {
            var parts = Path.GetFileNameWithoutExtension(file).Split('_');
            if (!file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || parts.Length != 3 || Find(parts[0]) is not { } product || !product.Colors.ContainsKey(parts[1]))
                return Results.NotFound();
            return Results.File(Png(SHA256.HashData(Encoding.UTF8.GetBytes(file))), "image/png");
        }).RequireHost(Host);
    }

    private static IResult Html(string title, string body)
        => Results.Content($"<!doctype html><html lang=\"pt\"><head><meta charset=\"utf-8\"><title>{Encode(title)}</title></head><body><h1>{Encode(title)}</h1><ul>{body}</ul></body></html>", "text/html; charset=utf-8");

    private static string Encode(string value) => WebUtility.HtmlEncode(value);

    /// <summary>A 64x64 PNG in one colour taken from the seed, so every photo has its own bytes.</summary>
    private static byte[] Png(byte[] seed)
    {
        const int size = 64;
        var raw = new byte[size * (size * 3 + 1)];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
                seed.AsSpan(0, 3).CopyTo(raw.AsSpan(y * (size * 3 + 1) + 1 + x * 3));
        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(raw);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, size);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), size);
        header[8] = 8; // bit depth
        header[9] = 2; // truecolour
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", compressed.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream output, string type, byte[] data)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        output.Write(number);
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        output.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(typed));
        output.Write(number);
    }

    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }

        return ~crc;
    }
}
