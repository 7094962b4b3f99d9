/*
 * Pairs a PhcRate value with the Woo tax class slug it maps to.
 */
namespace GALRALIX.Connector.Application.Configuration;
public sealed record TaxMapping(decimal PhcRate, string WooTaxClassSlug);
