namespace Melnolio.Common.Infrastructure.Sagas.Postgresql;

/// <summary>
/// Trigger for SAGA layer. Allows waking up immediately when a new event arrives
/// </summary>
public interface ISagaProcessingTrigger : ISagaNotificationHandler
{
    /// <summary>
    /// Waits for the next trigger or timeout. Returns true, if waked up on trigger — false, if timeout exceeded
    /// </summary>
    Task<bool> WaitForTrigger(TimeSpan timeout, CancellationToken cancellationToken = default);
}
