using System.Text.RegularExpressions;

namespace GALRALIX.Connector.Service.Logging;

/// <summary>
/// Masks credentials and personal data in text that leaves the service (error replies, diagnostic
/// files, exported logs). The text keeps its shape so a support reader still sees which value was
/// there.
/// </summary>
public static partial class SensitiveDataRedactor
{
    private const string Mask = "***";

    public static string Sanitize(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var text = PrivateKeyBlock().Replace(value, "-----PRIVATE KEY " + Mask + "-----");
        text = AuthorizationScheme().Replace(text, m => m.Groups["scheme"].Value + " " + Mask);
        text = UrlCredentials().Replace(text, m => m.Groups["scheme"].Value + Mask + "@");
        text = NamedValue().Replace(text, m =>
        {
            var quote = m.Groups["quote"].Value;
            return m.Groups["name"].Value + quote + Mask + quote;
        });
        text = WooKey().Replace(text, m => m.Groups["prefix"].Value + "_" + Mask);
        return Email().Replace(text, Mask + "@" + Mask);
    }

    [GeneratedRegex(@"-----BEGIN [A-Z ]*PRIVATE KEY-----[\s\S]*?-----END [A-Z ]*PRIVATE KEY-----")]
    private static partial Regex PrivateKeyBlock();

    // "Basic dXNlcjpwYXNz" / "Bearer eyJ..." in headers or messages.
    [GeneratedRegex(@"\b(?<scheme>Basic|Bearer)\s+[A-Za-z0-9+/=._~-]{6,}", RegexOptions.IgnoreCase)]
    private static partial Regex AuthorizationScheme();

    // https://user:password@host
    [GeneratedRegex(@"(?<scheme>\b[a-z][a-z0-9+.-]*://)[^/\s:@]+:[^/\s@]+@", RegexOptions.IgnoreCase)]
    private static partial Regex UrlCredentials();

    // name=value, name: value, "name": "value" -- JSON, query strings, connection strings and log lines.
    [GeneratedRegex(@"(?<name>\b[\w.-]*(?:password|passwd|pwd|secret|token|api[_-]?key|consumer[_-]?key|private[_-]?key|access[_-]?key|authorization|user\s?id)""?\s*[:=]\s*)(?:(?<quote>"")[^""]*""|(?<quote>')[^']*'|[^\s;,&""'}\]]+)", RegexOptions.IgnoreCase)]
    private static partial Regex NamedValue();

    // WooCommerce REST keys (ck_..., cs_...) wherever they appear.
    [GeneratedRegex(@"\b(?<prefix>ck|cs)_[A-Za-z0-9]{8,}\b")]
    private static partial Regex WooKey();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial Regex Email();
}
