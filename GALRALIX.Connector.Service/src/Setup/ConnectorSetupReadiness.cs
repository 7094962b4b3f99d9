using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Infrastructure.PHC.Configuration;
using GALRALIX.Connector.Infrastructure.WooCommerce.Configuration;

namespace GALRALIX.Connector.Service.Setup;

/// <summary>
/// Decides whether the connector may read and sync on its own: it looks only at what is stored
/// (settings and secrets), never calls PHC or the shop, so it is cheap enough for every status call.
/// </summary>
public static class ConnectorSetupReadiness
{
    public static async Task<ConnectorSetupReadinessResult> CheckAsync(ISettingsStore settings, ISecretStore secrets, CancellationToken ct)
    {
        var missing = new List<string>();

        var phc = await settings.GetAsync<PhcSqlOptions>(ConnectorSettingKeys.PhcSql, ct);
        // Credentials are looked at only once server and database are set, so each area adds at
        // most one entry.
        if (phc is null || string.IsNullOrWhiteSpace(phc.Server) || string.IsNullOrWhiteSpace(phc.Database))
        {
            missing.Add("Ligação PHC (servidor e base de dados)");
        }
        else if (!phc.IntegratedSecurity &&
                 (string.IsNullOrWhiteSpace(phc.Username) || string.IsNullOrEmpty(await secrets.GetAsync("PhcSqlPassword", ct))))
        {
            missing.Add("Credenciais SQL do PHC");
        }

        var woo = await settings.GetAsync<WooCommerceOptions>(ConnectorSettingKeys.WooCommerce, ct);
        if (woo is null || string.IsNullOrWhiteSpace(woo.StoreUrl))
        {
            missing.Add("Endereço da loja WooCommerce");
        }

        // The keys are checked even when the store address is missing, so both can be listed
        // together.
        if (string.IsNullOrEmpty(await secrets.GetAsync("WooConsumerKey", ct)) ||
            string.IsNullOrEmpty(await secrets.GetAsync("WooConsumerSecret", ct)))
        {
            missing.Add("Chaves da API WooCommerce");
        }

        var rules = await settings.GetAsync<ConnectorSettings>(ConnectorSettingKeys.Connector, ct);
        // Missing settings and an empty TaxMappings list both count as missing.
        if (rules?.TaxMappings is not { Count: > 0 })
        {
            missing.Add("Regras com pelo menos um mapeamento de IVA");
        }

        return new ConnectorSetupReadinessResult(missing.Count == 0, missing);
    }

    /// <summary>
    /// This gives an empty string when ready; the missing entries are joined with "; ".
    /// </summary>
    public static string BuildError(ConnectorSetupReadinessResult readiness) =>
        readiness.IsReady
            ? string.Empty
            : "Configuração incompleta. Em falta: " + string.Join("; ", readiness.Missing) + ".";
}
