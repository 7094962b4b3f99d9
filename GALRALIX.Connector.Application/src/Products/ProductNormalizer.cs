/*
 * Turns a raw PHC product snapshot into the normalized product that the planner fingerprints and
 * compares, rejecting blank references and names and resolving the WooCommerce tax class from the
 * connector settings.
 */
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Errors;
using GALRALIX.Connector.Domain.Products;

namespace GALRALIX.Connector.Application.Products;

public static class ProductNormalizer
{
    public static NormalizedProduct Normalize(PhcProductSnapshot snapshot,ConnectorSettings settings)
    {
        ArgumentNullException.ThrowIfNull(snapshot);ArgumentNullException.ThrowIfNull(settings);
        var reference=snapshot.Reference?.Trim()??string.Empty;
        // WebName wins unless it is blank, else FallbackName; null becomes empty, so an all-space
        // name fails the check below.
        var name=(string.IsNullOrWhiteSpace(snapshot.WebName)?snapshot.FallbackName:snapshot.WebName)?.Trim()??string.Empty;
        if(string.IsNullOrWhiteSpace(reference))throw new PermanentSyncException("A referência PHC está vazia.");
        if(string.IsNullOrWhiteSpace(name))throw new PermanentSyncException($"O artigo PHC '{reference}' não tem designação.");
        // SingleOrDefault also throws if two mappings share the same PhcRate.
        var tax=settings.TaxMappings.SingleOrDefault(x=>x.PhcRate==snapshot.TaxRate)??throw new MissingTaxMappingException(snapshot.TaxRate);
        // Inactive articles always carry stock 0, whatever PHC reports.
        var stock=snapshot.IsActive?ProductPolicies.NormalizeStock(snapshot.Stock):0;
        // Example: 12.345 becomes 12.35 and -12.345 becomes -12.35.
        var price=decimal.Round(snapshot.Price,2,MidpointRounding.AwayFromZero);
        // Categories are dropped entirely when SyncCategories is off, and a blank category becomes
        // null.
        var category=settings.SyncCategories?snapshot.Category?.Trim():null;
        if(string.IsNullOrWhiteSpace(category))category=null;
        return new NormalizedProduct(reference,name,price,stock,tax.WooTaxClassSlug.Trim(),snapshot.IsActive,category);
    }
}
