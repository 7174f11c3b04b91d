using Microsoft.Extensions.DependencyInjection;

namespace Melnolio.Common.Infrastructure.DataBase;

/// <summary>
/// Registration of repositories
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers <typeparamref name="TImplementation"/>, a repository of <typeparamref name="TEntity"/> over
    /// <typeparamref name="TDbContext"/>, as scoped <typeparamref name="TRepository"/>
    /// </summary>
    public static IServiceCollection AddDbRepository<TRepository, TImplementation, TDbContext, TEntity>(this IServiceCollection services)
        where TRepository : class
        where TImplementation : class, TRepository
        where TDbContext : BaseDbContext<TDbContext>
        where TEntity : class
    {
        services.AddScoped<TRepository, TImplementation>();
        return services;
    }
}
