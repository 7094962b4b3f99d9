/*
 * Chooses which products are published through category and tag filters, untagged inclusion and a
 * photo policy.
 */
namespace GALRALIX.Connector.Application.Configuration;
public sealed record PublicationRules(
	PublicationSelectionMode CategoryMode,
	IReadOnlyList<string> SelectedCategoryKeys,
	PublicationSelectionMode TagMode,
	IReadOnlyList<string> SelectedTags,
	bool IncludeProductsWithoutTags,
	PublicationPhotoPolicy PhotoPolicy)
{
	/// <summary>
	/// The default publishes everything: both modes All, empty selections, untagged products
	/// included, missing photos allowed.
	/// </summary>
	public static PublicationRules Default => new(
		PublicationSelectionMode.All,
		Array.Empty<string>(),
		PublicationSelectionMode.All,
		Array.Empty<string>(),
		true,
		PublicationPhotoPolicy.AllowMissing);
}
