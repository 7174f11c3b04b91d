/*
 * Creates four monotonic counters once on the provider's shared meter and exposes them as
 * properties for saga processing code to increment.
 */
using System.Diagnostics.Metrics;
using Melnolio.Common.Application.Tracing;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql;

/// <summary>
/// Saga pipeline metrics under the service meter. All
/// counters carry the "Saga" unit.
/// </summary>
internal sealed class SagaMetrics
{
	public Counter<long> SagasProcessedTotal { get; }
	public Counter<long> SagasFailedTotal { get; }
	/// <summary>
	/// Its description says it counts retried steps, so one saga can add to it several times.
	/// </summary>
	public Counter<long> SagasRetriedTotal { get; }
	public Counter<long> SagasTtlExpiredTotal { get; }

	public SagaMetrics(IOpenTelemetryProvider openTelemetryProvider)
	{
		var meter = openTelemetryProvider.Meter;

		SagasProcessedTotal = meter.CreateCounter<long>(
			"sagas_processed_total",
			unit: "Saga",
			description: "Total sagas completed successfully");

		SagasFailedTotal = meter.CreateCounter<long>(
			"sagas_failed_total",
			unit: "Saga",
			description: "Total sagas moved to DLQ or failed");

		SagasRetriedTotal = meter.CreateCounter<long>(
			"sagas_retried_total",
			unit: "Saga",
			description: "Total saga steps retried");

		SagasTtlExpiredTotal = meter.CreateCounter<long>(
			"sagas_ttl_expired_total",
			unit: "Saga",
			description: "Total sagas dead-lettered by the TTL sweep");
	}
}
