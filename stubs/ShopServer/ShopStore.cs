// Part of the shop stand-in (stubs/ShopServer); not part of the product.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace ShopServer;

/// <summary>
/// What the shop was sent, kept in memory. Callers lock the store while they read or change it.
/// Partial, so other route files can keep their own state beside this.
/// </summary>
public sealed partial class ShopStore
{
    private long _nextPostId = 100;
    private long _nextTermId = 10;
    private long _nextAttributeId;
    private long _nextMetaId = 1000;

    /// <summary>Products and variations (type "variation", with parent_id), keyed by id.</summary>
    public Dictionary<long, JsonObject> Posts { get; } = [];
    public Dictionary<long, JsonObject> Media { get; } = [];
    /// <summary>Uploaded files by their path under /wp-content/uploads/.</summary>
    public Dictionary<string, (byte[] Bytes, string ContentType)> Files { get; } = new(StringComparer.Ordinal);
    /// <summary>Terms by taxonomy: product_cat, product_tag, product_brand, or pa:{attribute id}.</summary>
    public Dictionary<string, List<JsonObject>> Terms { get; } = [];
    public List<JsonObject> Attributes { get; } = [];

    // As in WordPress, products, variations and attachments share one id sequence.
    public long NextPostId() => ++_nextPostId;
    public long NextTermId() => ++_nextTermId;
    public long NextAttributeId() => ++_nextAttributeId;
    public long NextMetaId() => ++_nextMetaId;

    public List<JsonObject> TermsOf(string taxonomy)
        => Terms.TryGetValue(taxonomy, out var list) ? list : Terms[taxonomy] = [];

    public static string Slugify(string value)
    {
        var plain = new StringBuilder();
        foreach (var c in value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            plain.Append(char.IsAsciiLetterOrDigit(c) ? c : '-');
        }
        var slug = string.Join('-', plain.ToString().Split('-', StringSplitOptions.RemoveEmptyEntries));
        return slug.Length == 0 ? "termo" : slug;
    }

    public static string? Str(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node?.ToString();

    public static long Long(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<long>(out var number) ? number
            : long.TryParse(Str(node), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
}
