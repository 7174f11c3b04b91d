using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Melnolio.Common.Infrastructure.DataBase.Notifications.Postgresql;

/// <summary>
/// Hosted PostgreSQL listener: holds one open connection from the host's data source, lets every
/// registered configurator subscribe at start, then hands each notification to the handlers of its channel
/// </summary>
public sealed class NpgsqlListenNotifyConnection(
    NpgsqlDataSource dataSource,
    IEnumerable<IConfigureNotificationSubscriptions> configurators,
    ILogger<NpgsqlListenNotifyConnection> logger) : BackgroundService, INpgsqlListenNotifyConnection
{
    private readonly Dictionary<string, List<INotificationHandler>> _handlers = [];
    private readonly Queue<NpgsqlNotificationEventArgs> _received = new();
    private NpgsqlConnection? _connection;

    /// <summary>
    /// Subscriptions are made before the host goes on, so no NOTIFY sent after start is missed
    /// </summary>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        _connection = await dataSource.OpenConnectionAsync(cancellationToken);
        // Raised while the connection reads, on the thread of the wait loop
        _connection.Notification += (_, args) => _received.Enqueue(args);

        foreach (var configurator in configurators)
        {
            await configurator.Configure(this, cancellationToken);
        }

        await base.StartAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task SubscribeAsync(string channel, INotificationHandler handler, CancellationToken cancellationToken)
    {
        if (!_handlers.TryGetValue(channel, out var handlers))
        {
            _handlers[channel] = handlers = [];
            // A channel is an identifier, not a value: it is quoted, as LISTEN takes no parameters
            await using var command = new NpgsqlCommand($"LISTEN \"{channel.Replace("\"", "\"\"")}\"", _connection);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        handlers.Add(handler);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await _connection!.WaitAsync(stoppingToken);

                while (_received.TryDequeue(out var notification))
                {
                    await Dispatch(notification, stoppingToken);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private async Task Dispatch(NpgsqlNotificationEventArgs notification, CancellationToken cancellationToken)
    {
        if (!_handlers.TryGetValue(notification.Channel, out var handlers))
        {
            return;
        }

        var args = new NotificationReceivedEventArgs(notification.Channel, notification.Payload);
        foreach (var handler in handlers)
        {
            try
            {
                await handler.HandleAsync(args, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Ошибка обработчика уведомления канала {Channel}", notification.Channel);
            }
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        if (_connection is not null)
        {
            await _connection.DisposeAsync();
        }
    }
}
