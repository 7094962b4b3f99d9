/*
 * Holds a connection check outcome, whether write permissions showed, and an optional error.
 */
namespace GALRALIX.Connector.Application.Models;

public sealed record PhcConnectionCheck(
    bool Success,
    bool WritePermissionsDetected,
    string? Error);
