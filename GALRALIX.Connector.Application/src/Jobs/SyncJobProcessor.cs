/*
 * Runs one product sync job and settles its outcome. It reads the payload snapshot and connector
 * settings, then finds the shop product: first through a stored mapping, then through a payload
 * product id for update or link actions, then by SKU, and creates a product only when nothing
 * matches. After the product is written it records the mapping and sync state, then completes the
 * job. On failure it either reschedules the job with a randomized delay or dead-letters it, based
 * on the failure kind and the attempt count.
 */
using System.Text.Json;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Errors;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Domain.Sync;

namespace GALRALIX.Connector.Application.Jobs;

public sealed class SyncJobProcessor
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching for the stored
    /// payload.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IWooCommerceAdapter _woo;
    private readonly IProductMappingStore _mappings;
    private readonly ISyncJobStore _jobs;

    private readonly ISettingsStore _settingsStore;

    private readonly TimeProvider _time;

    public SyncJobProcessor(
        IWooCommerceAdapter woo,
        IProductMappingStore mappings,
        ISyncJobStore jobs,
        ISettingsStore settingsStore,
        TimeProvider? timeProvider = null)
    {
        _woo = woo;
        _mappings = mappings;
        _jobs = jobs;
        _settingsStore = settingsStore;
        // Every timestamp and retry time below comes from this clock, so an injected provider
        // fixes "now".
        _time = timeProvider ?? TimeProvider.System;
    }

    public async Task ProcessAsync(SyncJob job, CancellationToken ct)
    {
        try
        {
            // A JSON "null" payload yields null and becomes a permanent failure, while malformed
            // JSON throws and reaches the catch, where it is classified.
            var payload = JsonSerializer.Deserialize<ProductSyncJobPayload>(job.PayloadSnapshot, JsonOptions)
                          ?? throw new PermanentSyncException("Payload do trabalho de sincronização inválido.");

            // When no settings are stored, the default settings supply the inactive-product
            // policy.
            var settings = (await _settingsStore.GetAsync<Configuration.ConnectorSettings>(
                               ConnectorSettingKeys.Connector,
                               ct))
                           ?? ConnectorSettings.Default;

            long wooProductId;
            var existing = await _mappings.FindByPhcReferenceAsync(
                payload.Product.Reference,
                ct);

            // An existing mapping takes precedence over the payload id and the SKU lookup, and it
            // is not re-upserted.
            if (existing is not null)
            {
                wooProductId = existing.WooProductId;
                await _woo.UpdateProductAsync(
                    wooProductId,
                    payload.Product,
                    settings.InactiveProductPolicy,
                    ct);
            }
            else
            {
                // A payload product id is used only for these two actions; any other action falls
                // through to the SKU lookup even when an id is present.
                if ((payload.Action is SyncAction.UpdateWebProduct or SyncAction.LinkAndReconcile)
                    && payload.WooProductId is not null)
                {
                    wooProductId = payload.WooProductId.Value;
                    await _woo.UpdateProductAsync(
                        wooProductId,
                        payload.Product,
                        settings.InactiveProductPolicy,
                        ct);

                    await _mappings.UpsertIdentityAsync(
                        payload.Product.Reference,
                        wooProductId,
                        "linked",
                        ct);
                }
                else
                {
                    // The PHC reference doubles as the shop SKU.
                    var skuMatches = await _woo.FindProductsBySkuAsync(
                        payload.Product.Reference,
                        ct);

                    if (skuMatches.Count > 1)
                    {
                        throw new DuplicateSkuException(
                            payload.Product.Reference,
                            skuMatches.Count);
                    }

                    // A single match is adopted and stored as "linked"; zero matches creates a
                    // product stored as "created".
                    if (skuMatches.Count == 1)
                    {
                        wooProductId = skuMatches[0].Id;
                        await _woo.UpdateProductAsync(
                            wooProductId,
                            payload.Product,
                            settings.InactiveProductPolicy,
                            ct);

                        await _mappings.UpsertIdentityAsync(
                            payload.Product.Reference,
                            wooProductId,
                            "linked",
                            ct);
                    }
                    else
                    {
                        wooProductId = await _woo.CreateProductAsync(
                            payload.Product,
                            settings.InactiveProductPolicy,
                            ct);

                        await _mappings.UpsertIdentityAsync(
                            payload.Product.Reference,
                            wooProductId,
                            "created",
                            ct);
                    }
                }
            }

            // This runs only after the shop write succeeded; if it throws, the shop already holds
            // the change and the job goes through the failure path.
            await _mappings.MarkSyncedAsync(
                payload.Product.Reference,
                payload.ProductHash,
                _time.GetUtcNow(),
                "synced",
                ct);

            // Completion comes last, so a job is completed only after every write above has
            // succeeded.
            await _jobs.CompleteAsync(job.Id, _time.GetUtcNow(), ct);
        }
        // A shop call that timed out is cancelled without the caller's token, so it is classified
        // like any other failure; only the caller's own cancellation leaves the job as it is.
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The count includes this run, so a job with 0 prior attempts fails as attempt 1.
            var attempts = job.Attempts + 1;
            var errorMessage = Truncate(ex.Message);
            var classification = FailureClassifier.Classify(ex);

            // A transient failure on attempt 4 is retried, but one on attempt 5 is dead-lettered,
            // so a job gets at most five runs; any other failure kind is dead-lettered on the
            // first failure.
            if (classification == FailureKind.Transient && attempts < 5)
            {
                // The random value in [0, 1) gives RetrySchedule jitter, and the next run is
                // scheduled at now plus the returned delay.
                var delay = RetrySchedule.GetDelay(
                    attempts,
                    Random.Shared.NextDouble());
                await _jobs.RetryAsync(
                    job.Id,
                    attempts,
                    _time.GetUtcNow() + delay,
                    errorMessage,
                    ct);
            }
            else
            {
                await _jobs.DeadLetterAsync(
                    job.Id,
                    attempts,
                    errorMessage,
                    _time.GetUtcNow(),
                    ct);
            }
        }
    }

    /// <summary>
    /// Keeps at most the first 500 characters, so a 620-character message is stored as its first
    /// 500.
    /// </summary>
    private static string Truncate(string message)
        => message.Length <= 500 ? message : message[..500];
}
