/*
 * Bridges the generic PostgreSQL notification listener to the saga handler. Notifications on
 * saga_pending are forwarded, with the channel compared case-insensitively, and every other
 * channel completes at once without work.
 */
using Microsoft.Extensions.Logging;
using Melnolio.Common.Infrastructure.DataBase.Notifications.Postgresql;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql;

internal sealed class SagaNotificationHandler(
	ISagaNotificationHandler sagaNotificationHandler,
	ILogger<SagaNotificationHandler> logger) : INotificationHandler
{
	private readonly ISagaNotificationHandler _sagaNotificationHandler = sagaNotificationHandler;
	private readonly ILogger<SagaNotificationHandler> _logger = logger;

	public Task HandleAsync(NotificationReceivedEventArgs args, CancellationToken cancellationToken)
	{
		_logger.LogTrace("HandleAsync channel={Channel}", args.Channel);

		// This name must match the channel the configurator subscribes to and
		// NotifySagaPendingService sends on.
		if (string.Equals(args.Channel, "saga_pending", StringComparison.OrdinalIgnoreCase))
		{
			return _sagaNotificationHandler.OnSagaPending(cancellationToken);
		}

		return Task.CompletedTask;
	}
}
