/*
 * Subscribes the saga notification handler to the saga_pending channel on a listen connection, but
 * only while EnableNotifications is on. The setting is read on each Configure call, so a
 * connection configured while it is off gets no saga_pending subscription.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Melnolio.Common.Infrastructure.DataBase.Notifications.Postgresql;
using Melnolio.Common.Infrastructure.Sagas.Settings;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql;

internal sealed class SagaNotificationSubscriptionConfigurator(
	SagaNotificationHandler sagaNotificationHandler,
	IOptionsMonitor<SagaWorkerSettings> settings,
	ILogger<SagaNotificationSubscriptionConfigurator> logger) : IConfigureNotificationSubscriptions
{
	/// <summary>
	/// Held as the interface type that SubscribeAsync receives.
	/// </summary>
	private readonly INotificationHandler _sagaNotificationHandler = sagaNotificationHandler;
	private readonly IOptionsMonitor<SagaWorkerSettings> _settings = settings;
	private readonly ILogger<SagaNotificationSubscriptionConfigurator> _logger = logger;

	public async Task Configure(INpgsqlListenNotifyConnection connection, CancellationToken cancellationToken = default)
	{
		if (!_settings.CurrentValue.EnableNotifications)
		{
			_logger.LogTrace("Saga notifications disabled, skipping saga_pending subscription");
			return;
		}

		_logger.LogTrace("Subscribing to saga_pending channel");
		await connection.SubscribeAsync("saga_pending", _sagaNotificationHandler, cancellationToken);
	}
}
