/*
 * Trims a raw attribute value and swaps in its canonical alias when the dictionary has one.
 */
namespace GALRALIX.Connector.Application.Catalog;
public static class AttributeValueNormalizer
{
	public static string Normalize(string? raw, IReadOnlyDictionary<string, string> aliases)
	{
		string value = raw?.Trim() ?? string.Empty;
		if (value.Length == 0) return string.Empty;
		// A blank alias target is skipped, so " red " with no usable alias returns "red".
		return aliases.TryGetValue(value, out string? canonical)
			&& !string.IsNullOrWhiteSpace(canonical)
			? canonical.Trim()
			: value;
	}
}
