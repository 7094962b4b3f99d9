/*
 * Exception types that carry structured details about sync failures, so catch sites and the job
 * processor can act on the data rather than parse messages. Remote API errors keep the HTTP
 * status, endpoint and remote error code, and the SKU conflict variant adds an optional resource
 * id. Duplicate SKUs and missing tax mappings derive from PermanentSyncException, while catalog
 * identity conflicts carry a source fingerprint and an optional inner exception.
 */
using System.Net;

namespace GALRALIX.Connector.Application.Errors;

public class RemoteApiException : Exception
{
    public RemoteApiException(
        HttpStatusCode statusCode,
        string endpoint,
        string remoteCode,
        string message) : base(message)
    {
        StatusCode = statusCode;
        Endpoint = endpoint;
        RemoteCode = remoteCode;
    }

    public HttpStatusCode StatusCode { get; }

    public string Endpoint { get; }

    public string RemoteCode { get; }
}

/// <summary>
/// Because it derives from RemoteApiException, a handler that catches the base type also receives
/// it with status, endpoint and remote code intact; ResourceId may be null.
/// </summary>
public sealed class WooSkuConflictException : RemoteApiException
{
    public WooSkuConflictException(
        HttpStatusCode statusCode,
        string endpoint,
        string remoteCode,
        string message,
        long? resourceId) : base(
        statusCode,
        endpoint,
        remoteCode,
        message)
        => ResourceId = resourceId;

    public long? ResourceId { get; }
}

/// <summary>
/// Derives directly from Exception rather than PermanentSyncException, so a catch for permanent
/// failures does not see it.
/// </summary>
public sealed class CatalogIdentityConflictException : Exception
{
    public CatalogIdentityConflictException(
        string message,
        string sourceFingerprint,
        Exception? inner = null) : base(message, inner)
        => SourceFingerprint = sourceFingerprint;

    public string SourceFingerprint { get; }
}

public sealed class DuplicateSkuException : PermanentSyncException
{
    /// <summary>
    /// The processor throws this when the SKU lookup returns more than one product, before any
    /// write; for SKU "A1" with 2 hits the message names "A1" and 2.
    /// </summary>
    public DuplicateSkuException(string sku, int matches) : base(
        $"O SKU '{sku}' tem {matches} correspondências no WooCommerce. É necessária intervenção manual.")
    {
        Sku = sku;
        Matches = matches;
    }

    public string Sku { get; }

    public int Matches { get; }
}

public sealed class MissingTaxMappingException : PermanentSyncException
{
    /// <summary>
    /// The "0.####" format drops trailing zeros and keeps at most four decimals, so 23m prints as
    /// "23" and 6.5m as "6.5".
    /// </summary>
    public MissingTaxMappingException(decimal rate)
        : base($"Não existe mapeamento de IVA para a taxa {rate:0.####}%.")
        => Rate = rate;

    public decimal Rate { get; }
}

/// <summary>
/// A failure that retrying cannot fix; the job processor dead-letters it at once.
/// </summary>
public class PermanentSyncException : Exception
{
    public PermanentSyncException(string message) : base(message)
    {
    }
}
