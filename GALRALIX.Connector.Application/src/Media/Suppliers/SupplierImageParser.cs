/*
 * Pulls candidate photo addresses and colour hints out of a supplier's HTML, and finds same-site
 * product-page links to follow. Both Extract and ProductPages compact the reference to letters and
 * digits. Tag finds the elements, Attributes maps their attribute text, and Get picks the first
 * non-empty value. An address is resolved against the page and kept only when the key appears in
 * it, or, for photos, in the alt text. SuggestColor then maps a supplier colour onto the product's
 * own colour names.
 */
using System.Net;
using System.Text.RegularExpressions;
using GALRALIX.Connector.Application.Catalog;

namespace GALRALIX.Connector.Application.Media.Suppliers;

/// <summary>
/// Reads a supplier's HTML for product photos and product-page links that carry the manufacturer
/// reference. Only addresses that contain the reference (ignoring case and punctuation) are kept,
/// so unrelated banners and other products' photos stay out.
/// </summary>
public static class SupplierImageParser
{
    // Supplier pages are untrusted input: every pattern runs with a timeout, which the endpoint
    // reports as a readable error.
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Matches opening tags only; the attribute text runs up to the first '&gt;'.
    /// </summary>
    private static readonly Regex Tag = new(@"<(?<name>img|source|meta|a)\b(?<attrs>[^>]*)>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit);
    private static readonly Regex Attribute = new(@"(?<key>[\w:-]+)\s*=\s*(?:""(?<value>[^""]*)""|'(?<value>[^']*)'|(?<value>[^\s>]+))", RegexOptions.CultureInvariant, Limit);
    /// <summary>
    /// Tested against the path alone, so "/p/ab123.jpg?w=400" still counts as an image.
    /// </summary>
    private static readonly Regex ImagePath = new(@"\.(?:jpe?g|png|webp)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit);

    public static IEnumerable<SupplierImage> Extract(string html, Uri page, string reference, string kind)
    {
        var key = Compact(reference);
        // An empty key is contained in every string and would keep every address, so nothing is
        // yielded.
        if (key.Length == 0) yield break;
        foreach (Match tag in Tag.Matches(html))
        {
            var attrs = Attributes(tag.Groups["attrs"].Value);
            var name = tag.Groups["name"].Value.ToLowerInvariant();
            // An img or source tag offers its first non-empty single-source attribute in the
            // listed order, plus each srcset entry cut at its width or density descriptor.
            var addresses = name switch
            {
                "meta" when Get(attrs, "property", "name") is "og:image" => [Get(attrs, "content")],
                "a" => [Get(attrs, "href")],
                "img" or "source" => new[] { Get(attrs, "data-zoom-image", "data-large", "data-src", "src") }
                    .Concat(Get(attrs, "srcset", "data-srcset").Split(',').Select(x => x.Trim().Split(' ')[0])),
                _ => [],
            };
            // One matching alt text lets every address of the tag through.
            var alt = Get(attrs, "alt", "title");
            foreach (var address in addresses.Where(x => x.Length > 0))
            {
                // Decoding first lets "&amp;"-encoded and relative links resolve.
                if (!Uri.TryCreate(page, WebUtility.HtmlDecode(address), out var url)
                    || url.Scheme is not ("https" or "http")
                    || !ImagePath.IsMatch(url.AbsolutePath)
                    || !(Compact(url.AbsolutePath).Contains(key) || Compact(alt).Contains(key)))
                {
                    continue;
                }

                var color = WebUtility.HtmlDecode(Get(attrs, "data-color", "data-colour")).Trim();
                var code = WebUtility.HtmlDecode(Get(attrs, "data-color-code", "data-colour-code")).Trim();
                // An explicit colour-code attribute wins over the code read from the file name.
                yield return new SupplierImage(url, page, color, code.Length > 0 ? code : CodeAfterReference(url, key));
            }
        }
    }

    public static IEnumerable<Uri> ProductPages(string html, Uri page, string reference, string kind)
    {
        var key = Compact(reference);
        if (key.Length == 0) return [];
        // Duplicate links collapse, and at most the first 10 are returned.
        return Tag.Matches(html)
            .Where(x => x.Groups["name"].Value.Equals("a", StringComparison.OrdinalIgnoreCase))
            .Select(x => Get(Attributes(x.Groups["attrs"].Value), "href"))
            .Select(x => Uri.TryCreate(page, WebUtility.HtmlDecode(x), out var url) ? url : null)
            .Where(x => x is not null
                && x.Scheme == page.Scheme
                && string.Equals(x.IdnHost, page.IdnHost, StringComparison.OrdinalIgnoreCase)
                && !ImagePath.IsMatch(x.AbsolutePath)
                && Compact(x.PathAndQuery).Contains(key)
                && x.AbsoluteUri != page.AbsoluteUri)
            .Select(x => x!)
            .DistinctBy(x => x.AbsoluteUri)
            .Take(10)
            .ToArray();
    }

    /// <summary>
    /// Returns the product colour whose name matches the supplier's colour, or an empty string when
    /// none does, so the user chooses.
    /// </summary>
    public static string SuggestColor(string color, string colorCode, string[] colors)
    {
        var key = CatalogColorNormalizer.Key(color);
        if (key.Length == 0) return string.Empty;
        // An exact key wins; otherwise the first colour whose key contains the supplier's or is
        // contained in it.
        return colors.FirstOrDefault(x => CatalogColorNormalizer.Key(x) == key)
            ?? colors.FirstOrDefault(x => CatalogColorNormalizer.Key(x) is { Length: > 0 } own && (key.Contains(own) || own.Contains(key)))
            ?? string.Empty;
    }

    private static Dictionary<string, string> Attributes(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first of repeated attributes, compared ignoring case.
        foreach (Match match in Attribute.Matches(text)) result.TryAdd(match.Groups["key"].Value, match.Groups["value"].Value);
        return result;
    }

    private static string Get(Dictionary<string, string> attrs, params string[] names)
        => names.Select(x => attrs.TryGetValue(x, out var value) ? value.Trim() : string.Empty).FirstOrDefault(x => x.Length > 0) ?? string.Empty;

    /// <summary>Letters and digits only, upper case: "ab-12 3" and "AB123" compare equal.</summary>
    private static string Compact(string? value)
        => new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>The code that a file name such as "AB123_045_1.jpg" carries right after the reference.</summary>
    private static string CodeAfterReference(Uri url, string key)
    {
        var file = Path.GetFileNameWithoutExtension(url.AbsolutePath);
        var parts = file.Split(['-', '_', '.', ' '], StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < parts.Length - 1; i++)
        {
            // Joins parts until the compact prefix ends with the key: "AB-123_045" with key
            // "AB123" gives "AB", then "AB123", returning "045". The last part is never checked,
            // so a name ending with the reference yields empty.
            if (Compact(string.Concat(parts.Take(i + 1))).EndsWith(key, StringComparison.Ordinal)) return parts[i + 1];
        }

        return string.Empty;
    }
}
