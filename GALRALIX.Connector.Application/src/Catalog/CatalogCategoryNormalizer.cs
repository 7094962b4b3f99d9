/*
 * Turns raw family and sub-family labels into canonical category labels. Both public normalizers
 * first pass the input through Clean, which trims it and collapses whitespace. They then look up
 * the result with Key, which builds an uppercase form without accents or punctuation, in a static
 * alias table. A value with no alias comes back as the cleaned input rather than null.
 * NormalizeFamily also drops a one-letter "H " or "M " prefix first, while NormalizeSubFamily
 * returns null for placeholder values. The sub-family table is built once, when the type
 * initializes, by keying each canonical label.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GALRALIX.Connector.Application.Catalog;

public static class CatalogCategoryNormalizer
{
    /// <summary>
    /// Collapses any run of whitespace, including tabs and newlines, into the single space that
    /// Clean puts in its place.
    /// </summary>
    private static readonly Regex Spaces = new("\\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Lookups use Key output, so these keys must already be in that form: words separated by one
    /// space, with no accents or punctuation. Case does not matter because of the comparer. Several
    /// keys share one label; for example, both "MALHAS" and "MALHAS CAMISOLAS" give "Malhas /
    /// Camisolas".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> FamilyAliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ACESSORIOS"] = "Acessórios",
            ["BLAZERS"] = "Blazers",
            ["CAIXAS PRESENTES"] = "Caixas Presentes",
            ["CALCADO"] = "Calçado",
            ["CALCAS"] = "Calças",
            ["CALCAS GANGA"] = "Calças de Ganga",
            ["CALCAS DE GANGA"] = "Calças de Ganga",
            ["CALCOES"] = "Calções",
            ["CAMISAS"] = "Camisas",
            ["CASACOS"] = "Casacos",
            ["FATOS"] = "Fatos",
            ["FATOS DE TREINO"] = "Fatos de Treino",
            ["MALHAS"] = "Malhas / Camisolas",
            ["MALHAS CAMISOLAS"] = "Malhas / Camisolas",
            ["MEIAS"] = "Meias",
            ["POLOS"] = "Polos",
            ["ROUPA INTERIOR"] = "Roupa Interior",
            ["SWEATSHIRTS"] = "Sweatshirts",
            ["T SHIRTS"] = "T-Shirts",
        };

    private static readonly IReadOnlyDictionary<string, string> SubFamilyAliases = BuildSubFamilyAliases();

    /// <summary>
    /// Example: "  h   calcas de ganga" cleans to "h calcas de ganga", loses the "h " prefix, is
    /// keyed as "CALCAS DE GANGA" and resolves to "Calças de Ganga".
    /// </summary>
    public static string? NormalizeFamily(string? raw)
    {
        var value = Clean(raw);
        if (value is null)
            return null;

        // Only a single H or M followed by a space is removed, so "HM Polos" or "Homem" stay
        // intact. The length check ensures that text remains after the prefix.
        if (value.Length > 2 &&
            (value.StartsWith("H ", StringComparison.OrdinalIgnoreCase) ||
             value.StartsWith("M ", StringComparison.OrdinalIgnoreCase)))
        {
            value = value[2..].Trim();
        }

        var key = Key(value);
        // An unknown family is returned cleaned and without its prefix, but otherwise in its
        // original spelling.
        return FamilyAliases.TryGetValue(key, out var canonical) ? canonical : value;
    }

    public static string? NormalizeSubFamily(string? raw)
    {
        var value = Clean(raw);
        // Placeholders are tested after cleaning, so "  --  " and "(Sem Sub-Família)" both give
        // null rather than a label.
        if (value is null || IsPlaceholder(value))
            return null;

        var key = Key(value);
        return SubFamilyAliases.TryGetValue(key, out var canonical) ? canonical : value;
    }

    /// <summary>
    /// True for null or blank input, one to three dashes, or the "sem sub-familia" marker with or
    /// without the accent, compared case-insensitively after trimming.
    /// </summary>
    public static bool IsPlaceholder(string? value) =>
        string.IsNullOrWhiteSpace(value) ||
        value.Trim() is "-" or "--" or "---" ||
        value.Trim().Equals("(sem sub-familia)", StringComparison.OrdinalIgnoreCase) ||
        value.Trim().Equals("(sem sub-família)", StringComparison.OrdinalIgnoreCase);

    private static string? Clean(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? null : Spaces.Replace(raw.Trim(), " ");

    /// <summary>
    /// Example: "T-shirts com Padrão" becomes "T SHIRTS COM PADRAO". Any run of characters that are
    /// not letters or digits becomes one space, and a space is written only before a kept
    /// character, so no leading or trailing separator appears.
    /// </summary>
    private static string Key(string value)
    {
        // FormD splits accented letters into a base letter plus a combining mark, so dropping the
        // marks leaves the plain letter.
        var normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        var pendingSeparator = false;

        foreach (var c in normalized)
        {
            // This skip must precede the letter test. A combining mark is not a letter, so without
            // it the mark would set a separator and "Calçado" would key as "CALC ADO".
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            if (char.IsLetterOrDigit(c))
            {
                if (pendingSeparator && builder.Length > 0)
                    _ = builder.Append(' ');
                _ = builder.Append(char.ToUpperInvariant(c));
                pendingSeparator = false;
                continue;
            }
            pendingSeparator = true;
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Each canonical label is mapped from its own key, so spellings that differ only in case,
    /// accents, spacing or punctuation resolve to it. A later label with the same key overwrites an
    /// earlier one.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildSubFamilyAliases()
    {
        var canonicalValues = new[]
        {
            "Bolsas / Mochilas", "Bonés / Chapéus / Boinas", "Botões de Punho", "Cachecóis",
            "Carteiras", "Cintos", "Coletes / Cerimónia", "Gorros / Luvas / Cachecóis",
            "Gravatas", "Gravatões", "Laços", "Lenços de Bolso", "Lenços Seda",
            "Suspensórios", "Travessão", "Caixa Cintos", "Caixa Gravatas", "Embalagem - Grande - Presente",
            "Embalagem - Pequena - Presente", "Porta-Fatos", "Saco Grande", "Saco Médio", "Saco Pequeno",
            "Botas", "Chinelos", "Sapatilhas / Ténis", "Sapatos Descontraídos", "Sapatos Formais",
            "5 Bolsos", "Calças Bombazine", "Calças de Linho", "Calças Formais", "Chinos",
            "Extra Slim", "Regular", "Relaxed", "Slim", "Banho", "Bermudas", "Ganga",
            "Camisas Descontraídas", "Camisas Formais", "Camisas Linho", "Camisas Manga Curta", "Sobrecamisas",
            "Blusões", "Cardigan", "Casacos", "Casacos de Ganga", "Casacos de Pele", "Casacos Estilo Bomber",
            "Casacos Penas", "Coletes", "Parkas", "Sobretudos", "Fatos De Três Peças", "Fatos Formais",
            "Fatos Mix & Match", "Fatos Noivos", "Fatos Smokings", "Calças", "Camsiolas",
            "Cardigans / Cardigans de fecho", "Malhas Com Zip", "Malhas de Gola Alta", "Malhas Gola em V",
            "Malhas Gola Redonda", "Malhas Meia Gola", "Polos de Malha", "Polos de Manga Comprida",
            "Polos de Manga Curta", "Boxers", "Sweatshirts", "Sweatshirts com Capuz",
            "T-shirts", "T-shirts com Padrão", "T-shirts em Malha",
        };

        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in canonicalValues)
            aliases[Key(value)] = value;

        // Of these added spellings, only "Camisolas" creates a new key. The other three produce
        // keys that the canonical list already holds and set the same labels again.
        aliases[Key("Camisolas")] = "Camsiolas";
        aliases[Key("Malhas com zip")] = "Malhas Com Zip";
        aliases[Key("Camisas formais")] = "Camisas Formais";
        aliases[Key("T-shirts com padrão")] = "T-shirts com Padrão";
        return aliases;
    }
}
