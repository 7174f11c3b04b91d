namespace Melnolio.Common.Infrastructure.Sagas.Interfaces;

/// <summary>
/// Tells the workers that a saga waits for execution
/// </summary>
public interface INotifySagaPendingService
{
    /// <summary>
    /// Sends the saga_pending notification
    /// </summary>
    Task NotifySagaPending(CancellationToken cancellationToken = default);
}
