/*
 * Validates supplier and image addresses: a host must be a public DNS name with a dot, and a URL
 * must be absolute HTTPS on port 443 without credentials. EnsureAllowed adds a check that the host
 * is in a given list.
 */
using System.Net;

namespace GALRALIX.Connector.Application.Media.Suppliers;

public static class SupplierUrlPolicy
{
    public static string Host(string? value)
    {
        // Anything that looks like a URL, host with port, user info or wildcard is rejected before
        // normalisation.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 253 || value.Contains('/') || value.Contains(':') || value.Contains('@') || value.Contains('*')) throw new InvalidDataException("Indique apenas o domínio do fornecedor ou das imagens (sem https, caminhos ou asteriscos).");
        var normalized = value.Trim().TrimEnd('.').ToLowerInvariant();
        if (Uri.CheckHostName(normalized) != UriHostNameType.Dns || IPAddress.TryParse(normalized, out _) || !normalized.Contains('.') || new[] { ".localhost", ".local", ".internal", ".lan", ".home", ".test.invalid" }.Any(normalized.EndsWith)) throw new InvalidDataException("É necessário um domínio público do fornecedor.");
        // Returns the host in its ASCII (IDN) form, so later comparisons use one representation.
        return new Uri($"https://{normalized}").IdnHost;
    }

    public static void EnsurePublicUrl(Uri uri)
    {
        if (!uri.IsAbsoluteUri || uri.Scheme != "https" || uri.Port != 443 || !string.IsNullOrEmpty(uri.UserInfo) || uri.AbsoluteUri.Length > 4096) throw new InvalidDataException("Use um endereço HTTPS público, sem credenciais nem porta personalizada.");
        _ = Host(uri.IdnHost);
    }

    public static void EnsureAllowed(Uri uri, IReadOnlyCollection<string> hosts)
    {
        EnsurePublicUrl(uri);
        var host = Host(uri.IdnHost);
        // Each allowed entry is normalised the same way, so "Example.com." matches "example.com".
        if (!hosts.Any(x => string.Equals(Host(x), host, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("O endereço não corresponde ao site do fornecedor ou à fotografia encontrada.");
    }
}
