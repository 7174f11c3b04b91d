namespace Melnolio.Common.Infrastructure.DataBase.Notifications.Postgresql;

/// <summary>
/// A NOTIFY received on a subscribed channel
/// </summary>
public sealed class NotificationReceivedEventArgs(string channel, string payload) : EventArgs
{
    /// <summary>
    /// Channel the notification came on
    /// </summary>
    public string Channel { get; } = channel;

    /// <summary>
    /// Payload of the notification, empty when none was sent
    /// </summary>
    public string Payload { get; } = payload;
}

/// <summary>
/// Handles the notifications of the channels it is subscribed to
/// </summary>
public interface INotificationHandler
{
    /// <summary>
    /// Called for each notification of a subscribed channel
    /// </summary>
    Task HandleAsync(NotificationReceivedEventArgs args, CancellationToken cancellationToken);
}

/// <summary>
/// The listening connection, as the subscription configurators see it
/// </summary>
public interface INpgsqlListenNotifyConnection
{
    /// <summary>
    /// Listens on the channel and hands its notifications to the handler
    /// </summary>
    Task SubscribeAsync(string channel, INotificationHandler handler, CancellationToken cancellationToken);
}

/// <summary>
/// Subscribes handlers when the listening connection starts
/// </summary>
public interface IConfigureNotificationSubscriptions
{
    /// <summary>
    /// Makes the subscriptions on the connection
    /// </summary>
    Task Configure(INpgsqlListenNotifyConnection connection, CancellationToken cancellationToken = default);
}
