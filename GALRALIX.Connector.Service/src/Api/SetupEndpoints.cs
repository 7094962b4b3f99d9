/*
 * Registers the setup and catalog-read HTTP API that a setup UI drives step by step. A GET issues
 * the antiforgery request token, which the client must send on every POST here, since each one
 * calls ValidateAntiforgery. PHC, WooCommerce, WordPress media and rule handlers save options
 * through ISettingsStore and credentials through ISecretStore, and the state endpoint reports only
 * whether each secret is present, never its value. Several handlers share the "catalog.read.state"
 * entry and clear its NextRunAt when PHC connects or read settings change. The dry run reads the
 * catalog through the coordinator and marks setup complete only when the readiness check passes
 * and nothing is blocking.
 */
using Microsoft.AspNetCore.Antiforgery;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Application;
using GALRALIX.Connector.Infrastructure.PHC.Configuration;
using GALRALIX.Connector.Infrastructure.WooCommerce.Configuration;
using GALRALIX.Connector.Infrastructure.WordPress.Configuration;
using GALRALIX.Connector.Service.HostedServices;
using GALRALIX.Connector.Service.Logging;
using GALRALIX.Connector.Service.Setup;

namespace GALRALIX.Connector.Service.Api;

public static class SetupEndpoints
{
    /// <summary>
    /// Extension method that returns the same builder, so the caller can chain further mappings.
    /// </summary>
    public static IEndpointRouteBuilder MapSetupEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/api/antiforgery/token", (HttpContext context, IAntiforgery antiforgery) =>
        {
            // GetAndStoreTokens also sets the cookie half of the pair on the response, so only the
            // request token needs to go in the body.
            var tokens = antiforgery.GetAndStoreTokens(context);
            return Results.Ok(new { requestToken = tokens.RequestToken });
        });

        endpoints.MapGet("/api/setup/state", async (ISettingsStore settings, ISecretStore secrets, CancellationToken ct) =>
        {
            var phc = await settings.GetAsync<PhcSqlOptions>(ConnectorSettingKeys.PhcSql, ct);
            var woo = await settings.GetAsync<WooCommerceOptions>(ConnectorSettingKeys.WooCommerce, ct);
            // Rules fall back to ConnectorSettings.Default, while phc, wooCommerce and
            // wordpressMedia can come back null when never saved.
            var rules = await settings.GetAsync<ConnectorSettings>(ConnectorSettingKeys.Connector, ct) ?? ConnectorSettings.Default;
            var complete = await settings.GetAsync<bool>(ConnectorSettingKeys.SetupComplete, ct);
            // Secrets are read only to derive the *Saved and *Configured flags below, where both
            // null and empty count as not saved.
            var phcSecret = await secrets.GetAsync("PhcSqlPassword", ct);
            var wooKeySecret = await secrets.GetAsync("WooConsumerKey", ct);
            var wooSecretSecret = await secrets.GetAsync("WooConsumerSecret", ct);
            var wpUserSecret = await secrets.GetAsync("WordPressUsername", ct);
            var wpPassSecret = await secrets.GetAsync("WordPressApplicationPassword", ct);
            var media = await settings.GetAsync<WordPressMediaOptions>(ConnectorSettingKeys.WordPressMedia, ct);
            return Results.Ok(new
            {
                completed = complete,
                phc,
                wooCommerce = woo,
                rules,
                phcPasswordSaved = !string.IsNullOrEmpty(phcSecret),
                wooKeySaved = !string.IsNullOrEmpty(wooKeySecret),
                wooSecretSaved = !string.IsNullOrEmpty(wooSecretSecret),
                wordpressUsernameConfigured = !string.IsNullOrEmpty(wpUserSecret),
                wordpressApplicationPasswordConfigured = !string.IsNullOrEmpty(wpPassSecret),
                wordpressMedia = media,
            });
        });

        endpoints.MapPost("/api/setup/phc", async (PhcSetupRequest request, ISettingsStore settings, ISecretStore secrets, IPhcAdapter phc, CancellationToken ct) =>
        {
            // ProfileName falls back to "example-readonly" when blank, and the optional codes stay
            // null rather than empty when omitted.
            var options = new PhcSqlOptions(
                request.Server.Trim(),
                request.Database.Trim(),
                request.IntegratedSecurity,
                request.Username?.Trim(),
                request.Encrypt,
                request.TrustServerCertificate,
                string.IsNullOrWhiteSpace(request.ProfileName) ? "example-readonly" : request.ProfileName.Trim(),
                request.WarehouseCode?.Trim(),
                request.PriceListCode?.Trim());

            // Options are saved before the connection test, so a failed test still leaves the new
            // values stored.
            await settings.SetAsync(ConnectorSettingKeys.PhcSql, options, DateTimeOffset.UtcNow, ct);

            // A blank password keeps whatever secret is already stored, so the form can be
            // resubmitted without retyping it.
            if (!string.IsNullOrWhiteSpace(request.Password))
            {
                await secrets.SetAsync("PhcSqlPassword", request.Password, ct);
            }

            // The test takes no options argument, which is why both writes above happen before it.
            var check = await phc.TestConnectionAsync(ct);
            if (check.Success)
            {
                // With no stored state, a "waiting" state with zero counters is created; the
                // with-expression keeps every other field and only clears NextRunAt.
                var state = await settings.GetAsync<CatalogReadState>("catalog.read.state", ct) ?? new CatalogReadState("waiting", null, null, null, 0, 0, 0, null);
                await settings.SetAsync("catalog.read.state", state with { NextRunAt = null }, DateTimeOffset.UtcNow, ct);
            }

            // The check result is the body in both cases, and only the status code tells success
            // from failure.
            return check.Success ? Results.Ok(check) : Results.BadRequest(check);
        }).ValidateAntiforgery();

        endpoints.MapPost("/api/setup/woocommerce", async (
            WooSetupRequest request,
            ISettingsStore settings,
            ISecretStore secrets,
            IWooCommerceAdapter woo,
            CancellationToken ct) =>
        {
            var options = new WooCommerceOptions(request.StoreUrl.Trim(), request.AllowHttpForDevelopment, 30);
            await settings.SetAsync(ConnectorSettingKeys.WooCommerce, options, DateTimeOffset.UtcNow, ct);

            // Each blank credential keeps the stored secret, so the key and secret can be updated
            // independently.
            if (!string.IsNullOrWhiteSpace(request.ConsumerKey))
            {
                await secrets.SetAsync("WooConsumerKey", request.ConsumerKey, ct);
            }

            if (!string.IsNullOrWhiteSpace(request.ConsumerSecret))
            {
                await secrets.SetAsync("WooConsumerSecret", request.ConsumerSecret, ct);
            }

            var check = await woo.TestConnectionAsync(ct);
            return check.Success ? Results.Ok(check) : Results.BadRequest(check);
        }).ValidateAntiforgery();

        endpoints.MapPost("/api/setup/wordpress-media", async (
            WordPressMediaSetupRequest request,
            ISettingsStore settings,
            ISecretStore secrets,
            CancellationToken ct) =>
        {
            if (!Uri.TryCreate(request.SiteUrl.Trim(), UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps &&
                 (!request.AllowHttpForDevelopment || uri.Scheme != Uri.UriSchemeHttp)))
            {
                return Results.BadRequest(new { error = "A URL WordPress deve usar HTTPS." });
            }

            // The trimmed string is stored, not the parsed Uri, so later readers see exactly what
            // was validated.
            await settings.SetAsync(ConnectorSettingKeys.WordPressMedia, new WordPressMediaOptions(
                request.SiteUrl.Trim(),
                request.AllowHttpForDevelopment,
                60), DateTimeOffset.UtcNow, ct);

            // Unlike the WooCommerce credentials, the username and application password are
            // trimmed before storing, and blank values keep the existing secrets.
            if (!string.IsNullOrWhiteSpace(request.Username))
            {
                await secrets.SetAsync("WordPressUsername", request.Username.Trim(), ct);
            }

            if (!string.IsNullOrWhiteSpace(request.ApplicationPassword))
            {
                await secrets.SetAsync("WordPressApplicationPassword", request.ApplicationPassword.Trim(), ct);
            }

            // Nothing is tested here; the connection is checked separately through the /test
            // endpoint below.
            return Results.Ok(new { saved = true });
        }).ValidateAntiforgery();

        endpoints.MapPost("/api/setup/wordpress-media/test", async (IWordPressMediaAdapter wordpress, CancellationToken ct) =>
        {
            var result = await wordpress.TestConnectionAsync(ct);
            return result.Success ? Results.Ok(result) : Results.BadRequest(result);
        }).ValidateAntiforgery();

        // A read-only GET, so it carries no antiforgery check.
        endpoints.MapGet("/api/setup/woocommerce/tax-classes", async (IWooCommerceAdapter woo, CancellationToken ct) =>
            Results.Ok(await woo.GetTaxClassSlugsAsync(ct)));

        endpoints.MapPost("/api/setup/rules", async (RulesSetupRequest request, ISettingsStore settings, IWooCommerceAdapter woo, CancellationToken ct) =>
        {
            // The cheap input checks come before the WooCommerce call, so invalid requests never
            // reach the store.
            if (request.SyncIntervalMinutes < 1)
            {
                return Results.BadRequest(new { error = "O intervalo mínimo é 1 minuto." });
            }

            if (request.TaxMappings is null || request.TaxMappings.Count == 0)
            {
                return Results.BadRequest(new { error = "Configure pelo menos um mapeamento de IVA." });
            }

            var classes = await woo.GetTaxClassSlugsAsync(ct);
            // Slugs are looked up in the fetched list, then reported once each ignoring case;
            // "Reduced" and "reduced" both missing yield a single entry.
            var missing = request.TaxMappings
                .Where(x => !classes.Contains(x.WooTaxClassSlug))
                .Select(x => x.WooTaxClassSlug)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (missing.Length > 0)
            {
                return Results.BadRequest(new { error = "Classes de IVA inexistentes no WooCommerce.", missing });
            }

            var wooOptions = await settings.GetAsync<WooCommerceOptions>(ConnectorSettingKeys.WooCommerce, ct);
            // Without saved WooCommerce options, the rules are stored with an empty store URL.
            var storeUrl = wooOptions?.StoreUrl ?? string.Empty;

            // Armazém e Tabela de Preços são da ligação PHC, não do
            // contrato nem da página Sincronização — persistem em phc.sql.
            var phcOptions = await settings.GetAsync<PhcSqlOptions>(ConnectorSettingKeys.PhcSql, ct);
            // When PHC was never configured, the codes are kept only in ConnectorSettings below.
            if (phcOptions is not null)
            {
                phcOptions = phcOptions with
                {
                    WarehouseCode = request.WarehouseCode?.Trim(),
                    PriceListCode = request.PriceListCode?.Trim(),
                };
                await settings.SetAsync(ConnectorSettingKeys.PhcSql, phcOptions, DateTimeOffset.UtcNow, ct);
            }

            // MaxParallelWooRequests is clamped to 1..4, so 0 becomes 1 and 10 becomes 4; the
            // profile name follows the PHC options or the same default used by the PHC handler.
            var configuration = new ConnectorSettings(
                storeUrl,
                TimeSpan.FromMinutes(request.SyncIntervalMinutes),
                phcOptions?.ProfileName ?? "example-readonly",
                request.WarehouseCode?.Trim(),
                request.PriceListCode?.Trim(),
                request.InactiveProductPolicy,
                request.PriceTaxMode,
                request.TaxMappings,
                true,
                Math.Clamp(request.MaxParallelWooRequests, 1, 4),
                true);
            // The whole rules object replaces the previous one, and the stored value is echoed
            // back to the client.
            await settings.SetAsync(ConnectorSettingKeys.Connector, configuration, DateTimeOffset.UtcNow, ct);

            return Results.Ok(configuration);
        }).ValidateAntiforgery();

        endpoints.MapGet("/api/catalog-read", async (ISettingsStore settings, CancellationToken ct) =>
        {
            // Normalize runs on both read and write, so a missing or partial stored value is
            // returned in the same form that a save would produce.
            var config = CatalogReadSettings.Normalize(await settings.GetAsync<CatalogReadSettings>("catalog.read.settings", ct));
            var state = await settings.GetAsync<CatalogReadState>("catalog.read.state", ct) ?? new CatalogReadState("waiting", null, null, null, 0, 0, 0, null);
            return Results.Ok(new { settings = config, state });
        });

        // The body is nullable, so an empty request still reaches Normalize and is saved as
        // normalized settings.
        endpoints.MapPost("/api/catalog-read/settings", async (CatalogReadSettings? request, ISettingsStore settings, CancellationToken ct) =>
        {
            var config = CatalogReadSettings.Normalize(request);
            await settings.SetAsync("catalog.read.settings", config, DateTimeOffset.UtcNow, ct);
            var state = await settings.GetAsync<CatalogReadState>("catalog.read.state", ct) ?? new CatalogReadState("waiting", null, null, null, 0, 0, 0, null);
            // As after a successful PHC test, only NextRunAt is cleared and the rest of the read
            // state is kept.
            await settings.SetAsync("catalog.read.state", state with { NextRunAt = null }, DateTimeOffset.UtcNow, ct);
            return Results.Ok(config);
        }).ValidateAntiforgery();

        endpoints.MapPost("/api/setup/dry-run", async (
            CatalogAutoSyncCoordinator coordinator,
            ISettingsStore settings,
            ISecretStore secrets,
            ILoggerFactory loggerFactory,
            CancellationToken ct) =>
        {
            try
            {
                // A null result means another read or sync holds the coordinator, which maps to
                // 409 rather than an error.
                var result = await coordinator.TryReadCatalogAsync(startFullSync: false, ct);
                if (result is null)
                {
                    return Results.Conflict(new { error = "Já existe uma leitura ou sincronização em curso. Aguarde a conclusão." });
                }

                // Readiness is checked after the read, and both conditions must hold; this
                // endpoint only ever sets the flag to true and never clears it.
                var readiness = await ConnectorSetupReadiness.CheckAsync(settings, secrets, ct);
                if (readiness.IsReady && result.BlockingCount == 0)
                {
                    await settings.SetAsync(ConnectorSettingKeys.SetupComplete, true, DateTimeOffset.UtcNow, ct);
                }

                return Results.Ok(result);
            }
            catch (Exception exception)
            {
                // The full exception goes to the log, while the client gets only the sanitized
                // message with status 500.
                loggerFactory.CreateLogger("CatalogDryRun").LogError(exception, "Dry Run do Catálogo 2.0 falhou.");
                return Results.Json(
                    new { error = SensitiveDataRedactor.Sanitize(exception.Message) },
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        }).ValidateAntiforgery();

        // Always answers 400 pointing to the Sync page, but still requires the antiforgery token
        // like the other POSTs.
        endpoints.MapPost("/api/setup/enable", () =>
            Results.BadRequest(new { error = "A ativação é gerida na página Sincronização. Configure e confirme a sincronização automática nessa página." })).ValidateAntiforgery();

        // Returning the builder completes the fluent extension pattern.
        return endpoints;
    }
}
