/*
 * Keeps the lifecycle record of a sync run in the run store: starting creates a running record
 * with zero counts, updating passes the caller's totals, and finishing stamps the status, end time
 * and error.
 */
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Domain.Sync;

namespace GALRALIX.Connector.Application.Runs;

public sealed class SyncRunCoordinator
{
    private readonly ISyncRunStore _runs;
    private readonly TimeProvider _time;
    /// <summary>
    /// With no TimeProvider given, the system clock is used.
    /// </summary>
    public SyncRunCoordinator(ISyncRunStore runs,TimeProvider? timeProvider=null){_runs=runs;_time=timeProvider??TimeProvider.System;}
    public async Task<SyncRunRecord> StartAsync(SyncMode mode,CancellationToken ct)
    {var run=new SyncRunRecord(Guid.NewGuid().ToString("N"),_time.GetUtcNow(),null,mode,0,0,0,0,0,"running",null);await _runs.CreateAsync(run,ct);return run;}
    public Task UpdateAsync(string runId,int seen,int created,int updated,int unchanged,int failed,CancellationToken ct)=>_runs.UpdateCountsAsync(runId,seen,created,updated,unchanged,failed,ct);
    public Task FinishAsync(string runId,string status,string? error,CancellationToken ct)=>_runs.FinishAsync(runId,status,_time.GetUtcNow(),error,ct);
}
