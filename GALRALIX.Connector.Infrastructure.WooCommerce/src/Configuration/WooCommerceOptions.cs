namespace GALRALIX.Connector.Infrastructure.WooCommerce.Configuration;

/// <summary>
/// Connection settings for outbound WooCommerce REST calls. The constructor
/// defaults AllowHttpForDevelopment to false (HTTPS-only).
/// </summary>
/// <param name="StoreUrl">
/// The Woo storefront root, e.g. https://shop.example.com.
/// </param>
/// <param name="AllowHttpForDevelopment">
/// Escape hatch for local runs and tests against a loopback Woo.
/// Production deployments MUST NOT set this flag.
/// </param>
/// <param name="TimeoutSeconds">
/// Request timeout in seconds. Default 30 s.
/// </param>
public sealed record WooCommerceOptions(
    string StoreUrl,
    bool AllowHttpForDevelopment = false,
    int TimeoutSeconds = 30);
