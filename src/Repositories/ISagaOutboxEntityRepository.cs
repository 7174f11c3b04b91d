using Melnolio.Common.Domain.DataBase.Repositories;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Repositories;

/// <summary>
/// Worker pick-up, lock release and idempotency lookups for saga rows.
/// </summary>
public interface ISagaOutboxEntityRepository : IDbRepository<Guid, SagaOutboxEntity>
{
    /// <summary>
    /// Takes a batch of SAGAs ready for execution.
    /// </summary>
    Task<IReadOnlyCollection<SagaOutboxEntity>> GetSagasForProcessing(string nodeId, int batchSize, int lockTimeoutSeconds, CancellationToken cancellationToken);
    
    /// <summary>
    /// Releases the lock of a specific SAGA.
    /// </summary>
    Task ReleaseLock(Guid sagaId, CancellationToken cancellationToken);

    /// <summary>
    /// Searches the record by IdempotencyKey within sagaType (if several exist — the most recent by CreatedAt)
    /// </summary>
    Task<SagaOutboxEntity?> FindByIdempotencyKey(Guid idempotencyKey, string sagaType, CancellationToken cancellationToken);

    /// <summary>
    /// Bulk search of entities by IdempotencyKey as part of sagaType
    /// </summary>
    Task<IReadOnlyCollection<SagaOutboxEntity>> FindByIdempotencyKeys(IReadOnlyCollection<Guid> idempotencyKeys, string sagaType, CancellationToken cancellationToken);

    /// <summary>
    /// Bulk search of entities by IdempotencyKey as part of sagaTypes
    /// </summary>
    Task<IReadOnlyCollection<SagaOutboxEntity>> FindByIdempotencyKeys(IReadOnlyCollection<Guid> idempotencyKeys, IReadOnlyCollection<string> sagaTypes, CancellationToken cancellationToken);

    /// <summary>
    /// Saves one row of the error inbox
    /// </summary>
    Task AddError(SagaErrorInboxEntity error, CancellationToken cancellationToken);
}
