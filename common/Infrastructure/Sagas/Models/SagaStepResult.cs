namespace Melnolio.Common.Infrastructure.Sagas.Models;

/// <summary>
/// Outcome of a forward step
/// </summary>
public sealed class SagaStepResult
{
    /// <summary>
    /// Success, Retry or Fail
    /// </summary>
    public required SagaStepExecutionResult ExecutionResult { get; init; }

    /// <summary>
    /// Step to run next on success; null completes the saga
    /// </summary>
    public string? NextStep { get; init; }

    /// <summary>
    /// Payload stored for the next step or the retry; null keeps the stored one
    /// </summary>
    public object? UpdatedPayload { get; init; }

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
/// Result kinds of a forward step
/// </summary>
public enum SagaStepExecutionResult
{
    /// <summary>
    /// The step is done
    /// </summary>
    Success,

    /// <summary>
    /// The step is tried again later
    /// </summary>
    Retry,

    /// <summary>
    /// The step failed: the saga compensates
    /// </summary>
    Fail
}
