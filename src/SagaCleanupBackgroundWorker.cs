/*
 * Runs saga cleanup once at startup and then on each tick of a timer whose interval is read only
 * at start. The cleanup service is resolved in a new scope on every run. Enabled is re-checked
 * each run, so toggling it needs no restart.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Melnolio.Common.Infrastructure.Sagas.Settings;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql;

internal sealed class SagaCleanupBackgroundWorker(
	IServiceScopeFactory serviceScopeFactory,
	IOptionsMonitor<SagaCleanupSettings> cleanupSettings,
	ILogger<SagaCleanupBackgroundWorker> logger) : BackgroundService
{
	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		try
		{
			// PeriodicTimer holds at most one missed tick, so a run longer than the interval is
			// followed by one immediate run rather than a backlog.
			using var timer = new PeriodicTimer(cleanupSettings.CurrentValue.CleanupInterval);

			do
			{
				await RunCleanup(stoppingToken);
			}
			while (await timer.WaitForNextTickAsync(stoppingToken));
		}
		catch (OperationCanceledException)
		{
		}

		logger.LogInformation("Saga cleanup worker остановлен");
	}

	private async Task RunCleanup(CancellationToken stoppingToken)
	{
		if (!cleanupSettings.CurrentValue.Enabled)
		{
			logger.LogDebug("Очистка Saga выключена, пропускаем запуск");
			return;
		}

		logger.LogDebug("Запускаем удаление Saga в {StartedAtUtc:o}", DateTimeOffset.UtcNow);

		try
		{
			await using var scope = serviceScopeFactory.CreateAsyncScope();

			var cleanupService = scope.ServiceProvider.GetRequiredService<ISagaCleanupService>();
			var removedCount = await cleanupService.Cleanup(stoppingToken);

			logger.LogInformation("Очистка Saga завершена, удалено {RemovedCount} Saga", removedCount);
		}
		catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Ошибка при очистке Saga");
		}
	}
}
