/*
 * Deletes one batch of finished, aged saga outbox rows and records the run on a tracing activity
 * and in the log. Each call reads the current cleanup settings, derives a cutoff from MaxAge,
 * issues one set-based delete and returns the deleted row count. Rows beyond BatchSize wait for
 * later calls.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Melnolio.Common.Application.Tracing;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;
using Melnolio.Common.Infrastructure.Sagas.Settings;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql;

internal sealed class PostgresqlSagaCleanupService<TSagaDbContext>(
	TSagaDbContext sagaDbContext,
	IOptionsMonitor<SagaCleanupSettings> cleanupSettings,
	IOpenTelemetryProvider openTelemetryProvider,
	ILogger<PostgresqlSagaCleanupService<TSagaDbContext>> logger) : ISagaCleanupService
		where TSagaDbContext : DbContext, ISagaDbContext
{
	/// <summary>
	/// Used only in the activity name, so spans from different saga contexts can be told apart.
	/// </summary>
	private static Type DbContextType { get; } = typeof(TSagaDbContext);

	private TSagaDbContext SagaDbContext { get; } = sagaDbContext;

	private IOptionsMonitor<SagaCleanupSettings> CleanupSettings { get; } = cleanupSettings;

	private IOpenTelemetryProvider OpenTelemetryProvider { get; } = openTelemetryProvider;

	private ILogger<PostgresqlSagaCleanupService<TSagaDbContext>> Logger { get; } = logger;

	public async Task<int> Cleanup(CancellationToken cancellationToken)
	{
		var activity = OpenTelemetryProvider.StartActivity($"SagaCleanupService<{DbContextType.Name}>.Cleanup");

		try
		{
			var settings = CleanupSettings.CurrentValue;
			var nowUtc = DateTimeOffset.UtcNow;
			// Example: with a MaxAge of 7 days the cutoff is seven days before now, so a saga last
			// updated eight days ago qualifies and one updated six days ago does not.
			var cutoff = nowUtc - settings.MaxAge;
			var batchSize = settings.BatchSize;
			var stopwatch = Stopwatch.StartNew();

			activity.SetTag("saga.cleanup.nowUtc", nowUtc);
			activity.SetTag("saga.cleanup.cutoffUtc", cutoff);
			activity.SetTag("saga.cleanup.maxAgeSeconds", settings.MaxAge.TotalSeconds);
			activity.SetTag("saga.cleanup.batchSize", batchSize);

			// Only Completed, Failed, DeadLettered and Compensated rows qualify, and age uses
			// UpdatedAt, falling back to CreatedAt for rows never updated. Ordering by CreatedAt
			// then Id makes the batch oldest-first and deterministic. ExecuteDeleteAsync deletes
			// in the database without loading entities.
			var affectedRows = await SagaDbContext.SagaOutboxEntity
				.Where(saga => (saga.Status == SagaStatus.Completed || saga.Status == SagaStatus.Failed || saga.Status == SagaStatus.DeadLettered || saga.Status == SagaStatus.Compensated) && (saga.UpdatedAt ?? saga.CreatedAt) < cutoff)
				.OrderBy(saga => saga.CreatedAt)
					.ThenBy(saga => saga.Id)
				.Take(batchSize)
				.ExecuteDeleteAsync(cancellationToken);

			stopwatch.Stop();

			activity.SetTag("saga.cleanup.affectedRows", affectedRows);
			activity.SetTag("saga.cleanup.elapsedMs", stopwatch.ElapsedMilliseconds);
			activity.SetStatus(ActivityStatusCode.Ok, "Saga cleanup completed");

			Logger.LogInformation(
				"Очистка Saga завершена. Удалено {AffectedRows} Saga (batchSize={BatchSize}, cutoff={CutoffUtc:o}, elapsedMs={ElapsedMs})",
				affectedRows,
				batchSize,
				cutoff,
				stopwatch.ElapsedMilliseconds);

			return affectedRows;
		}
		finally
		{
			activity?.Dispose();
		}
	}
}
