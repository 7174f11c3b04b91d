/*
 * Calls the saga repositories directly against the database. It covers the idempotency lookups,
 * reads of step progress and history, releasing a lock, and choosing and locking sagas for a
 * processing batch. Each check resolves its repository in a scope of its own.
 */
using Microsoft.Extensions.DependencyInjection;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Repositories;
using static Melnolio.Common.Infrastructure.Sagas.Models.SagaStepExecutionResult;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Tests;

public sealed class QueryTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Idempotency_lookups_find_by_one_key_or_by_many_keys_and_types()
    {
        await using var host = await SagaTestHost.Create();
        var (a, b) = (Guid.NewGuid(), Guid.NewGuid());
        var orderA = await host.Enqueue("First", new TestPayload(1), sagaType: "Order", idempotencyKey: a);
        var refundB = await host.Enqueue("First", new TestPayload(2), sagaType: "Refund", idempotencyKey: b);
        // Key a is used under both Order and Other, so a lookup under Order must not return the
        // Other row.
        await host.Enqueue("First", new TestPayload(3), sagaType: "Other", idempotencyKey: a);

        await host.InScope(async sp =>
        {
            var repository = sp.GetRequiredService<ISagaOutboxEntityRepository>();
            Assert.Equal(orderA, (await repository.FindByIdempotencyKey(a, "Order", None))!.Id);
            // Key b exists only under Refund, so looking it up under Order finds nothing.
            Assert.Null(await repository.FindByIdempotencyKey(b, "Order", None));
            Assert.Equal([orderA], (await repository.FindByIdempotencyKeys([a, b], "Order", None)).Select(s => s.Id));
            // With several types, a row matches when its key is in the key list and its type in
            // the type list: a with Order and b with Refund match, a with Other does not.
            Assert.Equal(new[] { orderA, refundB }.Order(), (await repository.FindByIdempotencyKeys([a, b], ["Order", "Refund"], None)).Select(s => s.Id).Order());
            // An empty key list, or an empty type list below, gives an empty result rather than
            // every row.
            Assert.Empty(await repository.FindByIdempotencyKeys([], "Order", None));
            Assert.Empty(await repository.FindByIdempotencyKeys([a], [], None));
        });
    }

    [Fact]
    public async Task Step_history_and_progress_read_by_saga_or_by_progress_row_in_time_order()
    {
        // Zero initial backoff makes the retried First step due again at once, so three passes run
        // First twice and Second once.
        await using var host = await SagaTestHost.Create(new() { ["SagaWorker:BackoffSettings:InitialDelay"] = "00:00:00" });
        var firstRuns = 0;
        // First asks for a retry on its first run and succeeds into Second on its second.
        host.Script.Steps["First"] = (_, _) => ++firstRuns == 1 ? Script.Step(Retry) : Script.Step(Success, "Second");
        host.Script.Steps["Second"] = (_, _) => Script.Step(Success);
        var id = await host.Enqueue("First", new TestPayload(1));
        await host.Process(3);

        await host.InScope(async sp =>
        {
            var progress = await sp.GetRequiredService<ISagaStepProgressRepository>().GetBySagaId(id, None);
            Assert.Equal(["First", "Second"], progress.Select(p => p.StepName));
            var history = sp.GetRequiredService<ISagaStepHistoryRepository>();
            // History has one row per attempt, numbered from 1 within each step, in time order.
            Assert.Equal(["First:1", "First:2", "Second:1"], (await history.GetBySagaId(id, None)).Select(h => $"{h.StepName}:{h.AttemptNumber}"));
            // Reading by the First progress row gives only First's two attempts.
            Assert.Equal([1, 2], (await history.GetBySagaStepProgressId(progress.First().Id, None)).Select(h => h.AttemptNumber));
            // An unknown saga id gives an empty list.
            Assert.Empty(await history.GetBySagaId(Guid.NewGuid(), None));
            Assert.Equal(progress.Last().Id, (await sp.GetRequiredService<ISagaStepProgressRepository>().GetBySagaIdAndStepName(id, "Second", None))!.Id);
        });
    }

    [Fact]
    public async Task Release_lock_clears_only_the_lock()
    {
        await using var host = await SagaTestHost.Create();
        var id = await host.Enqueue("First", new TestPayload(1));
        // Attempts is set so the check can show that ReleaseLock leaves it unchanged.
        await host.Set(id, saga => (saga.LockedBy, saga.LockedAt, saga.Attempts) = ("node", DateTimeOffset.UtcNow, 2));

        await host.InScope(sp => sp.GetRequiredService<ISagaOutboxEntityRepository>().ReleaseLock(id, None));

        var saga = await host.Saga(id);
        Assert.Equal((null, null, 2), (saga.LockedBy, saga.LockedAt, saga.Attempts));
    }

    [Fact]
    public async Task Processing_takes_due_unfinished_sagas_not_locked_elsewhere_in_processing_order_up_to_the_batch()
    {
        await using var host = await SagaTestHost.Create();
        var now = DateTimeOffset.UtcNow;
        var ids = new List<Guid>();
        // Each tuple gives a status, minutes until due (null for no NextExecutionAt) and the node
        // holding the lock. Only rows 0 to 3 qualify for this-node. Row 8 is locked by other-node,
        // row 7 is not due, and the rest are finished.
        foreach (var (status, dueIn, lockedBy) in new (SagaStatus, int?, string?)[]
        {
            (SagaStatus.Compensating, -1, null), (SagaStatus.Pending, -3, "this-node"), (SagaStatus.Processing, null, null),
            (SagaStatus.Pending, -2, null), (SagaStatus.Completed, -9, null), (SagaStatus.Compensated, -9, null),
            (SagaStatus.DeadLettered, null, null), (SagaStatus.Pending, 5, null), (SagaStatus.Pending, -8, "other-node"),
        })
        {
            var id = await host.Enqueue("First", new TestPayload(ids.Count));
            await host.Set(id, saga => (saga.Status, saga.NextExecutionAt, saga.LockedBy, saga.LockedAt) =
                (status, dueIn is { } minutes ? now.AddMinutes(minutes) : null, lockedBy, lockedBy is null ? null : now));
            ids.Add(id);
        }

        // With a batch of three, the due rows come back by NextExecutionAt ascending: minus 3,
        // minus 2, then minus 1 minutes. Row 1 is included because its lock belongs to this node.
        var batch = await host.InScope(sp => sp.GetRequiredService<ISagaOutboxEntityRepository>().GetSagasForProcessing("this-node", 3, 60, None));

        // Without NextExecutionAt the saga sorts by CreatedAt, which is the latest here
        Assert.Equal([ids[1], ids[3], ids[0]], batch.Select(saga => saga.Id));
        // With room for nine, the Processing row without a due time also comes back, and it comes
        // last.
        Assert.Equal(ids[2], (await host.InScope(sp => sp.GetRequiredService<ISagaOutboxEntityRepository>().GetSagasForProcessing("this-node", 9, 60, None))).Last().Id);
        // The rows handed out are locked for this node, so another node polling now gets none of them
        Assert.Equal([ids[8]], (await host.InScope(sp => sp.GetRequiredService<ISagaOutboxEntityRepository>().GetSagasForProcessing("other-node", 9, 60, None))).Select(saga => saga.Id));
    }
}
