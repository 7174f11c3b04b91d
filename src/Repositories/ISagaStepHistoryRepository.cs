using Melnolio.Common.Domain.DataBase.Repositories;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Repositories;

/// <summary>
/// History queries return an empty collection when nothing matches, never null.
/// </summary>
public interface ISagaStepHistoryRepository
    : IDbRepository<Guid, SagaStepHistoryEntity>
{
    /// <summary>
    /// Gets all step history records for a sagaId
    /// </summary>
    Task<IReadOnlyCollection<SagaStepHistoryEntity>> GetBySagaId(Guid sagaId, CancellationToken cancellationToken);

    /// <summary>
    /// Gets all history records for a specific step progress row
    /// </summary>
    Task<IReadOnlyCollection<SagaStepHistoryEntity>> GetBySagaStepProgressId(Guid sagaStepProgressId, CancellationToken cancellationToken);
}
