/*
 * Exposes two read-only status routes. One is a fixed app identity and version probe that touches
 * no store. The other is a health report that checks setup readiness, tests the PHC and
 * WooCommerce connections only when setup is ready, and adds job counts and the latest sync run.
 */
using GALRALIX.Connector.Application;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Service.Setup;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace GALRALIX.Connector.Service.Api;

public static class HealthEndpoints
{
    public static IEndpointRouteBuilder MapHealthEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/api/desktop/status", () => Results.Ok(new
        {
            appId = "zgconnector.desktop.v1",
            connectorVersion = ReleaseInfo.Version
        }));

        endpoints.MapGet("/api/health", async (
            ISettingsStore settings,
            ISecretStore secrets,
            IPhcAdapter phc,
            IWooCommerceAdapter woo,
            ISyncJobStore jobs,
            ISyncRunStore runs,
            CancellationToken ct) =>
        {
            // Readiness is checked first because its result decides whether the connection tests
            // below run at all.
            var setup = await ConnectorSetupReadiness.CheckAsync(settings, secrets, ct);
            var connector = await settings.GetAsync<ConnectorSettings>(ConnectorSettingKeys.Connector, ct) ?? ConnectorSettings.Default;
            // When setup is not ready, no connection is attempted and phc and woo come back as
            // null in the response.
            var phcCheck = setup.IsReady ? await phc.TestConnectionAsync(ct) : null;
            var wooCheck = setup.IsReady ? await woo.TestConnectionAsync(ct) : null;
            var latest = await runs.GetLatestAsync(ct);
            var pending = await jobs.CountByStatusAsync("pending", ct);
            var deadLetter = await jobs.CountByStatusAsync("dead_letter", ct);

            // The reply is always 200. Callers must read ready, missing and the check results to
            // tell whether the connector is working.
            return Results.Ok(new
            {
                product = "ZGconnector",
                version = ReleaseInfo.DisplayVersion,
                ready = setup.IsReady,
                missing = setup.Missing,
                paused = connector.IsPaused,
                phc = phcCheck,
                woo = wooCheck,
                pendingJobs = pending,
                deadLetterJobs = deadLetter,
                latestRun = latest
            });
        });

        return endpoints;
    }
}
