/*
 * Handles the outbox queries a worker needs: claiming a batch of due sagas for a node, clearing a
 * lock, finding a saga by idempotency key and storing error-inbox rows. Claiming reads the
 * candidates without locking them, then tries to take each one with a conditional update that
 * repeats the lock test. Only the rows whose update succeeds are returned.
 */
using Microsoft.EntityFrameworkCore;
using Melnolio.Common.Infrastructure.DataBase;
using Melnolio.Common.Infrastructure.DataBase.Repositories;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Repositories;

internal sealed partial class SagaOutboxEntityRepository<TDbContext> :
    DbRepository<TDbContext, Guid, SagaOutboxEntity>, ISagaOutboxEntityRepository
    where TDbContext : BaseDbContext<TDbContext>, ISagaDbContext
{
    /// <summary>
    /// Reads the candidates, then locks each one for the node with a guarded write. PostgreSQL
    /// checks the lock condition again on the committed row, so of two nodes polling at the same
    /// time only one locks a row, and the other leaves it out.
    /// </summary>
    public async Task<IReadOnlyCollection<SagaOutboxEntity>> GetSagasForProcessing(
        string nodeId,
        int batchSize,
        int lockTimeoutSeconds,
        CancellationToken cancellationToken
    )
    {
        // One timestamp serves the due check, the lock-expiry test and the new LockedAt, so the
        // read and the write judge expiry the same way.
        var now = DateTimeOffset.UtcNow;

        // A row qualifies when it is active and due, and when it is unlocked, already held by this
        // node or holding a stale lock. For example, with a 30 second timeout, a lock taken at
        // 10:00:00 counts as stale from 10:00:30.
        var candidates = await Search(
            q => q
                .Where(o =>
                    (o.Status == SagaStatus.Pending || o.Status == SagaStatus.Processing || o.Status == SagaStatus.Compensating)
                    &&
                    (o.NextExecutionAt == null || o.NextExecutionAt <= now)
                    &&
                    (o.LockedBy == null ||
                    o.LockedBy == nodeId ||
                    o.LockedAt == null ||
                    o.LockedAt.Value.AddSeconds(lockTimeoutSeconds) <= now)
                )
                .ApplyProcessingOrder()
                .Take(batchSize),
            cancellationToken
        );

        var locked = new List<SagaOutboxEntity>();
        foreach (var saga in candidates)
        {
            // If the claiming update reports false, the saga is left out of the returned batch.
            if (await Update(
                    o => o.Id == saga.Id
                        && (o.LockedBy == null || o.LockedBy == nodeId || o.LockedAt == null || o.LockedAt.Value.AddSeconds(lockTimeoutSeconds) <= now),
                    q => q.SetProperty(o => o.LockedBy, nodeId).SetProperty(o => o.LockedAt, now),
                    cancellationToken))
            {
                locked.Add(saga);
            }
        }

        return locked;
    }

    public async Task ReleaseLock(Guid sagaId, CancellationToken cancellationToken)
    {
        var entity = await GetById(sagaId, cancellationToken);

        // A saga that no longer exists is skipped quietly rather than reported.
        if (entity is null)
        {
            return;
        }

        entity.LockedBy = null;
        entity.LockedAt = null;

        // Only the two lock columns are written, so other fields on the loaded entity are left
        // untouched.
        await this.PartialUpdate(
            entity,
            f => f.LockedBy,
            f => f.LockedAt,
            cancellationToken: cancellationToken
        );
    }

    public async Task<SagaOutboxEntity?> FindByIdempotencyKey(
        Guid idempotencyKey,
        string sagaType,
        CancellationToken cancellationToken
    )
    {
        var matches = await Search(
            q => q.Where(p =>
                p.IdempotencyKey == idempotencyKey
                &&
                p.SagaType == sagaType)
            .OrderByDescending(p => p.CreatedAt),
            cancellationToken
        );

        return matches.FirstOrDefault();
    }

    public async Task AddError(SagaErrorInboxEntity error, CancellationToken cancellationToken)
    {
        // Saves straight away, so any other changes this context is tracking are committed along
        // with the error row.
        DbContext.Set<SagaErrorInboxEntity>().Add(error);
        await DbContext.SaveChangesAsync(cancellationToken);
    }
}
