/*
 * Reads and changes the per-step progress rows of sagas. FindOrInsertAsync creates a row the first
 * time a step is reached, in Pending state. The Mark methods then change it through column updates
 * keyed by progress id. MarkRetried sets the step back to Pending with a new attempt count and
 * error, MarkCompleted clears the error, and MarkFailed keeps the last error as it stands.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Melnolio.Common.Infrastructure.DataBase.Repositories;
using Melnolio.Common.Infrastructure.Sagas.Models;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Repositories;

internal sealed class SagaStepProgressRepository<TDbContext> :
    DbRepository<TDbContext, Guid, SagaStepProgressEntity>, ISagaStepProgressRepository
    where TDbContext : Infrastructure.DataBase.BaseDbContext<TDbContext>, ISagaDbContext
{
    public SagaStepProgressRepository(TDbContext dbContext)
        : base(dbContext)
    {
    }

    public async Task<IReadOnlyCollection<SagaStepProgressEntity>> GetBySagaId(
        Guid sagaId,
        CancellationToken cancellationToken
    )
    {
        // Rows come back in creation order, which is the order in which their steps first got a
        // progress row.
        return await Search(
            q => q.Where(p => p.SagaId == sagaId),
            q => q.OrderBy(p => p.CreatedAt),
            cancellationToken
        );
    }

    public async Task<SagaStepProgressEntity?> GetBySagaIdAndStepName(
        Guid sagaId,
        string stepName,
        CancellationToken cancellationToken
    )
    {
        // The unique (SagaId, StepName) index allows at most one matching row.
        return await FindBy(p => p.SagaId == sagaId && p.StepName == stepName, cancellationToken);
    }


    public async Task<bool> MarkCompleted(Guid progressId, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;

        // The filter is the id alone, so the row is marked Completed whatever its current status,
        // and any error left by earlier retries is cleared.
        return await Update(
            p => p.Id == progressId,
            q => q.SetProperty(e => e.Status, SagaStepProgressStatus.Completed)
                .SetProperty(e => e.LastAttemptAt, now)
                .SetProperty(e => e.LastErrorMessage, (string?)null)
                .SetProperty(e => e.LastErrorMetadata, (string?)null),
            cancellationToken
        );
    }


    public async Task<bool> MarkFailed(Guid progressId, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;

        // Unlike MarkCompleted, this leaves LastErrorMessage and LastErrorMetadata as the last
        // MarkRetried wrote them, so the failure reason stays on the row.
        return await Update(
            p => p.Id == progressId,
            q => q.SetProperty(e => e.Status, SagaStepProgressStatus.Failed)
                .SetProperty(e => e.LastAttemptAt, now),
            cancellationToken
        );
    }

    /// <summary>
    /// The unique (SagaId, StepName) index allows one row per step, so the forward run and the
    /// compensation of a step share it and the lookup goes by saga and step name.
    /// </summary>
    public async Task<SagaStepProgressEntity> FindOrInsertAsync(
        Guid sagaId,
        Guid tenantId,
        string stepName,
        bool isCompensation,
        CancellationToken cancellationToken,
        Action<SagaStepProgressEntity> configure
    )
    {
        // The lookup ignores isCompensation. A compensation call for a step that already ran
        // forward gets the forward row back, and configure is not applied to it.
        var existing = await GetBySagaIdAndStepName(sagaId, stepName, cancellationToken);
        if (existing is not null)
        {
            return existing;
        }

        // StepStartedAt and CreatedAt share one timestamp, and Guid.CreateVersion7 makes ids that
        // sort by creation time.
        var now = DateTimeOffset.UtcNow;
        var entity = new SagaStepProgressEntity
        {
            Id = Guid.CreateVersion7(),
            SagaId = sagaId,
            TenantId = tenantId,
            StepName = stepName,
            StepStartedAt = now,
            CreatedAt = now,
            Status = SagaStepProgressStatus.Pending,
        };
        // configure runs after the defaults are set, so it can override any of them, Status
        // included, before the row is added.
        configure(entity);

        // The check and the insert are separate steps, so if another caller adds the same step in
        // between, the unique (SagaId, StepName) index keeps a second row from being stored.
        await Add(entity, cancellationToken);
        return entity;
    }

    public async Task<bool> MarkRetried(
        Guid progressId,
        string errorMessage,
        string? errorMetadata,
        int attempts,
        DateTimeOffset lastAttemptAt,
        CancellationToken cancellationToken
    )
    {
        // attempts and lastAttemptAt are written exactly as the caller passes them, not added to
        // the stored values, so the caller owns the attempt count.
        return await Update(
            p => p.Id == progressId,
            q => q.SetProperty(e => e.Status, SagaStepProgressStatus.Pending)
                .SetProperty(e => e.Attempts, attempts)
                .SetProperty(e => e.LastAttemptAt, lastAttemptAt)
                .SetProperty(e => e.LastErrorMessage, errorMessage)
                .SetProperty(e => e.LastErrorMetadata, errorMetadata),
            cancellationToken
        );
    }
}
