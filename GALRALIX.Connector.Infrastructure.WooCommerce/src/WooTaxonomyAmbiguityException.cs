/*
 * Raised when several WooCommerce taxonomy entries share one exact name, so none can be chosen
 * automatically.
 */
namespace GALRALIX.Connector.Infrastructure.WooCommerce;

public sealed class WooTaxonomyAmbiguityException(string taxonomy, string name, int count)
    : InvalidOperationException($"A taxonomia WooCommerce '{taxonomy}' contém {count} registos com o nome exato '{name}'. É necessária intervenção.");
