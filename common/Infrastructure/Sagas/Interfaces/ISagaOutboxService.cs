namespace Melnolio.Common.Infrastructure.Sagas.Interfaces;

/// <summary>
/// Producer of sagas: puts them into the transactional outbox
/// </summary>
public interface ISagaOutboxService
{
    /// <summary>
    /// Enqueues a saga that starts at <paramref name="firstStep"/> and returns its id. A saga of the same
    /// type and idempotency key that is already stored is not enqueued again: its id is returned
    /// </summary>
    Task<Guid> Enqueue<TPayload>(
        string sagaType,
        string firstStep,
        TPayload payload,
        Guid tenantId,
        Guid idempotencyKey,
        TimeSpan? ttl = null,
        CancellationToken cancellationToken = default)
        where TPayload : notnull;
}
