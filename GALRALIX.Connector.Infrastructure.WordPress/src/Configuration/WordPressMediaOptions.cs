namespace GALRALIX.Connector.Infrastructure.WordPress.Configuration;

/// <summary>
/// Configuration for WordPress media upload via the GALRALIX Connector plugin.
/// </summary>
/// <param name="SiteUrl">WordPress site root URL (for example <c>https://blog.example</c>).</param>
/// <param name="AllowHttpForDevelopment">When <see langword="true"/>, permits plain <c>http://</c> to localhost, 127.0.0.1, and ::1 only.</param>
/// <param name="TimeoutSeconds">HTTP timeout for upload requests.</param>
public sealed record WordPressMediaOptions(
    string SiteUrl,
    bool AllowHttpForDevelopment = false,
    int TimeoutSeconds = 60);
