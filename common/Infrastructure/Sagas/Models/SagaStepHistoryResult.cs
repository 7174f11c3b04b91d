namespace Melnolio.Common.Infrastructure.Sagas.Models;

/// <summary>
/// Result of one attempt, stored in the step history
/// </summary>
public enum SagaStepHistoryResult
{
    /// <summary>
    /// The attempt succeeded
    /// </summary>
    Success,

    /// <summary>
    /// The attempt asked for a retry
    /// </summary>
    Retry,

    /// <summary>
    /// The attempt failed
    /// </summary>
    Failed,

    /// <summary>
    /// The step outlived its deadline
    /// </summary>
    Timeout,

    /// <summary>
    /// The attempt threw an exception
    /// </summary>
    Error
}
