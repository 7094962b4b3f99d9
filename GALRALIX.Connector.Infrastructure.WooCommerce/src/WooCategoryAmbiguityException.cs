using GALRALIX.Connector.Application.Errors;

namespace GALRALIX.Connector.Infrastructure.WooCommerce;

/// <summary>
/// Exceção permanente levantada quando uma categoria tem múltiplas correspondências exatas
/// no WooCommerce (ambiguidade).
/// </summary>
public sealed class WooCategoryAmbiguityException : PermanentSyncException
{
    /// <summary>
    /// Permanent, so the sync treats it as non-retryable; matches is the count of exact-name hits,
    /// expected above one.
    /// </summary>
    public WooCategoryAmbiguityException(string category, int matches)
        : base($"A categoria '{category}' tem {matches} correspondências exatas no WooCommerce.") { }
}
