/*
 * Checks product sync from the command queue through to the job queue. The two service tests each
 * build and dispose their own ServiceFactory, so pausing, resuming and rewritten shop options stay
 * within one data root. They use CatalogAutoSyncTests helpers to configure the service, to poll an
 * endpoint until a predicate holds, and to complete setup. The third test drives SyncCommandQueue
 * alone, with no service.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Domain.Sync;
using GALRALIX.Connector.Infrastructure.WooCommerce.Configuration;
using GALRALIX.Connector.Service.Commands;
using Microsoft.Extensions.DependencyInjection;

namespace GALRALIX.Connector.Service.Tests;

/// <summary>First-generation product sync: commands through the queue's worker, jobs through SyncJobProcessor.</summary>
public class SyncQueueTests
{
    [Fact]
    public async Task Runs_go_through_the_queue_and_jobs_are_sent_only_while_resumed()
    {
        using var factory = new ServiceFactory();
        var client = await factory.CsrfClientAsync();
        var status = await client.GetFromJsonAsync<JsonElement>("/api/sync/status");
        // A fresh data root starts with sync paused.
        Assert.True(status.GetProperty("paused").GetBoolean());
        // %20 is a single-product code made of one space, and it is refused with 400. Resume is
        // also refused while nothing is configured.
        Assert.Equal(400, (int)(await client.PostAsync("/api/sync/run/single/%20", null)).StatusCode);
        Assert.Equal(400, (int)(await client.PostAsync("/api/sync/resume", null)).StatusCode);
        await CatalogAutoSyncTests.ConfigureAsync(factory);

        // 202 means the run was queued, not finished, so the test waits until the latest run of
        // that mode is no longer running. A dry run leaves no jobs.
        Assert.Equal(202, (int)(await client.PostAsync("/api/sync/run/dry-run", null)).StatusCode);
        await CatalogAutoSyncTests.UntilAsync(client, "/api/sync/status", x => IsFinished(x, SyncMode.DryRun));
        Assert.Empty((await client.GetFromJsonAsync<JsonElement>("/api/jobs")).EnumerateArray());

        // While paused the full run only queues its jobs.
        Assert.Equal(202, (int)(await client.PostAsync("/api/sync/run/full", null)).StatusCode);
        status = await CatalogAutoSyncTests.UntilAsync(client, "/api/sync/status", x => IsFinished(x, SyncMode.FullIncremental));
        // pending counts the jobs the full run queued and has not yet sent.
        Assert.True(status.GetProperty("pending").GetInt32() > 0);

        await CatalogAutoSyncTests.CompleteSetupAsync(client);
        (await client.PostAsync("/api/sync/resume", null)).EnsureSuccessStatusCode();

        // Resumed, the worker sends the jobs; with no licence the gate refuses each write for good.
        var dead = await CatalogAutoSyncTests.UntilAsync(client, "/api/jobs?status=dead_letter", x => x.GetArrayLength() > 0);
        // The dead-letter error carries the licence message, because no licence is installed.
        Assert.Contains("licença", dead[0].GetProperty("lastError").GetString());
        // The pause answer reports the new state, so the worker stops before the factory is
        // disposed.
        Assert.True((await (await client.PostAsync("/api/sync/pause", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("paused").GetBoolean());
    }

    [Fact]
    public async Task A_job_whose_shop_call_times_out_is_scheduled_for_another_attempt()
    {
        using var factory = new ServiceFactory();
        var client = await CatalogAutoSyncTests.ConfigureAsync(factory);
        Assert.Equal(202, (int)(await client.PostAsync("/api/sync/run/full", null)).StatusCode);
        await CatalogAutoSyncTests.UntilAsync(client, "/api/sync/status", x => IsFinished(x, SyncMode.FullIncremental));
        await CatalogAutoSyncTests.CompleteSetupAsync(client);

        // A shop that takes the connection and never answers, with a one-second timeout.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        // The listener is started but never accepts. Connections still complete at the TCP level
        // and then stay silent, so each request waits until its timeout.
        silent.Start();
        await factory.Services.GetRequiredService<ISettingsStore>().SetAsync("woocommerce.options",
            new WooCommerceOptions($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/", true, 1), DateTimeOffset.UtcNow, default);
        (await client.PostAsync("/api/sync/resume", null)).EnsureSuccessStatusCode();

        // A timed-out job stays pending with one attempt counted instead of going to dead letter,
        // and its last error is filled in.
        var retried = await CatalogAutoSyncTests.UntilAsync(client, "/api/jobs?status=pending",
            x => x.EnumerateArray().Any(j => j.GetProperty("attempts").GetInt32() == 1));
        Assert.Contains(retried.EnumerateArray(), j => j.GetProperty("lastError").GetString() is { Length: > 0 });
        // Pausing stops further attempts against the silent listener before it and the factory are
        // disposed.
        await client.PostAsync("/api/sync/pause", null);
    }

    [Fact]
    public async Task An_equivalent_command_is_refused_until_the_first_one_has_run()
    {
        var queue = new SyncCommandQueue();
        Assert.True(queue.TryEnqueue(SyncCommand.Create(SyncMode.SingleProduct, "cam001")));
        // Codes compare after trimming and ignoring case, so " CAM001 " matches the queued
        // "cam001" and is refused. A different code is accepted, which leaves two queued.
        Assert.False(queue.TryEnqueue(SyncCommand.Create(SyncMode.SingleProduct, " CAM001 ")));
        Assert.True(queue.TryEnqueue(SyncCommand.Create(SyncMode.SingleProduct, "CAM002")));
        Assert.Equal(2, queue.QueuedCount);

        var running = await queue.DequeueAsync(CancellationToken.None);
        // A dequeued command still blocks its equivalent until Complete is called with it.
        Assert.False(queue.TryEnqueue(SyncCommand.Create(SyncMode.SingleProduct, "CAM001")));
        queue.Complete(running);
        Assert.True(queue.TryEnqueue(SyncCommand.Create(SyncMode.SingleProduct, "CAM001")));
    }

    /// <summary>
    /// A run counts as finished when latest is an object of the given mode whose status is anything
    /// but running. A null latest, before any run, counts as not finished.
    /// </summary>
    private static bool IsFinished(JsonElement status, SyncMode mode) =>
        status.GetProperty("latest") is { ValueKind: JsonValueKind.Object } latest
        && latest.GetProperty("mode").GetInt32() == (int)mode
        && latest.GetProperty("status").GetString() != "running";
}
