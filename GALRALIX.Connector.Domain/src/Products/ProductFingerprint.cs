using System.Security.Cryptography;
using System.Text;

namespace GALRALIX.Connector.Domain.Products;

/// <summary>
/// Idempotency primitive: deterministic hash of the synchronisable payload.
/// Format: SHA-256 of unit-separator-joined normalized fields, hex-encoded, lowercase.
/// This exact formatting must not change without a versioned migration.
/// </summary>
public static class ProductFingerprint
{
    public static string Compute(NormalizedProduct product)
    {
        ArgumentNullException.ThrowIfNull(product);

        const string Separator = "\u001F"; // unit separator, unambiguous vs. data

        // Price is fixed to two decimals in invariant culture, so 12.5 and 12.50 both give "12.50"
        // and the hash never varies with locale. A null Category hashes the same as an empty one.
        var fields = string.Join(Separator,
            product.Reference.Trim(),
            product.Name.Trim(),
            product.RegularPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            product.StockQuantity.ToString(System.Globalization.CultureInfo.InvariantCulture),
            product.TaxClass.Trim(),
            product.IsActive ? "1" : "0",
            product.Category?.Trim() ?? string.Empty);

        var bytes = Encoding.UTF8.GetBytes(fields);
        var hash = SHA256.HashData(bytes);
        // Lowercasing is part of the fixed format; uppercase hex would change every stored
        // fingerprint.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
