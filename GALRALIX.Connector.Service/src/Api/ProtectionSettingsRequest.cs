/*
 * Bundles protection settings with an SMTP password, which may be null, into one immutable request
 * record.
 */
using System.Text.Json.Serialization;
using GALRALIX.Connector.Domain;
using GALRALIX.Connector.Infrastructure.Persistence;

namespace GALRALIX.Connector.Service.Api;

public sealed record ProtectionSettingsRequest(
    Protection.ProtectionSettings Config,
    string? SmtpPassword);
