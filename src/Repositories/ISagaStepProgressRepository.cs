using Melnolio.Common.Domain.DataBase.Repositories;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Repositories;

/// <summary>
/// Progress reads return rows in creation order. Both Mark methods change one row by id and report
/// the update result.
/// </summary>
public interface ISagaStepProgressRepository
    : IDbRepository<Guid, SagaStepProgressEntity>
{
    /// <summary>
    /// Gets all step progress records for a sagaId
    /// </summary>
    Task<IReadOnlyCollection<SagaStepProgressEntity>> GetBySagaId(Guid sagaId, CancellationToken cancellationToken);

    /// <summary>
    /// Gets the step progress record by stepName and sagaId
    /// </summary>
    Task<SagaStepProgressEntity?> GetBySagaIdAndStepName(
        Guid sagaId, 
        string stepName, 
        CancellationToken cancellationToken
    );

    /// <summary>
    /// Marks step completion
    /// </summary>
    Task<bool> MarkCompleted(Guid progressId, CancellationToken cancellationToken);

    /// <summary>
    /// Marks step completion as failed
    /// </summary>
    Task<bool> MarkFailed(Guid progressId, CancellationToken cancellationToken);

    /// <summary>
    /// Gets the progress record of the step, inserting it (with configure applied) when there is none
    /// </summary>
    Task<SagaStepProgressEntity> FindOrInsertAsync(
        Guid sagaId,
        Guid tenantId,
        string stepName,
        bool isCompensation,
        CancellationToken cancellationToken,
        Action<SagaStepProgressEntity> configure);

    /// <summary>
    /// Marks a retried attempt: writes the error and attempts and sets the step back to Pending
    /// </summary>
    Task<bool> MarkRetried(
        Guid progressId,
        string errorMessage,
        string? errorMetadata,
        int attempts,
        DateTimeOffset lastAttemptAt,
        CancellationToken cancellationToken);
}
