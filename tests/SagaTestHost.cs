/*
 * Builds a real host with the saga services on a fresh PostgreSQL database per instance, created
 * at build and dropped at dispose. Tests supply step results through the singleton Script, which
 * ScriptedOrchestrator reads by the saga's current step name, so results must be scripted before
 * processing. Each helper call opens its own DI scope and therefore its own scoped context.
 * Process runs worker passes by hand without starting the host. Hosted services run only after
 * Start, and dispose stops them only if Start was called.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using Melnolio.Common.Application.Tracing;
using Melnolio.Common.Infrastructure.DataBase;
using Melnolio.Common.Infrastructure.DataBase.Notifications.Postgresql;
using Melnolio.Common.Infrastructure.Sagas.Interfaces;
using Melnolio.Common.Infrastructure.Sagas.Models;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;
using Melnolio.Common.Interfaces.Providers;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Tests;

/// <summary>
/// A host as the back end builds it, on a PostgreSQL database of its own that is dropped at dispose
/// </summary>
internal sealed class SagaTestHost : IAsyncDisposable
{
    /// <summary>
    /// Read from the environment's ConnectionStrings:Sagas, else a local default; only the server
    /// and credentials are used, since each host replaces the database name.
    /// </summary>
    private static readonly string ServerConnectionString =
        new ConfigurationBuilder().AddEnvironmentVariables().Build().GetConnectionString("Sagas")
        ?? "Host=localhost;Username=postgres;Password=postgres;Database=sagas";

    private readonly string _database;
    /// <summary>
    /// Set by Start, so dispose calls StopAsync only on a host that was started.
    /// </summary>
    private bool _started;

    private SagaTestHost(IHost host, string database)
    {
        Host = host;
        _database = database;
    }

    public IHost Host { get; }

    public Script Script => Host.Services.GetRequiredService<Script>();

    public IOpenTelemetryProvider Telemetry => Host.Services.GetRequiredService<IOpenTelemetryProvider>();

    /// <summary>
    /// Builds the host with <paramref name="register"/> (AddSagaServices by default) and creates the schema
    /// </summary>
    public static async Task<SagaTestHost> Create(
        Dictionary<string, string?>? settings = null,
        Action<IServiceCollection, IConfiguration>? register = null,
        bool listen = false)
    {
        // DisableDefaults leaves out appsettings files, environment configuration and default
        // logging, so only the settings given here apply.
        var builder = new HostApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        // Base settings: no pause between batches, three attempts and TtlSweepInterval null; the
        // caller's settings are added after these and override the same keys.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["SagaWorker:DelayBetweenBatches"] = "00:00:00",
            ["SagaWorker:MaxAttempts"] = "3",
            ["SagaWorker:TtlSweepInterval"] = null,
        });
        builder.Configuration.AddInMemoryCollection(settings ?? []);
        var services = builder.Services;
        services.AddLogging();
        // A unique database name per host, so tests running in parallel never share rows.
        var database = "saga_test_" + Guid.NewGuid().ToString("N");
        var connectionString = new NpgsqlConnectionStringBuilder(ServerConnectionString) { Database = database }.ConnectionString;
        services.AddSingleton(_ => NpgsqlDataSource.Create(connectionString));
        // The context uses the singleton data source, so every scope reaches this host's database.
        services.AddDbContext<TestDbContext>((sp, options) => options.UseNpgsql(sp.GetRequiredService<NpgsqlDataSource>()));
        // The meter name includes the database name, so each host gets a meter of its own.
        services.AddSingleton<IOpenTelemetryProvider>(_ => new OpenTelemetryProvider("Saga.Tests." + database));
        services.AddSingleton<IJsonSerializerOptionsProvider, JsonSerializerOptionsProvider>();
        services.AddSingleton<Script>();
        services.AddSagaOrchestrator<TestPayload, ScriptedOrchestrator>();
        (register ?? ((s, configuration) => s.AddSagaServices<TestDbContext>(configuration)))(services, builder.Configuration);
        if (listen)
        {
            // Added only when a test needs NOTIFY to reach the running host over a LISTEN
            // connection.
            services.AddHostedService<NpgsqlListenNotifyConnection>();
        }

        var host = new SagaTestHost(builder.Build(), database);
        // EnsureCreated also creates the database itself when it doesn't exist, and then creates
        // the schema from the model.
        await host.Db(db => db.Database.EnsureCreatedAsync());
        return host;
    }

    public async Task Start()
    {
        // Set before StartAsync, so a start that throws still leads dispose to stop the host.
        _started = true;
        await Host.StartAsync();
    }

    /// <summary>
    /// Runs the registered worker's passes, each in a scope of its own as the background service does
    /// </summary>
    public async Task Process(int passes = 1)
    {
        // Each pass resolves ISagaWorker in a new scope; Process(3) makes three separate Process
        // calls.
        for (var i = 0; i < passes; i++)
        {
            await InScope(sp => sp.GetRequiredService<ISagaWorker>().Process(CancellationToken.None));
        }
    }

    /// <summary>
    /// The tenant is always Guid.Empty, and a fresh key is made unless one is given, so repeated
    /// calls create separate sagas. The payload goes in as object.
    /// </summary>
    public Task<Guid> Enqueue(string firstStep, object payload, TimeSpan? ttl = null, string sagaType = "Test", Guid? idempotencyKey = null) =>
        InScope(sp => sp.GetRequiredService<ISagaOutboxService>()
            .Enqueue(sagaType, firstStep, payload, Guid.Empty, idempotencyKey ?? Guid.NewGuid(), ttl));

    /// <summary>
    /// AsNoTracking in a new scope reads the values currently in the database.
    /// </summary>
    public Task<SagaOutboxEntity> Saga(Guid id) => Db(db => db.SagaOutboxEntity.AsNoTracking().SingleAsync(saga => saga.Id == id));

    public Task<List<SagaStepHistoryEntity>> History(Guid id) =>
        Db(db => db.SagaStepHistoryEntity.AsNoTracking().Where(h => h.SagaId == id).OrderBy(h => h.StartedAt).ToListAsync());

    /// <summary>
    /// Sets columns of a saga row, as another node or time would
    /// </summary>
    public Task Set(Guid id, Action<SagaOutboxEntity> change) => Db(async db =>
    {
        // The tracked entity is changed and saved in the same context, so only the changed columns
        // are written.
        change(await db.SagaOutboxEntity.SingleAsync(saga => saga.Id == id));
        return await db.SaveChangesAsync();
    });

    public Task<T> Db<T>(Func<TestDbContext, Task<T>> query) => InScope(sp => query(sp.GetRequiredService<TestDbContext>()));

    public async Task<T> InScope<T>(Func<IServiceProvider, Task<T>> action)
    {
        // The scope and its scoped services are disposed only after the action's task completes.
        await using var scope = Host.Services.CreateAsyncScope();
        return await action(scope.ServiceProvider);
    }

    public async Task InScope(Func<IServiceProvider, Task> action)
    {
        await using var scope = Host.Services.CreateAsyncScope();
        await action(scope.ServiceProvider);
    }

    /// <summary>
    /// Waits until the condition holds, for at most the timeout
    /// </summary>
    public static async Task<bool> Eventually(Func<Task<bool>> condition, TimeSpan timeout)
    {
        // The condition is checked before the deadline, so one that already holds returns true at
        // once. With a one-second timeout, about twenty checks 50 ms apart run before false is
        // returned.
        var deadline = DateTime.UtcNow + timeout;
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                return false;
            }

            await Task.Delay(50);
        }

        return true;
    }

    public async ValueTask DisposeAsync()
    {
        if (_started)
        {
            await Host.StopAsync();
        }

        // The host is disposed before the drop so its connections close; WITH (FORCE) ends any
        // sessions still open.
        Host.Dispose();
        // Connects to the postgres database, because a database can't be dropped over a connection
        // to itself.
        await using var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(ServerConnectionString) { Database = "postgres" }.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_database}\" WITH (FORCE)", connection);
        await command.ExecuteNonQueryAsync();
    }
}

/// <summary>
/// A test context that exposes the four saga sets and applies only the saga entity configurations.
/// </summary>
internal sealed class TestDbContext(DbContextOptions<TestDbContext> options) : BaseDbContext<TestDbContext>(options), ISagaDbContext
{
    public DbSet<SagaOutboxEntity> SagaOutboxEntity => Set<SagaOutboxEntity>();

    public DbSet<SagaStepProgressEntity> SagaStepProgressEntity => Set<SagaStepProgressEntity>();

    public DbSet<SagaStepHistoryEntity> SagaStepHistoryEntity => Set<SagaStepHistoryEntity>();

    public DbSet<SagaErrorInboxEntity> SagaErrorInboxEntity => Set<SagaErrorInboxEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.ApplySagaEntityConfigurations();
}

public sealed record TestPayload(int Value);

/// <summary>
/// The steps and compensations a test gives its saga, by step name
/// </summary>
internal sealed class Script
{
    /// <summary>
    /// Step functions keyed by step name; GetStep returns the orchestrator only for names that are
    /// present.
    /// </summary>
    public Dictionary<string, Func<SagaContext, TestPayload, SagaStepResult>> Steps { get; } = [];

    public Dictionary<string, Func<SagaContext, TestPayload, CompensationResult>> Compensations { get; } = [];

    /// <summary>
    /// Any result other than Success gets the error message "step " followed by the result name.
    /// </summary>
    public static SagaStepResult Step(SagaStepExecutionResult result, string? next = null, object? payload = null, DateTimeOffset? retryAt = null) =>
        new() { ExecutionResult = result, NextStep = next, UpdatedPayload = payload, NextRetryAt = retryAt, ErrorMessage = result == SagaStepExecutionResult.Success ? null : "step " + result };

    public static CompensationResult Compensation(CompensationExecutionResult result) =>
        new() { ExecutionResult = result, ErrorMessage = result == CompensationExecutionResult.Success ? null : "compensation " + result };
}

internal sealed class ScriptedOrchestrator(Script script) : ISagaOrchestrator<TestPayload>, ISagaStep<TestPayload>, ISagaCompensation<TestPayload>
{
    /// <summary>
    /// A null for an unscripted name is how a test makes a step missing.
    /// </summary>
    public ISagaStep<TestPayload>? GetStep(string stepName) => script.Steps.ContainsKey(stepName) ? this : null;

    public ISagaCompensation<TestPayload>? GetCompensation(string stepName) => script.Compensations.ContainsKey(stepName) ? this : null;

    public async Task<SagaStepResult> Execute(SagaContext context, TestPayload payload, CancellationToken cancellationToken)
    {
        // A step or compensation that throws does so from its task, as an async one would
        await Task.Yield();
        return script.Steps[context.CurrentStep](context, payload);
    }

    public async Task<CompensationResult> Compensate(SagaContext context, TestPayload payload, CancellationToken cancellationToken)
    {
        await Task.Yield();
        // The compensation is looked up by the current step name, the same key its step uses.
        return script.Compensations[context.CurrentStep](context, payload);
    }
}
