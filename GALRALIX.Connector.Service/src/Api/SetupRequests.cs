/*
 * Immutable records that carry setup settings for a database connection, a store, a media site and
 * sync rules; they hold values only and do no checking.
 */
namespace GALRALIX.Connector.Service.Api;

using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Domain.Products;

/// <summary>
/// Username, Password, ProfileName, WarehouseCode and PriceListCode may be null.
/// </summary>
public sealed record PhcSetupRequest(
    string Server,
    string Database,
    bool IntegratedSecurity,
    string? Username,
    string? Password,
    bool Encrypt,
    bool TrustServerCertificate,
    string? ProfileName,
    string? WarehouseCode,
    string? PriceListCode);

/// <summary>
/// AllowHttpForDevelopment is false unless a caller sets it.
/// </summary>
public sealed record WooSetupRequest(
    string StoreUrl,
    string ConsumerKey,
    string ConsumerSecret,
    bool AllowHttpForDevelopment = false);
/// <summary>
/// AllowHttpForDevelopment is false unless a caller sets it.
/// </summary>
public sealed record WordPressMediaSetupRequest(
    string SiteUrl,
    string Username,
    string ApplicationPassword,
    bool AllowHttpForDevelopment = false);

/// <summary>
/// When a caller omits them, SyncIntervalMinutes is 5 and MaxParallelWooRequests is 2.
/// </summary>
public sealed record RulesSetupRequest(
    string? WarehouseCode,
    string? PriceListCode,
    InactiveProductPolicy InactiveProductPolicy,
    PriceTaxMode PriceTaxMode,
    IReadOnlyList<TaxMapping> TaxMappings,
    bool SyncCategories,
    int SyncIntervalMinutes = 5,
    int MaxParallelWooRequests = 2);
