/*
 * Immutable records that describe a publication panel's state and a preview of product counts
 * under its rules.
 */
namespace GALRALIX.Connector.Application.Models;

using GALRALIX.Connector.Application.Configuration;

/// <summary>
/// Holds plain counts only; nothing here computes them or checks how the exclusion figures relate
/// to the totals.
/// </summary>
public sealed record PublicationPreview(int TotalProducts, int EligibleProducts, int ExcludedProducts, int ExcludedByCategory, int ExcludedByTag, int ExcludedByPhotos, int ProductsWithoutPhotos, int ProductsWithIncompleteColorPhotos);
public sealed record PublicationPanelState(PublicationRules Rules, IReadOnlyList<PublicationFamilyOption> Categories, IReadOnlyList<PublicationTagOption> Tags, PublicationPreview Preview);
