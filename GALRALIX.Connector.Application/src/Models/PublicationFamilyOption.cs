/*
 * Groups PublicationCategoryItem entries under one Family, with a product count of its own.
 */
namespace GALRALIX.Connector.Application.Models;

public sealed record PublicationFamilyOption(
    string Family,
    int ProductCount,
    IReadOnlyList<PublicationCategoryItem> Items);
