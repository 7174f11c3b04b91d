using System.Linq.Expressions;
using Melnolio.Common.Domain.DataBase.Repositories;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql;

internal sealed partial class SagaWorker
{
    /// <summary>
    /// Setters that dead-letter a saga row: it keeps the error and is never scheduled again.
    /// </summary>
    private static IReadOnlyCollection<Expression<Func<SagaOutboxEntity, SagaOutboxEntity>>> DeadLetterAssignments(
        string errorMessage,
        string? errorMetadataJson,
        DateTimeOffset now) =>
    [
        entity => entity.SetProperty(e => e.Status, SagaStatus.DeadLettered),
        entity => entity.SetProperty(e => e.ErrorMessage, errorMessage),
        entity => entity.SetProperty(e => e.ErrorMetadata, errorMetadataJson),
        entity => entity.SetProperty(e => e.UpdatedAt, now),
        entity => entity.SetProperty(e => e.NextExecutionAt, null),
        entity => entity.SetProperty(e => e.StepTimeoutAt, null)
    ];
}
