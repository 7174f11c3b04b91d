/*
 * Raises a notification on the saga_pending channel through the injected DbContext, which is the
 * channel the subscription configurator listens on and the notification handler routes.
 */
using Microsoft.EntityFrameworkCore;
using Melnolio.Common.Infrastructure.DataBase.Extensions;
using Melnolio.Common.Infrastructure.Sagas.Interfaces;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql;

internal sealed class NotifySagaPendingService<TDbContext>(TDbContext dbContext) : INotifySagaPendingService
	where TDbContext : DbContext
{
	private readonly TDbContext _dbContext = dbContext;

	public Task NotifySagaPending(CancellationToken cancellationToken = default) =>
		_dbContext.ExecuteNotify("saga_pending", cancellationToken: cancellationToken);
}
