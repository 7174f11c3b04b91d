using System.ComponentModel.DataAnnotations;
using Melnolio.Common.Primitives.Entity;
using Melnolio.Common.Primitives.Entity.Tenant;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

/// <summary>
/// One row per saga instance. It holds the serialized state, the scheduling fields a worker polls
/// on, and the lock fields that decide which node may run it.
/// </summary>
public sealed class SagaOutboxEntity : IEntity, ITenantedEntity, IVersionedEntity, IOptimisticBlockedEntity, ISoftDeleteEntity, IEntityWithStatus<SagaStatus>
{
    /// <summary>
    /// SAGA instance id
    /// </summary>
    [Key]
    public required Guid Id { get; init; }

    /// <summary>
    /// SAGA type name. Used during deserialization for polymorphic resolution (e.g. typed forgotten event payload)
    /// </summary>
    [Required]
    [MaxLength(128)]
    public required string SagaType { get; init; }

    /// <summary>
    /// Current step name (for observability)
    /// </summary>
    [Required]
    [MaxLength(128)]
    public required string CurrentStep { get; set; }

    /// <summary>
    /// SAGA status
    /// </summary>
    [Required]
    public SagaStatus Status { get; set; }

    /// <summary>
    /// Date of SAGA start
    /// </summary>
    [Required]
    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// Date of last modification
    /// </summary>
    public DateTimeOffset? UpdatedAt { get; set; }

    /// <summary>
    /// Serialized SAGA data
    /// </summary>
    [Required]
    [MaxLength(10 * 1024 * 1024)]
    public required byte[] Payload { get; set; }

    /// <summary>
    /// Full assembly-qualified type name of the SAGA model for deserialization
    /// </summary>
    [Required]
    [MaxLength(512)]
    public required string PayloadTypeName { get; init; }

    /// <summary>
    /// Date/time of next step execution (null if completed/failed)
    /// </summary>
    public DateTimeOffset? NextExecutionAt { get; set; }

    /// <summary>
    /// Number of attempts for current step
    /// </summary>
    public int Attempts { get; set; }

    /// <summary>
    /// Node ID that is currently processing SAGA (for locking)
    /// </summary>
    [MaxLength(128)]
    public string? LockedBy { get; set; }

    /// <summary>
    /// Date/time of last node lock update
    /// </summary>
    public DateTimeOffset? LockedAt { get; set; }

    /// <summary>
    /// SAGA lifetime. null — unlimited. When reached, SAGA transitions to Failed without compensation
    /// </summary>
    public DateTimeOffset? Ttl { get; set; }

    /// <summary>
    /// Step timeout. When reached, CurrentStep is moved to TimedOut, SAGA passes to Compensating
    /// </summary>
    public DateTimeOffset? StepTimeoutAt { get; set; }

    /// <summary>
    /// Date/time of current step start (used to calculate StepTimeoutAt at step launch)
    /// </summary>
    public DateTimeOffset? StepStartedAt { get; set; }

    /// <summary>
    /// Multi-tenant identifier
    /// </summary>
    [Required]
    public required Guid TenantId { get; init; }

    /// <summary>
    /// Date/time of SAGA soft-delete
    /// </summary>
    public DateTimeOffset? DeletedAt { get; set; }

    /// <summary>
    /// MSSQL/Postgres row version
    /// </summary>
    public uint RowVersion { get; set; }

    /// <summary>
    /// Optimistic lock version
    /// </summary>
    public long Version { get; set; }

    /// <summary>
    /// Information about the SAGA creation request
    /// </summary>
    public Primitives.Traces.RequestTraceModel Tracing { get; init; }

    /// <summary>
    /// Last SAGA step execution error
    /// </summary>
    [MaxLength(2048)]
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Error metadata. Doesn't affect SAGA execution logic
    /// </summary>
    [MaxLength(4096)]
    public string? ErrorMetadata { get; set; }

    /// <summary>
    /// Idempotency key
    /// </summary>
    public required Guid IdempotencyKey { get; init; }
}
