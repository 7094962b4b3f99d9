/*
 * Chooses which products are published and how strict the photo requirement is.
 */
namespace GALRALIX.Connector.Application.Configuration;

public enum PublicationSelectionMode { All = 0, SelectedOnly = 1 }

public enum PublicationPhotoPolicy
{
    AllowMissing = 0,
    RequireAnyPhoto = 1,
    RequireCompleteByColor = 2
}
