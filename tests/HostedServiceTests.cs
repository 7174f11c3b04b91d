/*
 * Starts the host with its background services and checks the results by watching the database. A
 * saga completes when woken either by NOTIFY or by polling. Only the saga_pending channel, in any
 * letter case, wakes the trigger. The TTL sweep dead-letters expired sagas that no other node
 * holds. The cleanup worker runs at start and on its interval. Assertions poll through Eventually
 * with a time limit instead of sleeping a fixed time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Melnolio.Common.Infrastructure.DataBase.Notifications.Postgresql;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;
using static Melnolio.Common.Infrastructure.Sagas.Models.SagaStepExecutionResult;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Tests;

/// <summary>
/// The jobs of the hosted services, run by a started host
/// </summary>
public sealed class HostedServiceTests
{
    /// <summary>
    /// Upper bound for Eventually; it only lengthens failing runs, since a passing run returns as
    /// soon as the condition holds.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_saga_enqueued_after_start_completes_on_notify_or_by_polling(bool notifications)
    {
        // A minute of fallback: a saga done within seconds was woken by NOTIFY, or by the short polling delay
        await using var host = await SagaTestHost.Create(
            new()
            {
                ["SagaWorker:EnableNotifications"] = notifications.ToString(),
                ["SagaWorker:FallbackPollingInterval"] = "00:01:00",
                ["SagaWorker:DelayBeforeProcessing"] = notifications ? "00:01:00" : "00:00:00.100",
            },
            listen: notifications);
        host.Script.Steps["First"] = (_, _) => Script.Step(Success);
        await host.Start();

        var id = await host.Enqueue("First", new TestPayload(1));

        Assert.True(await SagaTestHost.Eventually(async () => (await host.Saga(id)).Status == SagaStatus.Completed, Patience));
    }

    [Fact]
    public async Task Only_the_saga_pending_channel_wakes_the_trigger_in_any_case()
    {
        await using var host = await SagaTestHost.Create();
        var handler = host.Host.Services.GetRequiredService<SagaNotificationHandler>();
        var trigger = host.Host.Services.GetRequiredService<ISagaProcessingTrigger>();

        // Another channel leaves the trigger unset, so a zero-timeout wait returns false at once.
        await handler.HandleAsync(new NotificationReceivedEventArgs("other_channel", ""), CancellationToken.None);
        Assert.False(await trigger.WaitForTrigger(TimeSpan.Zero));
        // The upper-case name still wakes it, so channel names are matched without regard to case;
        // the set trigger makes the zero-timeout wait return true.
        await handler.HandleAsync(new NotificationReceivedEventArgs("SAGA_PENDING", ""), CancellationToken.None);
        Assert.True(await trigger.WaitForTrigger(TimeSpan.Zero));
    }

    [Fact]
    public async Task The_ttl_sweep_dead_letters_expired_sagas_not_locked_by_a_live_worker()
    {
        // Notifications are off and the delay is short so the worker polls often; with a
        // five-minute sweep interval, the test relies on a sweep soon after start.
        await using var host = await SagaTestHost.Create(new()
        {
            ["SagaWorker:EnableNotifications"] = "false",
            ["SagaWorker:DelayBeforeProcessing"] = "00:00:00.100",
            ["SagaWorker:TtlSweepInterval"] = "00:05:00",
        });
        // Not due, so no pass takes them: only the sweep reaches them
        var expired = await host.Enqueue("First", new TestPayload(1), ttl: TimeSpan.FromMilliseconds(1));
        // Both rows have a 1 ms TTL, so both have expired before Start.
        var locked = await host.Enqueue("First", new TestPayload(2), ttl: TimeSpan.FromMilliseconds(1));
        await host.Set(expired, saga => saga.NextExecutionAt = DateTimeOffset.UtcNow.AddHours(1));
        // A lock held by other-node with a fresh LockedAt stands for a live worker, so the sweep
        // must leave this row Pending although its TTL has passed.
        await host.Set(locked, saga => (saga.NextExecutionAt, saga.LockedBy, saga.LockedAt) = (DateTimeOffset.UtcNow.AddHours(1), "other-node", DateTimeOffset.UtcNow));

        await host.Start();

        Assert.True(await SagaTestHost.Eventually(async () => (await host.Saga(expired)).Status == SagaStatus.DeadLettered, Patience));
        Assert.Equal(SagaWorker.TtlExpiredErrorMessage, (await host.Saga(expired)).ErrorMessage);
        Assert.Equal(SagaStatus.Pending, (await host.Saga(locked)).Status);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task The_cleanup_worker_runs_at_start_and_on_each_interval_unless_disabled(bool enabled)
    {
        // Cleanup runs every 300 ms with a one-day MaxAge; each row below is Completed two days
        // ago, so it qualifies at once.
        await using var host = await SagaTestHost.Create(new()
        {
            ["SagaCleanup:Enabled"] = enabled.ToString(),
            ["SagaCleanup:CleanupInterval"] = "00:00:00.300",
            ["SagaCleanup:MaxAge"] = "1.00:00:00",
        });
        var atStart = await host.Enqueue("First", new TestPayload(1));
        await host.Set(atStart, saga => (saga.Status, saga.UpdatedAt) = (SagaStatus.Completed, DateTimeOffset.UtcNow.AddDays(-2)));

        await host.Start();
        // When cleanup is disabled, Eventually times out after a second and returns false, so one
        // equality covers both cases.
        Assert.Equal(enabled, await SagaTestHost.Eventually(() => Gone(host, atStart), TimeSpan.FromSeconds(1)));
        // Enqueued after the first removal, so only a later interval tick can delete it.
        var onTick = await host.Enqueue("First", new TestPayload(2));
        await host.Set(onTick, saga => (saga.Status, saga.UpdatedAt) = (SagaStatus.Completed, DateTimeOffset.UtcNow.AddDays(-2)));

        Assert.Equal(enabled, await SagaTestHost.Eventually(() => Gone(host, onTick), TimeSpan.FromSeconds(1)));
    }

    /// <summary>
    /// True once no row has this id.
    /// </summary>
    private static Task<bool> Gone(SagaTestHost host, Guid id) => host.Db(db => db.SagaOutboxEntity.AllAsync(saga => saga.Id != id));
}
