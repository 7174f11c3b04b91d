/*
 * Runs a hosted loop that drives the saga worker. Each iteration waits for a database notification
 * or a timeout, or sleeps a fixed delay in polling mode, then runs one pass in a fresh service
 * scope. A pass first runs the TTL sweep when it is due, then calls the worker under a 30-second
 * cap. Errors other than shutdown are logged and followed by a pause, so the loop keeps going.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Melnolio.Common.Infrastructure.Sagas.Interfaces;
using Melnolio.Common.Infrastructure.Sagas.Settings;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql;

internal sealed class SagaBackgroundWorkerService(
	IServiceScopeFactory serviceScopeFactory,
	ILogger<SagaBackgroundWorkerService> logger,
	IOptionsMonitor<SagaWorkerSettings> settings,
	ISagaProcessingTrigger sagaProcessingTrigger) : BackgroundService
{
	private const int PassTimeoutSeconds = 30;

	/// <summary>
	/// Next time the TTL sweep may run. MinValue makes the first pass sweep, and only the
	/// sequential loop touches this field.
	/// </summary>
	private DateTimeOffset _nextTtlSweepAt = DateTimeOffset.MinValue;

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		// Mode and intervals are read once here, so changing them needs a restart. The sweep
		// interval, by contrast, is re-read on every pass.
		var opts = settings.CurrentValue;
		var fallbackInterval = opts.FallbackPollingInterval;
		var useNotifications = opts.EnableNotifications;

		while (!stoppingToken.IsCancellationRequested)
		{
			try
			{
				if (useNotifications)
				{
					// Wait for NOTIFY or fallback timeout
					var notified = await sagaProcessingTrigger.WaitForTrigger(fallbackInterval, stoppingToken);
					if (notified)
					{
						logger.LogTrace("Saga NOTIFY получен, запуск обработки");
					}
					else
					{
						logger.LogTrace("Saga fallback timeout, запуск обработки по расписанию");
					}
				}
				else
				{
					logger.LogTrace(
						"Saga polling mode, ожидание {Delay}ms",
						(opts.DelayBeforeProcessing > TimeSpan.Zero ? opts.DelayBeforeProcessing : fallbackInterval)
							.TotalMilliseconds);
					// A positive DelayBeforeProcessing overrides the fallback interval, and zero
					// or less falls back to it.
					await Task.Delay(
						opts.DelayBeforeProcessing > TimeSpan.Zero ? opts.DelayBeforeProcessing : fallbackInterval,
						stoppingToken);
				}

				if (stoppingToken.IsCancellationRequested)
				{
					break;
				}

				await Process(stoppingToken);
			}
			catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
			{
				break;
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Ошибка при обработке Saga");
				await Task.Delay(opts.DelayBeforeProcessing, stoppingToken);
			}
		}

		logger.LogInformation("Saga Background Worker остановлен");
	}

	private async Task Process(CancellationToken stoppingToken)
	{
		await using var scope = serviceScopeFactory.CreateAsyncScope();
		var worker = scope.ServiceProvider.GetRequiredService<ISagaWorker>();

		// Sweeps ride the worker's own cadence.
		await ReapExpiredSagasIfDue(worker, stoppingToken);

		// The cap is linked to the stopping token, so shutdown also ends the pass. A timeout
		// surfaces as a cancellation that ExecuteAsync logs as an error, because stopping was not
		// requested.
		using var passCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
		passCts.CancelAfter(TimeSpan.FromSeconds(PassTimeoutSeconds));

		logger.LogTrace("Запуск Saga Worker service");
		await worker.Process(passCts.Token);
		logger.LogTrace("Saga Worker service завершил работу");
	}

	private async Task ReapExpiredSagasIfDue(ISagaWorker worker, CancellationToken stoppingToken)
	{
		var sweepInterval = settings.CurrentValue.TtlSweepInterval;
		var now = DateTimeOffset.UtcNow;
		// A null interval turns sweeping off.
		if (!sweepInterval.HasValue || now < _nextTtlSweepAt)
		{
			return;
		}
		// This is scheduled before the sweep runs, so a slow or failing sweep is not retried on
		// every pass. For example, with a 5-minute interval a sweep at 10:00 blocks the next one
		// until a pass at or after 10:05.
		_nextTtlSweepAt = now + sweepInterval.Value;

		using var sweepCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
		// The sweep's time budget equals its interval.
		sweepCts.CancelAfter(sweepInterval.Value);

		try
		{
			await worker.ReapExpiredSagas(sweepCts.Token);
		}
		catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
		{
			// The sweep ran out of its budget - the worker loop survives.
			logger.LogError("Сбор просроченных по TTL Saga превысил бюджет {SweepInterval}", sweepInterval.Value);
		}
		catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
		{
			logger.LogError(ex, "Ошибка при сборе просроченных по TTL Saga");
		}
	}
}
