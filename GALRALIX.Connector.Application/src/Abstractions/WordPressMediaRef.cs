/*
 * Immutable value pairing a media item's numeric identifier with its source URL.
 */
namespace GALRALIX.Connector.Application.Abstractions;

public sealed record WordPressMediaRef(long Id, string SourceUrl);
