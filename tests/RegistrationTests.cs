/*
 * Checks the registration extension methods: which services and hosted services each adds, that
 * cleanup settings are validated when the host starts, and that schema creation makes the four
 * saga tables.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Melnolio.Common.Infrastructure.Sagas.Interfaces;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Tests;

public sealed class RegistrationTests
{
    /// <summary>
    /// Producer adds the outbox service and no hosted services. Worker adds the worker, cleanup and
    /// two hosted services. Cleanup alone adds one. All adds everything.
    /// </summary>
    [Theory]
    [InlineData("all", true, true, 2)]
    [InlineData("producer", true, false, 0)]
    [InlineData("worker", false, true, 2)]
    [InlineData("cleanup", false, false, 1)]
    public async Task Each_registration_builds_a_provider_whose_hosted_services_start(string variant, bool producer, bool worker, int hostedServices)
    {
        await using var host = await SagaTestHost.Create(register: (services, configuration) => _ = variant switch
        {
            "all" => services.AddSagaServices<TestDbContext>(configuration),
            "producer" => services.AddSagaProducerServices<TestDbContext>(configuration),
            "worker" => services.AddSagaWorkerServices<TestDbContext>(configuration),
            _ => services.AddSagaCleanup<TestDbContext>(configuration),
        });

        await host.Start();

        // Counting after Start also shows that the registered hosted services start without
        // throwing.
        Assert.Equal(hostedServices, host.Host.Services.GetServices<IHostedService>().Count());
        await host.InScope(sp =>
        {
            Assert.Equal(producer, sp.GetService<ISagaOutboxService>() is not null);
            Assert.Equal(worker, sp.GetService<ISagaWorker>() is not null);
            Assert.Equal(variant != "producer", sp.GetService<ISagaCleanupService>() is not null);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// A zero interval, a negative MaxAge and a zero BatchSize are rejected, while a zero MaxAge is
    /// accepted.
    /// </summary>
    [Theory]
    [InlineData("CleanupInterval", "00:00:00", false)]
    [InlineData("MaxAge", "-00:00:01", false)]
    [InlineData("BatchSize", "0", false)]
    [InlineData("MaxAge", "00:00:00", true)]
    public async Task Bad_cleanup_settings_fail_the_host_at_start(string setting, string value, bool valid)
    {
        // CleanupInterval is an hour unless it is the setting under test, so each case is judged
        // only on its own value.
        await using var host = await SagaTestHost.Create(new() { ["SagaCleanup:" + setting] = value, ["SagaCleanup:CleanupInterval"] = setting == "CleanupInterval" ? value : "01:00:00" });

        // Create has already built the host and made the schema, so a validation error can come
        // only from Start.
        var error = await Record.ExceptionAsync(host.Start);

        Assert.Equal(valid, error is null);
        Assert.True(valid || error is OptionsValidationException);
    }

    [Fact]
    public async Task EnsureCreated_creates_the_saga_tables_in_the_host_context()
    {
        await using var host = await SagaTestHost.Create();

        var tables = await host.Db(db => db.Database
            .SqlQuery<string>($"SELECT table_name AS \"Value\" FROM information_schema.tables WHERE table_schema = 'public' ORDER BY 1")
            .ToListAsync());

        // The test context applies ApplySagaEntityConfigurations, and the tables take the entity
        // class names.
        Assert.Equal(["SagaErrorInboxEntity", "SagaOutboxEntity", "SagaStepHistoryEntity", "SagaStepProgressEntity"], tables);
    }
}
