/*
 * Declares the licence data records: an activation request, licence claims with their validity
 * dates, an envelope pairing a payload with its signature, and a validation result with optional
 * claims.
 */
namespace GALRALIX.Connector.Application.Licensing;

public sealed record ActivationRequest(
    int Schema,
    string Product,
    string InstallationId,
    string StoreUrl,
    DateTimeOffset CreatedAtUtc);

public sealed record LicenseClaims(
    int Schema,
    string Product,
    string Edition,
    string LicenseId,
    string Customer,
    string InstallationId,
    string StoreUrl,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresAtUtc);

public sealed record LicenseEnvelope(string Payload, string Signature);

public sealed record LicenseResult(bool IsValid, string Status, string Message, LicenseClaims? Claims);
