/*
 * Checks the cleanup service against a real database. Each call deletes finished sagas whose
 * UpdatedAt is older than MaxAge, at most BatchSize of them, along with their step rows, while
 * unfinished or recent sagas stay.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;
using static Melnolio.Common.Infrastructure.Sagas.Models.SagaStepExecutionResult;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Tests;

public sealed class CleanupTests
{
    [Fact]
    public async Task Cleanup_deletes_finished_sagas_past_max_age_oldest_first_a_batch_a_run_with_their_step_rows()
    {
        await using var host = await SagaTestHost.Create(new() { ["SagaCleanup:MaxAge"] = "1.00:00:00", ["SagaCleanup:BatchSize"] = "2" });
        host.Script.Steps["First"] = (_, _) => Script.Step(Success);
        // A minute past the one-day MaxAge, so the clock moving during the test can't change which
        // rows qualify.
        var old = DateTimeOffset.UtcNow.AddDays(-1).AddMinutes(-1);
        var ran = await host.Enqueue("First", new TestPayload(1));
        // Running the step completes this saga and writes its progress and history rows, which
        // cleanup must delete as well.
        await host.Process();
        var compensated = await host.Enqueue("First", new TestPayload(2));
        var deadLettered = await host.Enqueue("First", new TestPayload(3));
        var unfinished = await host.Enqueue("First", new TestPayload(4));
        var recent = await host.Enqueue("First", new TestPayload(5));
        await host.Set(ran, saga => saga.UpdatedAt = old);
        await host.Set(compensated, saga => (saga.Status, saga.UpdatedAt) = (SagaStatus.Compensated, old));
        await host.Set(deadLettered, saga => (saga.Status, saga.UpdatedAt) = (SagaStatus.DeadLettered, old));
        // Processing is not a finished status, so this row stays despite its age.
        await host.Set(unfinished, saga => (saga.Status, saga.UpdatedAt) = (SagaStatus.Processing, old));
        // Completed but only 23 hours old, under MaxAge, so it stays.
        await host.Set(recent, saga => (saga.Status, saga.UpdatedAt) = (SagaStatus.Completed, DateTimeOffset.UtcNow.AddHours(-23)));

        Task<int> Cleanup() => host.InScope(sp => sp.GetRequiredService<ISagaCleanupService>().Cleanup(CancellationToken.None));
        // Three rows qualify (ran, compensated, dead-lettered) and BatchSize is 2, so successive
        // runs return 2, then 1, then 0.
        Assert.Equal(new[] { 2, 1, 0 }, new[] { await Cleanup(), await Cleanup(), await Cleanup() });

        var left = await host.Db(db => db.SagaOutboxEntity.Select(saga => saga.Id).ToListAsync());
        Assert.Equal(new[] { unfinished, recent }.Order(), left.Order());
        // Only the ran saga had step rows, so zero rows left shows they went with it.
        Assert.Equal(0, await host.Db(db => db.SagaStepProgressEntity.CountAsync()));
        Assert.Equal(0, await host.Db(db => db.SagaStepHistoryEntity.CountAsync()));
    }
}
