/*
 * Registers the PostgreSQL saga infrastructure for one DbContext type. The producer set holds the
 * outbox, history and progress repositories, the outbox service and the pending notifier. The
 * worker set adds metrics, the processing trigger, the notification subscription, the worker, its
 * hosted service and cleanup. Cleanup options are checked when the host starts. Separate helpers
 * register choreography handlers and orchestrators for each payload type.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Melnolio.Common.Infrastructure.DataBase;
using Melnolio.Common.Infrastructure.Sagas.Interfaces;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Repositories;
using Melnolio.Common.Infrastructure.Sagas.Settings;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql;

/// <summary>
/// Доп. методы для регистрации сервисов по PostgreSQL
/// </summary>
public static class ServiceExtensions
{
    /// <summary>
    /// Регистрация всех зависимостей для работы с сагами PostgreSQL 
    /// </summary>
    public static IServiceCollection AddSagaServices<TDbContext>(
        this IServiceCollection services,
        IConfiguration configuration)
        where TDbContext : BaseDbContext<TDbContext>, ISagaDbContext
    {
        // The producer runs first, so its INotifySagaPendingService registration already exists
        // when the worker's TryAddScoped checks for it.
        services.AddSagaProducerServices<TDbContext>(configuration);
        services.AddSagaWorkerServices<TDbContext>(configuration);

        return services;
    }

    /// <summary>
    /// Регистрация job-free production/enqueue зависимостей саг
    /// </summary>
    public static IServiceCollection AddSagaProducerServices<TDbContext>(
        this IServiceCollection services,
        IConfiguration configuration)
        where TDbContext : BaseDbContext<TDbContext>, ISagaDbContext
    {
        // Both the producer and worker paths bind SagaWorkerSettings from the "SagaWorker"
        // section, so either path can be used alone.
        services.Configure<SagaWorkerSettings>(configuration.GetSection("SagaWorker"));

        // This registration is added unconditionally, while the worker path uses TryAddScoped for
        // the same service.
        services.AddScoped<INotifySagaPendingService, NotifySagaPendingService<TDbContext>>();

        services.AddDbRepository<ISagaOutboxEntityRepository, SagaOutboxEntityRepository<TDbContext>, TDbContext, SagaOutboxEntity>();
        services.AddDbRepository<ISagaStepHistoryRepository, SagaStepHistoryRepository<TDbContext>, TDbContext, SagaStepHistoryEntity>();
        services.AddDbRepository<ISagaStepProgressRepository, SagaStepProgressRepository<TDbContext>, TDbContext, SagaStepProgressEntity>();

        services.AddScoped<ISagaOutboxService, SagaOutboxService>();

        return services;
    }

    /// <summary>
    /// Регистрация зависимостей worker-only обработки саг
    /// </summary>
    public static IServiceCollection AddSagaWorkerServices<TDbContext>(
        this IServiceCollection services,
        IConfiguration configuration)
        where TDbContext : BaseDbContext<TDbContext>, ISagaDbContext
    {
        services.Configure<SagaWorkerSettings>(configuration.GetSection("SagaWorker"));

        // The notifier is added only if no INotifySagaPendingService exists yet, which covers a
        // worker-only host.
        services.TryAddScoped<INotifySagaPendingService, NotifySagaPendingService<TDbContext>>();

        services.AddDbRepository<ISagaOutboxEntityRepository, SagaOutboxEntityRepository<TDbContext>, TDbContext, SagaOutboxEntity>();
        services.AddDbRepository<ISagaStepHistoryRepository, SagaStepHistoryRepository<TDbContext>, TDbContext, SagaStepHistoryEntity>();
        services.AddDbRepository<ISagaStepProgressRepository, SagaStepProgressRepository<TDbContext>, TDbContext, SagaStepProgressEntity>();

        services.AddSingleton<SagaMetrics>();
        services.AddSingleton<SagaProcessingTrigger>();
        // Both interfaces resolve to the one SagaProcessingTrigger singleton. Mapping each
        // interface straight to the type would give each interface its own instance.
        services.AddSingleton<ISagaProcessingTrigger>(sp => sp.GetRequiredService<SagaProcessingTrigger>());
        services.AddSingleton<ISagaNotificationHandler>(
            sp => sp.GetRequiredService<SagaProcessingTrigger>());
        // SagaNotificationHandler is resolvable only by its own type, because
        // ISagaNotificationHandler maps to the trigger above.
        services.AddSingleton<SagaNotificationHandler>();
        services.AddSingleton<Melnolio.Common.Infrastructure.DataBase.Notifications.Postgresql.IConfigureNotificationSubscriptions,
            SagaNotificationSubscriptionConfigurator>();
        
        // The worker is scoped, so singleton code such as a hosted service must create a scope to
        // resolve it.
        services.AddScoped<ISagaWorker, SagaWorker>();
        
        services.AddHostedService<SagaBackgroundWorkerService>();

        // Добавляем очистку
        services.AddSagaCleanup<TDbContext>(configuration);

        return services;
    }

    /// <summary>
    /// регистрация очистки сервисов саг
    /// </summary>
    public static IServiceCollection AddSagaCleanup<TDbContext>(
        this IServiceCollection services,
        IConfiguration configuration)
        where TDbContext : BaseDbContext<TDbContext>, ISagaDbContext
    {
        // The service and the worker can also be registered separately, so a host can take the
        // cleanup service without the background worker.
        services.AddSagaCleanupService<TDbContext>(configuration);
        services.AddSagaCleanupWorker();

        return services;
    }

    /// <summary>
    /// регистрация сервиса очистки саг
    /// </summary>
    public static IServiceCollection AddSagaCleanupService<TDbContext>(
        this IServiceCollection services,
        IConfiguration configuration)
        where TDbContext : BaseDbContext<TDbContext>, ISagaDbContext
    {
        services.AddSagaCleanupSettings(configuration);

        // The cleanup service is scoped and uses TDbContext. Its options come from the validated
        // "SagaCleanup" binding registered just before.
        services.AddScoped<ISagaCleanupService, PostgresqlSagaCleanupService<TDbContext>>();

        return services;
    }

    /// <summary>
    /// регистрация воркера cleanup
    /// </summary>
    public static IServiceCollection AddSagaCleanupWorker(this IServiceCollection services)
    {
        services.AddHostedService<SagaCleanupBackgroundWorker>();

        return services;
    }

    /// <summary>
    /// регистрация настроек cleanup
    /// </summary>
    public static IServiceCollection AddSagaCleanupSettings(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // ValidateOnStart checks these rules when the host starts, so a bad value stops startup
        // with its message instead of failing on first use. For example, CleanupInterval 00:00:00
        // or BatchSize 0 fails, but MaxAge 00:00:00 passes.
        services.AddOptions<SagaCleanupSettings>()
            .Bind(configuration.GetSection("SagaCleanup"))
            .ValidateOnStart()
            .Validate(
                settings => settings.CleanupInterval > TimeSpan.Zero,
                "SagaCleanup.CleanupInterval должен быть положительным")
            .Validate(
                settings => settings.MaxAge >= TimeSpan.Zero,
                "SagaCleanup.MaxAge не может быть отрицательным")
            .Validate(
                settings => settings.BatchSize > 0,
                "SagaCleanup.BatchSize должен быть положительным");

        return services;
    }

    /// <summary>
    /// Регистрация обработчика Saga типа Choreography
    /// </summary>
    /// <typeparam name="TPayload">Тип полезной нагрузки</typeparam>
    /// <typeparam name="THandler">Тип обработчика</typeparam>
    public static IServiceCollection AddSagaChoreographyHandler<TPayload, THandler>(
        this IServiceCollection services)
        where THandler : class, ISagaChoreographyHandler<TPayload>
    {
        // Registers one handler per payload type, resolved per scope. A second call for the same
        // TPayload adds another registration, and resolving a single service returns the last one.
        services.AddScoped<ISagaChoreographyHandler<TPayload>, THandler>();
        return services;
    }

    /// <summary>
    /// Регистрация обработчика Saga типа Orchestrator
    /// </summary>
    /// <typeparam name="TPayload">Тип полезной нагрузки</typeparam>
    /// <typeparam name="TOrchestrator">Тип оркестратора</typeparam>
    public static IServiceCollection AddSagaOrchestrator<TPayload, TOrchestrator>(
        this IServiceCollection services)
        where TOrchestrator : class, ISagaOrchestrator<TPayload>
    {
        // Orchestrators follow the same pattern: scoped, keyed by payload type, with the last
        // registration used for a single resolve.
        services.AddScoped<ISagaOrchestrator<TPayload>, TOrchestrator>();
        return services;
    }

}
