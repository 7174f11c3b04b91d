using Microsoft.EntityFrameworkCore;
using Melnolio.Common.Application.DataBase;

namespace Melnolio.Common.Infrastructure.DataBase;

/// <summary>
/// Base of the back end's EF Core contexts. Repositories and registrations are constrained to it
/// </summary>
public abstract class BaseDbContext<TDbContext>(DbContextOptions<TDbContext> options) : DbContext(options), IBaseDbContext
    where TDbContext : DbContext;
