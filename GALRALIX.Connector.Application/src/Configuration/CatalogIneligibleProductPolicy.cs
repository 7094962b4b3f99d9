namespace GALRALIX.Connector.Application.Configuration;

/// <summary>Comportamento sobre produtos fora do critério de publicação escolhido.</summary>
public enum CatalogIneligibleProductPolicy
{
    /// <summary>
    /// Zero is KeepPublished, so an unset policy leaves products published.
    /// </summary>
    KeepPublished = 0,
    Draft = 1,
    HideFromCatalog = 2
}
