using Melnolio.Common.Primitives.Traces;

namespace Melnolio.Common.Infrastructure.Sagas.Models;

/// <summary>
/// What a step or compensation is told about the saga it runs for
/// </summary>
public sealed class SagaContext
{
    /// <summary>
    /// SAGA instance id
    /// </summary>
    public required Guid SagaId { get; init; }

    /// <summary>
    /// Id of the step progress row
    /// </summary>
    public required Guid SagaStepId { get; init; }

    /// <summary>
    /// Id of this attempt, the id of its history row
    /// </summary>
    public required Guid SagaStepAttemptId { get; init; }

    /// <summary>
    /// SAGA type name
    /// </summary>
    public required string SagaType { get; init; }

    /// <summary>
    /// Step being executed
    /// </summary>
    public required string CurrentStep { get; init; }

    /// <summary>
    /// Multi-tenant identifier
    /// </summary>
    public required Guid TenantId { get; init; }

    /// <summary>
    /// Trace of the request that created the saga
    /// </summary>
    public RequestTraceModel? Tracing { get; init; }

    /// <summary>
    /// Attempts finished before this one
    /// </summary>
    public int Attempts { get; init; }

    /// <summary>
    /// Deserialized SAGA data
    /// </summary>
    public required object Payload { get; init; }
}
