namespace GALRALIX.Connector.Domain.Products;

/// <summary>Business rules applied during normalization.</summary>
public static class ProductPolicies
{
    /// <summary>Negative stock is normalized to 0 (no ghost stock); fractions are floored.</summary>
    public static int NormalizeStock(decimal stock)
        => (int)Math.Floor(Math.Max(stock, 0m));
}
