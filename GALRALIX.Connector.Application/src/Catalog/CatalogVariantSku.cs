using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GALRALIX.Connector.Application.Catalog;

// SKU sintético da variante.
//
// Forma: "{ProductCode}-{COLOR}-{SIZE}" (segmentos vazios omitidos; sem
// nenhum segmento devolve só o código). Quando a forma direta ultrapassa
// 100 caracteres, é truncada e recebe um sufixo com os primeiros 10
// caracteres do hash SHA-256 de {ProductCode}|{color_normalizada}|{size_normalizada}.
// Determinístico: as mesmas entradas geram sempre o mesmo SKU.
public static class CatalogVariantSku
{
    public static string Build(string internalReference, string? color, string? size)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(internalReference);

        var root = internalReference.Trim();
        var normalizedColor = CatalogColorNormalizer.Key(color);
        var normalizedSize = Normalize(size);

        // An empty colour or size segment is skipped, so a missing colour gives "{code}-{SIZE}"
        // rather than "{code}--{SIZE}".
        var parts = new[] { normalizedColor, normalizedSize }
            .Where(x => x.Length > 0)
            .ToArray();
        if (parts.Length == 0) return root;

        var direct = $"{root}-{string.Join('-', parts)}";
        if (direct.Length <= 100) return direct;

        // The hash covers the full normalised inputs, so two long SKUs that share the same first
        // 89 characters still differ.
        var hash = Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes($"{root}|{normalizedColor}|{normalizedSize}")))
            [..10];
        // 89 characters, then "-", then 10 hash characters gives at most 100. Trailing "-" is
        // trimmed so the joint never doubles.
        var prefix = direct[..Math.Min(89, direct.Length)].TrimEnd('-');
        return $"{prefix}-{hash}";
    }

    // Remove acentos, mantém letras/dígitos em caixa alta e colapsa qualquer
    // outra coisa (espaços, "-", pontos, parênteses) em um único "-" separador.
    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        var folded = value.Trim().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(folded.Length);
        var pendingSeparator = false;

        foreach (var ch in folded)
        {
            // After FormD, accents are separate marks and are dropped here, so "é" becomes "E".
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                continue;
            if (!char.IsLetterOrDigit(ch))
            {
                pendingSeparator = true;
                continue;
            }

            // A separator is written only between kept characters, so leading or repeated
            // punctuation never produces "-". For example, " (x.l) " becomes "X-L".
            if (pendingSeparator && builder.Length > 0) builder.Append('-');
            builder.Append(char.ToUpperInvariant(ch));
            pendingSeparator = false;
        }

        return builder.ToString().Trim('-');
    }
}
