/*
 * Pairs a tag name with the number of products carrying it.
 */
namespace GALRALIX.Connector.Application.Models;

public sealed record PublicationTagOption(
    string Tag,
    int ProductCount);
