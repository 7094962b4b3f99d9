/*
 * Runs one product scan as a recorded sync run: it loads connector settings, opens a run, reads
 * PHC snapshots either for one reference or page by page, then normalizes, fingerprints and plans
 * each one. Outside DryRun, create, update and link plans are serialized into queued sync jobs.
 * The local planning function shares the counters and preview list across the whole scan, and
 * calls to it are awaited one at a time. The run's counts and status are written once at the end,
 * or the run is marked failed if the scan throws.
 */
using System.Text.Json;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Jobs;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Domain.Products;
using GALRALIX.Connector.Domain.Sync;

namespace GALRALIX.Connector.Application.Products;

public sealed class ProductScanService
{
    private static readonly JsonSerializerOptions JsonOptions=new(JsonSerializerDefaults.Web);
    private readonly IPhcAdapter _phc;
    private readonly ProductSyncPlanner _planner;
    private readonly ISyncJobStore _jobs;
    private readonly ISettingsStore _settingsStore;
    private readonly GALRALIX.Connector.Application.Runs.SyncRunCoordinator _runs;
    public ProductScanService(IPhcAdapter phc,ProductSyncPlanner planner,ISyncJobStore jobs,ISettingsStore settingsStore,GALRALIX.Connector.Application.Runs.SyncRunCoordinator runs){_phc=phc;_planner=planner;_jobs=jobs;_settingsStore=settingsStore;_runs=runs;}
    public async Task<SyncScanResult> ScanAsync(GALRALIX.Connector.Domain.Sync.SyncMode mode,string? reference,CancellationToken ct)
    {
        // With no stored settings, ConnectorSettings.Default is used.
        var settings=await _settingsStore.GetAsync<Configuration.ConnectorSettings>(Configuration.ConnectorSettingKeys.Connector,ct)??Configuration.ConnectorSettings.Default;
        // The run is opened before any PHC read, so a later failure can still be recorded against
        // its id.
        var run=await _runs.StartAsync(mode,ct);
        var preview=new List<SyncPlanItem>();
        int seen=0,created=0,updated=0,unchanged=0,failed=0;
        async Task PlanSnapshotAsync(PhcProductSnapshot snapshot,GALRALIX.Connector.Domain.Sync.SyncMode currentMode,Configuration.ConnectorSettings currentSettings,CancellationToken token)
        {
            // Every snapshot is counted as seen, including those that fail below.
            seen++;
            SyncPlanItem item;
            try
            {
                var product=ProductNormalizer.Normalize(snapshot,currentSettings);
                var hash=ProductFingerprint.Compute(product);
                item=await _planner.PlanAsync(product,hash,token);
            }
            catch(Exception ex) when(ex is not OperationCanceledException){failed++;item=new SyncPlanItem(snapshot.Reference,GALRALIX.Connector.Domain.Sync.SyncAction.ManualIntervention,null,string.Empty,null,Truncate(ex.Message));preview.Add(item);return;}
            preview.Add(item);
            // Unchanged and ManualIntervention plans return before queueing; a duplicate-SKU plan
            // from the planner carries a product but still stops here as failed.
            switch(item.Action)
            {
                case GALRALIX.Connector.Domain.Sync.SyncAction.Unchanged:unchanged++;return;
                case GALRALIX.Connector.Domain.Sync.SyncAction.ManualIntervention:failed++;return;
                case GALRALIX.Connector.Domain.Sync.SyncAction.CreateWebProduct:created++;break;
                case GALRALIX.Connector.Domain.Sync.SyncAction.UpdateWebProduct:
                case GALRALIX.Connector.Domain.Sync.SyncAction.LinkAndReconcile:updated++;break;
            }
            // DryRun mode only counts and previews. Items without a product are never queued.
            if(currentMode==GALRALIX.Connector.Domain.Sync.SyncMode.DryRun||item.Product is null)return;
            // The job payload keeps the action, product, hash and WooCommerce id so the job can be
            // carried out without planning again.
            var payload=JsonSerializer.Serialize(new ProductSyncJobPayload(item.Action,item.Product,item.ProductHash,item.WooProductId),JsonOptions);
            var jobType=item.Action switch{GALRALIX.Connector.Domain.Sync.SyncAction.CreateWebProduct=>"product.create",GALRALIX.Connector.Domain.Sync.SyncAction.UpdateWebProduct=>"product.update",GALRALIX.Connector.Domain.Sync.SyncAction.LinkAndReconcile=>"product.link",_=>"product.sync"};
            await _jobs.EnqueueAsync(new NewSyncJob(jobType,item.Reference,payload,item.ProductHash,DateTimeOffset.UtcNow),token);
        }
        try
        {
            // Only a SingleProduct run with a reference fetches one article. If the reference is not found,
            // the run completes with zero seen.
            if(mode==GALRALIX.Connector.Domain.Sync.SyncMode.SingleProduct && !string.IsNullOrWhiteSpace(reference))
            {
                var snapshot=await _phc.GetProductAsync(reference,ct);
                if(snapshot is not null)await PlanSnapshotAsync(snapshot,mode,settings,ct);
            }
            else
            {
                // Paging starts with no ReferenceAfter and asks for 500 articles per page.
                var cursor=new ProductCursor(null,500);
                while(true)
                {
                    int pageCount=0;string? lastReference=null;
                    await foreach(var snapshot in _phc.GetProductsAsync(cursor,ct))
                    {
                        pageCount++;
                        lastReference=snapshot.Reference;
                        await PlanSnapshotAsync(snapshot,mode,settings,ct);
                    }
                    // A short page ends the scan. Example: 1200 articles give pages of 500, 500
                    // and 200, and the 200 page stops the loop; with exactly 1000, a third request
                    // returns 0 and stops it.
                    if(pageCount<cursor.BatchSize||string.IsNullOrWhiteSpace(lastReference))break;
                    // If the last reference did not move past the cursor, the same page would be
                    // fetched forever, so the scan fails instead.
                    if(string.Equals(lastReference,cursor.ReferenceAfter,StringComparison.Ordinal))
                        throw new InvalidOperationException("A paginação PHC não avançou para uma nova referência.");
                    // The next page starts after the last reference read on this page.
                    cursor=cursor with{ReferenceAfter=lastReference};
                    lastReference=null;
                }
            }
            // Per-item failures still finish the run, as completed_with_errors.
            var status=failed==0?"completed":"completed_with_errors";
            await _runs.UpdateAsync(run.Id,seen,created,updated,unchanged,failed,ct);
            await _runs.FinishAsync(run.Id,status,failed==0?null:"Uma ou mais referências requerem intervenção.",ct);
            return new SyncScanResult(run.Id,mode,preview,seen,created,updated,unchanged,failed);
        }
        catch(Exception ex) when(ex is not OperationCanceledException)
        {
            // The counts reached so far are kept, and the scan failure itself is added as one more
            // failed item.
            await _runs.UpdateAsync(run.Id,seen,created,updated,unchanged,failed+1,ct);
            await _runs.FinishAsync(run.Id,"failed",Truncate(ex.Message),ct);
            throw;
        }
    }
    /// <summary>
    /// Messages are cut to their first 500 characters.
    /// </summary>
    private static string Truncate(string message)=>message.Length<=500?message:message[..500];
}
