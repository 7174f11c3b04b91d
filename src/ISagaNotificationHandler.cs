namespace Melnolio.Common.Infrastructure.Sagas.Postgresql;

/// <summary>
/// Handler for NOTIFY 'saga_pending'. Placed INSIDE so that the SAGA module doesn't know about the transport
/// </summary>
public interface ISagaNotificationHandler
{
    /// <summary>
    /// Called when NOTIFY 'saga_pending' arrives
    /// </summary>
    Task OnSagaPending(CancellationToken cancellationToken = default);
}
