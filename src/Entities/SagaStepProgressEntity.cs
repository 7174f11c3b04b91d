using System.ComponentModel.DataAnnotations;
using Melnolio.Common.Infrastructure.Sagas.Models;
using Melnolio.Common.Primitives.Entity;
using Melnolio.Common.Primitives.Entity.Tenant;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

/// <summary>
/// Latest state of one step within a saga. History rows keep the individual attempts, while this
/// row is overwritten on each attempt.
/// </summary>
public sealed class SagaStepProgressEntity : IAbstractEntity<Guid>, ITenantedEntity
{
    /// <summary>
    /// Record id
    /// </summary>
    [Key]
    public required Guid Id { get; init; }

    /// <summary>
    /// SAGA instance id
    /// </summary>
    [Required]
    public required Guid SagaId { get; init; }

    /// <summary>
    /// Step name
    /// </summary>
    [Required]
    [MaxLength(128)]
    public required string StepName { get; set; }

    /// <summary>
    /// Date/time of latest attempt to start this step
    /// </summary>
    [Required]
    public required DateTimeOffset StepStartedAt { get; set; }

    /// <summary>
    /// Multi-tenant identifier
    /// </summary>
    public required Guid TenantId { get; init; }

    /// <summary>
    /// Record creation date. Immutable after creation
    /// </summary>
    [Required]
    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// Number of attempts to execute the step (incremented when transitioning to Pending)
    /// </summary>
    public int Attempts { get; set; }

    /// <summary>
    /// Date of last attempt. Used for retry backoff calculation
    /// </summary>
    public DateTimeOffset? LastAttemptAt { get; set; }

    /// <summary>
    /// Error text of last unsuccessful attempt. Overwritten at each unsuccessful retry
    /// </summary>
    [MaxLength(2048)]
    public string? LastErrorMessage { get; set; }

    /// <summary>
    /// Serialized error metadata as JSON. Contains stack trace, exception type, etc. Doesn't affect retry logic
    /// </summary>
    [MaxLength(4096)]
    public string? LastErrorMetadata { get; set; }

    /// <summary>
    /// Execution status for this SAGA step
    /// </summary>
    [Required]
    public SagaStepProgressStatus Status { get; set; }
}
