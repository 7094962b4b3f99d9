/*
 * Category entry with a key, an optional SubFamily, and its product count.
 */
namespace GALRALIX.Connector.Application.Models;

public sealed record PublicationCategoryItem(
    string Key,
    string? SubFamily,
    int ProductCount);
