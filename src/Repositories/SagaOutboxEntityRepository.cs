/*
 * Looks up saga outbox rows by idempotency key, limited to one saga type or to any of several saga
 * types. It builds on the generic DbRepository base. Both lookups read without change tracking and
 * return arrays, so edits to the returned entities are not picked up by the context.
 */
namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Repositories;

using Microsoft.EntityFrameworkCore;
using Melnolio.Common.Infrastructure.DataBase;
using Melnolio.Common.Infrastructure.DataBase.Repositories;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

internal sealed partial class SagaOutboxEntityRepository<TDbContext>(TDbContext dbContext)
    : DbRepository<TDbContext, Guid, SagaOutboxEntity>(dbContext)
    , ISagaOutboxEntityRepository
    where TDbContext : BaseDbContext<TDbContext>, ISagaDbContext
{
    public async Task<IReadOnlyCollection<SagaOutboxEntity>> FindByIdempotencyKeys(
        IReadOnlyCollection<Guid> idempotencyKeys,
        string sagaType,
        CancellationToken cancellationToken)
    {
        // An empty key list returns an empty result without querying the database.
        if (idempotencyKeys.Count == 0)
        {
            return [];
        }

        return await DbSet
            .AsNoTracking()
            .Where(s => s.SagaType == sagaType && idempotencyKeys.Contains(s.IdempotencyKey))
            .ToArrayAsync(cancellationToken);
    }

    public async Task<IReadOnlyCollection<SagaOutboxEntity>> FindByIdempotencyKeys(
        IReadOnlyCollection<Guid> idempotencyKeys,
        IReadOnlyCollection<string> sagaTypes,
        CancellationToken cancellationToken)
    {
        // If either list is empty, the IN filter could match nothing, so the database query is
        // skipped.
        if (idempotencyKeys.Count == 0 || sagaTypes.Count == 0)
        {
            return [];
        }

        return await DbSet
            .AsNoTracking()
            .Where(s => sagaTypes.Contains(s.SagaType) && idempotencyKeys.Contains(s.IdempotencyKey))
            .ToArrayAsync(cancellationToken);
    }
}
