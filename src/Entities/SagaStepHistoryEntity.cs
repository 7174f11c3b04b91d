using System.ComponentModel.DataAnnotations;
using Melnolio.Common.Infrastructure.Sagas.Models;
using Melnolio.Common.Primitives.Entity;
using Melnolio.Common.Primitives.Entity.Tenant;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

/// <summary>
/// One row per execution attempt of a step, whether forward or compensating. It is linked to its
/// progress row and removed together with it.
/// </summary>
public sealed class SagaStepHistoryEntity : IEntity, ITenantedEntity
{
    /// <summary>
    /// Step execution id
    /// </summary>
    [Key]
    public required Guid Id { get; init; }

    /// <summary>
    /// Related row SagaStepProgress id
    /// </summary>
    [Required]
    public required Guid SagaStepProgressId { get; init; }

    /// <summary>
    /// SAGA instance id (redundant for convenient request)
    /// </summary>
    [Required]
    public required Guid SagaId { get; init; }

    /// <summary>
    /// Multi-tenant identifier
    /// </summary>
    public required Guid TenantId { get; init; }

    /// <summary>
    /// Name of executed step
    /// </summary>
    [Required]
    [MaxLength(128)]
    public required string StepName { get; init; }

    /// <summary>
    /// Attempt number for this step
    /// </summary>
    public int AttemptNumber { get; init; }

    /// <summary>
    /// true — execution called compensation. false — regular step
    /// </summary>
    public bool IsCompensation { get; init; }

    /// <summary>
    /// Execution start date/time
    /// </summary>
    [Required]
    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>
    /// Execution completion date/time (null — still executing)
    /// </summary>
    public DateTimeOffset? CompletedAt { get; set; }

    /// <summary>
    /// Result of step execution
    /// </summary>
    [Required]
    public required SagaStepHistoryResult Result { get; set; }

    /// <summary>
    /// Step execution error
    /// </summary>
    [MaxLength(2048)]
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Error metadata. Doesn't affect SAGA execution logic
    /// </summary>
    [MaxLength(4096)]
    public string? ErrorMetadata { get; set; }

    /// <summary>
    /// Step execution duration in milliseconds
    /// </summary>
    public long? DurationMs { get; set; }

    /// <summary>
    /// Id of service that executed the step
    /// </summary>
    [MaxLength(128)]
    public string? NodeId { get; set; }

    /// <summary>
    /// Creation date. Immutable
    /// </summary>
    [Required]
    public required DateTimeOffset CreatedAt { get; init; }
}
