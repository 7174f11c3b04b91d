/*
 * Enqueues through the outbox service while listening for notifications on a separate connection,
 * then checks the stored row and the idempotency rules.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Melnolio.Common.Infrastructure.Sagas.Interfaces;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Tests;

public sealed class OutboxTests
{
    [Fact]
    public async Task Enqueue_stores_a_pending_saga_notifies_and_gives_back_the_same_id_for_the_same_key()
    {
        await using var host = await SagaTestHost.Create();
        await using var listener = await host.Host.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        // A connection of its own listens for the NOTIFY; Npgsql raises the Notification event
        // while WaitAsync is running.
        await new NpgsqlCommand("LISTEN saga_pending", listener).ExecuteNonQueryAsync();
        var notified = new List<string>();
        listener.Notification += (_, args) => notified.Add(args.Channel);
        var key = Guid.NewGuid();
        var tenant = Guid.NewGuid();

        var id = await host.InScope(sp => sp.GetRequiredService<ISagaOutboxService>()
            .Enqueue("Order", "First", new TestPayload(7), tenant, key, TimeSpan.FromHours(1)));

        // True only if a notification arrived within five seconds.
        Assert.True(await listener.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(["saga_pending"], notified);
        var saga = await host.Saga(id);
        Assert.Equal((SagaStatus.Pending, "Order", "First", tenant, key, 0), (saga.Status, saga.SagaType, saga.CurrentStep, saga.TenantId, saga.IdempotencyKey, saga.Attempts));
        // The stored JSON names the property value, read back from the UTF-8 payload bytes.
        Assert.Equal(7, JsonSerializer.Deserialize<JsonElement>(saga.Payload).GetProperty("value").GetInt32());
        Assert.Equal(typeof(TestPayload), Type.GetType(saga.PayloadTypeName));
        // Ttl is stored as CreatedAt plus the given hour.
        Assert.Equal(TimeSpan.FromHours(1), saga.Ttl - saga.CreatedAt);
        Assert.NotNull(saga.NextExecutionAt);

        // The key is unique within a saga type only
        Assert.Equal(id, await host.Enqueue("First", new TestPayload(8), sagaType: "Order", idempotencyKey: key));
        // The same key under another type makes a second row, hence two rows in all.
        Assert.NotEqual(id, await host.Enqueue("First", new TestPayload(9), sagaType: "Refund", idempotencyKey: key));
        Assert.Equal(2, await host.Db(db => db.SagaOutboxEntity.CountAsync()));
    }
}
