/*
 * Immutable connector configuration; a with-expression gives a changed copy.
 */
using GALRALIX.Connector.Domain.Products;
namespace GALRALIX.Connector.Application.Configuration;
public sealed record ConnectorSettings(
	string StoreUrl,
	TimeSpan SyncInterval,
	string PhcProfileName,
	string? WarehouseCode,
	string? PriceListCode,
	InactiveProductPolicy InactiveProductPolicy,
	PriceTaxMode PriceTaxMode,
	IReadOnlyList<TaxMapping> TaxMappings,
	bool SyncCategories,
	int MaxParallelWooRequests,
	bool IsPaused)
{
	/// <summary>
	/// Defaults start paused, with an empty store URL, five-minute interval, two parallel Woo
	/// requests, no warehouse or price list, and no tax mappings.
	/// </summary>
	public static ConnectorSettings Default => new(
		string.Empty,
		TimeSpan.FromMinutes(5),
		"example-readonly",
		null,
		null,
		InactiveProductPolicy.Ignore,
		PriceTaxMode.Exclusive,
		Array.Empty<TaxMapping>(),
		false,
		2,
		true);
}
