/*
 * Immutable request records: a nullable category path with an ignore flag, and a nullable tag
 * list.
 */
namespace GALRALIX.Connector.Service.Api;

public sealed record CategoryMappingRequest(string? WooCategoryPath, bool Ignore);

public sealed record TagAssignmentRequest(IReadOnlyList<string>? Tags);
