using System.ComponentModel.DataAnnotations;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

/// <summary>
/// One row per recorded saga failure: a step that failed or a compensation that failed.
/// </summary>
public sealed class SagaErrorInboxEntity
{
    /// <summary>
    /// Record id
    /// </summary>
    [Key]
    public Guid Id { get; init; }

    /// <summary>
    /// SAGA instance id
    /// </summary>
    public required Guid SagaId { get; init; }

    /// <summary>
    /// Multi-tenant identifier
    /// </summary>
    public required Guid TenantId { get; init; }

    /// <summary>
    /// Error text
    /// </summary>
    public required string ErrorMessage { get; init; }

    /// <summary>
    /// Error metadata as JSON
    /// </summary>
    public string? ErrorMetadata { get; init; }
}
