/*
 * Reads saga step history for a whole saga or for one step progress entry. Both methods pass a
 * filter and an ordering to the base Search method.
 */
namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Repositories;

using Melnolio.Common.Infrastructure.DataBase;
using Melnolio.Common.Infrastructure.DataBase.Repositories;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

internal sealed class SagaStepHistoryRepository<TDbContext>(TDbContext dbContext)
    : DbRepository<TDbContext, Guid, SagaStepHistoryEntity>(dbContext)
    , ISagaStepHistoryRepository
    where TDbContext : BaseDbContext<TDbContext>, ISagaDbContext
{
    public async Task<IReadOnlyCollection<SagaStepHistoryEntity>> GetBySagaId(
        Guid sagaId,
        CancellationToken cancellationToken)
    {
        // Ordering by StartedAt and then AttemptNumber keeps attempts that share a start time in
        // attempt order.
        return await Search(
            q => q.Where(h => h.SagaId == sagaId),
            q => q.OrderBy(h => h.StartedAt).ThenBy(h => h.AttemptNumber),
            cancellationToken);
    }

    public async Task<IReadOnlyCollection<SagaStepHistoryEntity>> GetBySagaStepProgressId(
        Guid sagaStepProgressId,
        CancellationToken cancellationToken)
    {
        // This uses the same ordering as GetBySagaId, narrowed to a single step progress row.
        return await Search(
            q => q.Where(h => h.SagaStepProgressId == sagaStepProgressId),
            q => q.OrderBy(h => h.StartedAt).ThenBy(h => h.AttemptNumber),
            cancellationToken);
    }
}
