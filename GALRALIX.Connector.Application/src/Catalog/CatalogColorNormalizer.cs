/*
 * Derives a display name and a comparison key from a raw color value. DisplayName collapses
 * whitespace, strips a leading code that contains digits and title-cases the rest in pt-PT. Key
 * builds on DisplayName, so two raw colors share a key when their names match apart from case,
 * accents and punctuation.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GALRALIX.Connector.Application.Catalog;

public static class CatalogColorNormalizer
{
    private static readonly CultureInfo Portuguese = CultureInfo.GetCultureInfo("pt-PT");
    /// <summary>
    /// Matches a leading token with at least one digit, then an optional separator, and captures
    /// the rest from the first letter on. "012 AZUL" gives "AZUL" and "C12-Preto" gives "Preto";
    /// "Azul", which has no digit, does not match and is kept whole.
    /// </summary>
    private static readonly Regex PrefixCode = new(
        @"^\s*[A-Za-z]*\d+[A-Za-z0-9]*\s*(?:[-./_:]\s*)?(?<name>\p{L}.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string DisplayName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        var value = Whitespace.Replace(raw.Trim(), " ");
        var match = PrefixCode.Match(value);
        if (match.Success)
            value = match.Groups["name"].Value.Trim();

        if (value.Length == 0)
            return string.Empty;

        // Lowercasing first matters because ToTitleCase leaves words that are entirely uppercase
        // unchanged, which would keep "AZUL" as it is.
        return Portuguese.TextInfo.ToTitleCase(value.ToLower(Portuguese));
    }

    /// <summary>
    /// Example: "012 azul-marinho" and "Azul Marinho" both give "AZUL-MARINHO". Non-letter runs
    /// become single hyphens, and empty input gives an empty key.
    /// </summary>
    public static string Key(string? raw)
    {
        var value = DisplayName(raw);
        if (value.Length == 0)
            return string.Empty;

        var normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        var pendingSeparator = false;

        foreach (var character in normalized)
        {
            // Combining marks are dropped here so they do not count as separators, which would
            // turn "Verde-Limão" into "VERDE-LIMA-O".
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
                continue;

            if (char.IsLetterOrDigit(character))
            {
                if (pendingSeparator && builder.Length > 0)
                    _ = builder.Append('-');
                _ = builder.Append(char.ToUpperInvariant(character));
                pendingSeparator = false;
            }
            else
            {
                pendingSeparator = true;
            }
        }

        return builder.ToString().Trim('-');
    }
}
