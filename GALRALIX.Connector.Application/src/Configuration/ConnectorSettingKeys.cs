/*
 * String keys for ISettingsStore under which each configuration section and sync state is kept;
 * dotted prefixes group related entries.
 */
using System.Text.Json.Serialization;

namespace GALRALIX.Connector.Application.Configuration;

public static class ConnectorSettingKeys
{
    public const string Connector = "connector.settings";
    public const string PhcSql = "phc.sql";
    public const string WooCommerce = "woocommerce.options";
    public const string WordPressMedia = "wordpress.media";
    public const string PublicationRules = "publication.rules";
    public const string SetupComplete = "setup.complete";
    public const string CatalogAutomaticSync = "catalog.automatic_sync";
    /// <summary>
    /// Automatic sync state has its own key, apart from its settings key, so writing one leaves the
    /// other untouched.
    /// </summary>
    public const string CatalogAutomaticSyncState = "catalog.automatic_sync.state";
    public const string CatalogInitialSyncState = "catalog.initial_sync.state";
}
