using Microsoft.EntityFrameworkCore;
using Melnolio.Common.Infrastructure.DataBase.Repositories;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Repositories;

/// <summary>
/// Read side for attempt history. Both queries return rows in creation order so attempts read
/// chronologically.
/// </summary>
internal sealed class SagaStepHistoryRepository<TDbContext> : 
    DbRepository<TDbContext, Guid, SagaStepHistoryEntity>, ISagaStepHistoryRepository
    where TDbContext : Infrastructure.DataBase.BaseDbContext<TDbContext>, ISagaDbContext
{
    public SagaStepHistoryRepository(TDbContext dbContext)
        : base(dbContext)
    {
    }

    public async Task<IReadOnlyCollection<SagaStepHistoryEntity>> GetBySagaId(
        Guid sagaId,
        CancellationToken cancellationToken
    )
    {
        var query = await Search(
            q => q.Where(p => p.SagaId == sagaId),
            q => q.OrderBy(p => p.CreatedAt),
            cancellationToken
        );

        return query;
    }

    public async Task<IReadOnlyCollection<SagaStepHistoryEntity>> GetBySagaStepProgressId(
        Guid sagaStepProgressId,
        CancellationToken cancellationToken
    )
    {
        var query = await Search(
            q => q.Where(p => p.SagaStepProgressId == sagaStepProgressId),
            q => q.OrderBy(p => p.CreatedAt),
            cancellationToken
        );

        return query;
    }
}
