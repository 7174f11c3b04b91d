/*
 * Records a new saga in the outbox table for background workers to run. Enqueue first looks up the
 * idempotency key within the saga type and, on a hit, returns the stored id without writing.
 * Otherwise it serializes the payload by its runtime type and inserts a Pending row that is due at
 * once. It then signals pending work, but only when notifications are enabled in the current
 * worker settings.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Melnolio.Common.Infrastructure.Sagas.Interfaces;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Repositories;
using Melnolio.Common.Infrastructure.Sagas.Settings;
using Melnolio.Common.Interfaces.Providers;
using Melnolio.Common.Primitives.Traces;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql;

/// <summary>
/// Producer side of the outbox: stores a Pending saga row, then wakes the workers.
/// </summary>
internal sealed class SagaOutboxService(
	ISagaOutboxEntityRepository repository,
	INotifySagaPendingService notifySagaPending,
	IJsonSerializerOptionsProvider jsonSerializerOptionsProvider,
	IOptionsMonitor<SagaWorkerSettings> settings,
	ILogger<SagaOutboxService> logger) : ISagaOutboxService
{
	public async Task<Guid> Enqueue<TPayload>(
		string sagaType,
		string firstStep,
		TPayload payload,
		Guid tenantId,
		Guid idempotencyKey,
		TimeSpan? ttl = null,
		CancellationToken cancellationToken = default)
		where TPayload : notnull
	{
		// The same key under the same saga type is the same saga: its id is returned and nothing is
		// written.
		var existing = await repository.FindByIdempotencyKey(idempotencyKey, sagaType, cancellationToken);
		if (existing is not null)
		{
			logger.LogInformation("Saga {SagaType} с ключом идемпотентности {IdempotencyKey} уже есть: {SagaId}", sagaType, idempotencyKey, existing.Id);
			return existing.Id;
		}

		var now = DateTimeOffset.UtcNow;
		// The runtime type, not TPayload, is serialized and its assembly-qualified name stored, so
		// a payload passed as object (as the test host does) keeps its fields and can be read back
		// as that type.
		var payloadType = payload.GetType();
		// Id is a version 7 GUID, which sorts by creation time. NextExecutionAt equals CreatedAt,
		// so the row is due at once, and a null ttl gives a null Ttl through lifted addition.
		var saga = new SagaOutboxEntity
		{
			Id = Guid.CreateVersion7(),
			SagaType = sagaType,
			CurrentStep = firstStep,
			Status = SagaStatus.Pending,
			CreatedAt = now,
			Payload = JsonSerializer.SerializeToUtf8Bytes(payload, payloadType, jsonSerializerOptionsProvider.JsonSerializerOptions),
			PayloadTypeName = payloadType.AssemblyQualifiedName!,
			NextExecutionAt = now,
			Ttl = now + ttl,
			TenantId = tenantId,
			Tracing = new RequestTraceModel
			{
				TraceId = Activity.Current?.TraceId.ToString(),
				SpanId = Activity.Current?.SpanId.ToString(),
			},
			IdempotencyKey = idempotencyKey,
		};

		// Notification follows the insert, so any worker it wakes looks for a row that has already
		// been written.
		await repository.Add(saga, cancellationToken);

		// Read through CurrentValue on each call, so a change to EnableNotifications applies to
		// later enqueues; with it off, workers find the row by polling.
		if (settings.CurrentValue.EnableNotifications)
		{
			await notifySagaPending.NotifySagaPending(cancellationToken);
		}

		logger.LogTrace("Saga {SagaId} типа {SagaType} поставлена в очередь", saga.Id, sagaType);
		return saga.Id;
	}
}
