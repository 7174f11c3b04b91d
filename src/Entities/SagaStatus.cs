namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

/// <summary>
/// Lifecycle of a saga row, stored as SagaOutboxEntity.Status.
/// </summary>
public enum SagaStatus
{
    /// <summary>
    /// Waiting for execution — no worker has taken it yet
    /// </summary>
    Pending,

    /// <summary>
    /// The worker has taken the SAGA. Used for visualization in the front
    /// </summary>
    Processing,

    /// <summary>
    /// All forward steps completed successfully (all retries executed until step Completed)
    /// </summary>
    Completed,

    /// <summary>
    /// A forward step failed — compensating steps are executing. Waiting for <see cref="OnForgotten"/>
    /// </summary>
    Compensating,

    /// <summary>
    /// Execution failed without rollback. Reasons: <see cref="SagaTimeoutException"/> (TTL expiration), no compensation handler registered, or
    /// SAGA history was removed by cleanup before <see cref="OnForgotten"/>
    /// </summary>
    Failed,

    /// <summary>
    /// <see cref="OnForgotten"/> threw an exception. The event cannot be redelivered; manual investigation required
    /// </summary>
    DeadLettered,

    /// <summary>
    /// A compensation succeeded after a failed step — the SAGA is rolled back
    /// </summary>
    Compensated
}
