namespace Melnolio.Common.Infrastructure.Sagas.Models;

/// <summary>
/// Outcome of a compensation
/// </summary>
public sealed class CompensationResult
{
    /// <summary>
    /// Success, Retry or Fail
    /// </summary>
    public required CompensationExecutionResult ExecutionResult { get; init; }

    /// <summary>
    /// Error of a retry or a failure
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Error metadata. Doesn't affect SAGA execution logic
    /// </summary>
    public Dictionary<string, object>? ErrorMetadata { get; init; }

    /// <summary>
    /// Time of the retry; null takes the backoff
    /// </summary>
    public DateTimeOffset? NextRetryAt { get; init; }
}

/// <summary>
/// Result kinds of a compensation
/// </summary>
public enum CompensationExecutionResult
{
    /// <summary>
    /// The compensation is done
    /// </summary>
    Success,

    /// <summary>
    /// The compensation is tried again later
    /// </summary>
    Retry,

    /// <summary>
    /// The compensation failed: the saga is dead-lettered
    /// </summary>
    Fail
}
