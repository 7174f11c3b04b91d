namespace Melnolio.Common.Infrastructure.Sagas.Models;

/// <summary>
/// State of a step progress row
/// </summary>
public enum SagaStepProgressStatus
{
    /// <summary>
    /// The step waits for its first or next attempt
    /// </summary>
    Pending,

    /// <summary>
    /// The step is done
    /// </summary>
    Completed,

    /// <summary>
    /// The step failed
    /// </summary>
    Failed
}
