using Microsoft.EntityFrameworkCore;

namespace Melnolio.Common.Infrastructure.DataBase.Extensions;

/// <summary>
/// PostgreSQL LISTEN/NOTIFY helpers for EF Core contexts
/// </summary>
public static class NotifyExtensions
{
    /// <summary>
    /// Sends NOTIFY on the channel through pg_notify. Inside a transaction it is delivered on commit
    /// </summary>
    public static Task ExecuteNotify(
        this DbContext dbContext,
        string channel,
        string payload = "",
        CancellationToken cancellationToken = default) =>
        dbContext.Database.ExecuteSqlAsync($"SELECT pg_notify({channel}, {payload})", cancellationToken);
}
