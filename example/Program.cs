/*
 * Parses each command-line argument as an order amount, enqueues one "Order" saga per amount
 * through the outbox, then polls the saga table until every saga is in a final status or a minute
 * has passed, and prints each saga's status with its step history. OrderDbContext holds the saga
 * tables, and OrderOrchestrator supplies the Reserve and Charge steps and their compensations. The
 * schema is created before the host starts, and the hosted services run between StartAsync and
 * StopAsync.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using Melnolio.Common.Application.Tracing;
using Melnolio.Common.Infrastructure.DataBase;
using Melnolio.Common.Infrastructure.DataBase.Notifications.Postgresql;
using Melnolio.Common.Infrastructure.Sagas.Interfaces;
using Melnolio.Common.Infrastructure.Sagas.Models;
using Melnolio.Common.Infrastructure.Sagas.Postgresql;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Repositories;
using Melnolio.Common.Interfaces.Providers;

// The host's part: its DbContext, the data source, the tracing and JSON providers, the saga
// registration, one orchestrator and the notification listener. Each argument is an order amount.
var builder = Host.CreateApplicationBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);

var connectionString = builder.Configuration.GetConnectionString("Sagas")
    ?? "Host=localhost;Username=postgres;Password=postgres;Database=sagas";
builder.Services.AddSingleton(NpgsqlDataSource.Create(connectionString));
// The context is built on the same singleton data source that the listener opens its connection
// from, so both use one connection string.
builder.Services.AddDbContext<OrderDbContext>((sp, options) => options.UseNpgsql(sp.GetRequiredService<NpgsqlDataSource>()));
builder.Services.AddSingleton<IOpenTelemetryProvider>(new OpenTelemetryProvider("Melnolio.Sagas.Example"));
builder.Services.AddSingleton<IJsonSerializerOptionsProvider, JsonSerializerOptionsProvider>();
builder.Services.AddSagaServices<OrderDbContext>(builder.Configuration);
builder.Services.AddSagaOrchestrator<Order, OrderOrchestrator>();
// Its StartAsync opens the listening connection and lets every registered subscription
// configurator subscribe before the host goes on.
builder.Services.AddHostedService<NpgsqlListenNotifyConnection>();

using var host = builder.Build();

await using (var scope = host.Services.CreateAsyncScope())
{
    // Runs before StartAsync, so the saga tables from ApplySagaEntityConfigurations are in place
    // by the time the hosted services start.
    await scope.ServiceProvider.GetRequiredService<OrderDbContext>().Database.EnsureCreatedAsync();
}

await host.StartAsync();

var sagaIds = new List<Guid>();
await using (var scope = host.Services.CreateAsyncScope())
{
    var outbox = scope.ServiceProvider.GetRequiredService<ISagaOutboxService>();
    // The invariant culture makes "150.5" parse the same on any machine. A non-numeric argument
    // throws here, and sagas already enqueued for earlier arguments stay queued.
    foreach (var amount in args.Select(arg => decimal.Parse(arg, CultureInfo.InvariantCulture)))
    {
        // A fresh idempotency key per saga means two equal amounts give two sagas instead of the
        // first saga's id being returned twice.
        sagaIds.Add(await outbox.Enqueue("Order", OrderOrchestrator.Reserve, new Order(amount), Guid.Empty, Guid.NewGuid()));
    }
}

// The background worker runs the sagas; the host only waits until each one is finished.
SagaStatus[] finished = [SagaStatus.Completed, SagaStatus.Compensated, SagaStatus.Failed, SagaStatus.DeadLettered];
// After this deadline the loop ends even with unfinished sagas, and the rows last read are printed
// as they stand.
var deadline = DateTimeOffset.UtcNow.AddMinutes(1);
List<SagaOutboxEntity> sagas;
do
{
    await Task.Delay(200);
    // Each pass takes a new scope and an untracked query, so it reads the current rows rather than
    // entities cached by an earlier context. With no arguments, the list is empty and the loop
    // ends after one pass.
    await using var scope = host.Services.CreateAsyncScope();
    sagas = await scope.ServiceProvider.GetRequiredService<OrderDbContext>().SagaOutboxEntity.AsNoTracking()
        .Where(saga => sagaIds.Contains(saga.Id)).ToListAsync();
}
while (sagas.Any(saga => !finished.Contains(saga.Status)) && DateTimeOffset.UtcNow < deadline);

await using (var scope = host.Services.CreateAsyncScope())
{
    var history = scope.ServiceProvider.GetRequiredService<ISagaStepHistoryRepository>();
    // Sorting by position in sagaIds prints the sagas in argument order, whatever order the query
    // returned them in.
    foreach (var saga in sagas.OrderBy(saga => sagaIds.IndexOf(saga.Id)))
    {
        Console.WriteLine($"Saga {saga.Id}: {saga.Status}");
        foreach (var row in await history.GetBySagaId(saga.Id, CancellationToken.None))
        {
            // Each history row is one attempt of a step or compensation. The step name is padded
            // to eight characters.
            Console.WriteLine($"  {row.StepName,-8} attempt {row.AttemptNumber} compensation={row.IsCompensation} {row.Result} {row.ErrorMessage}");
        }
    }
}

await host.StopAsync();

/// <summary>
/// An order whose amount is reserved, then charged
/// </summary>
internal sealed record Order(decimal Amount);

/// <summary>
/// The host's context, holding the saga tables
/// </summary>
internal sealed class OrderDbContext(DbContextOptions<OrderDbContext> options) : BaseDbContext<OrderDbContext>(options), ISagaDbContext
{
    public DbSet<SagaOutboxEntity> SagaOutboxEntity => Set<SagaOutboxEntity>();

    public DbSet<SagaStepProgressEntity> SagaStepProgressEntity => Set<SagaStepProgressEntity>();

    public DbSet<SagaStepHistoryEntity> SagaStepHistoryEntity => Set<SagaStepHistoryEntity>();

    /// <summary>
    /// The model holds only the saga entities.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.ApplySagaEntityConfigurations();
}

/// <summary>
/// Reserve, then Charge; a charge over the limit fails, and the saga compensates
/// </summary>
internal sealed class OrderOrchestrator : ISagaOrchestrator<Order>
{
    public const string Reserve = nameof(Reserve);
    public const string Charge = nameof(Charge);
    /// <summary>
    /// An amount of 150 passes Reserve, which names Charge as the next step; Charge then fails
    /// because 150 &gt; 100, and the saga compensates. An amount of exactly 100 is not over the
    /// limit, so Charge succeeds with no next step and the saga completes.
    /// </summary>
    private const decimal ChargeLimit = 100;

    public ISagaStep<Order>? GetStep(string stepName) => stepName switch
    {
        Reserve => new Step(_ => new SagaStepResult { ExecutionResult = SagaStepExecutionResult.Success, NextStep = Charge }),
        Charge => new Step(order => order.Amount > ChargeLimit
            ? new SagaStepResult { ExecutionResult = SagaStepExecutionResult.Fail, ErrorMessage = $"Amount {order.Amount} is over the limit {ChargeLimit}" }
            : new SagaStepResult { ExecutionResult = SagaStepExecutionResult.Success }),
        _ => null,
    };

    /// <summary>
    /// Both steps share one compensation that always reports Success. Any other step name gets
    /// null.
    /// </summary>
    public ISagaCompensation<Order>? GetCompensation(string stepName) =>
        stepName is Reserve or Charge ? new Compensation() : null;

    private sealed class Step(Func<Order, SagaStepResult> execute) : ISagaStep<Order>
    {
        public Task<SagaStepResult> Execute(SagaContext context, Order payload, CancellationToken cancellationToken) =>
            Task.FromResult(execute(payload));
    }

    private sealed class Compensation : ISagaCompensation<Order>
    {
        public Task<CompensationResult> Compensate(SagaContext context, Order payload, CancellationToken cancellationToken) =>
            Task.FromResult(new CompensationResult { ExecutionResult = CompensationExecutionResult.Success });
    }
}
