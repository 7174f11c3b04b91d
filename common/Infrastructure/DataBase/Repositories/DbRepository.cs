using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Melnolio.Common.Domain.DataBase.Repositories;

namespace Melnolio.Common.Infrastructure.DataBase.Repositories;

/// <summary>
/// EF Core repository over one entity set. Reads are not tracked; writes are saved at once, since
/// callers have no unit of work
/// </summary>
public abstract class DbRepository<TDbContext, TKey, TEntity>(TDbContext dbContext) : IDbRepository<TKey, TEntity>
    where TDbContext : BaseDbContext<TDbContext>
    where TEntity : class
{
    // The public SetProperty(property, valueExpression) of EF Core's setter builder
    private static readonly MethodInfo SetPropertyWithValueExpression = typeof(UpdateSettersBuilder<TEntity>)
        .GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
        .Single(method => method.Name == nameof(UpdateSettersBuilder<TEntity>.SetProperty)
            && method.GetParameters()[1].ParameterType.IsGenericType
            && method.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>));

    /// <summary>
    /// Context of the repository
    /// </summary>
    protected TDbContext DbContext { get; } = dbContext;

    /// <summary>
    /// Entity set of the repository
    /// </summary>
    protected DbSet<TEntity> DbSet => DbContext.Set<TEntity>();

    /// <summary>
    /// Runs the query over the set and returns its rows
    /// </summary>
    protected async Task<IReadOnlyCollection<TEntity>> Search(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> query,
        CancellationToken cancellationToken) =>
        await query(DbSet.AsNoTracking()).ToArrayAsync(cancellationToken);

    /// <summary>
    /// Filters, then orders the set and returns its rows
    /// </summary>
    protected Task<IReadOnlyCollection<TEntity>> Search(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> filter,
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> order,
        CancellationToken cancellationToken) =>
        Search(q => order(filter(q)), cancellationToken);

    /// <summary>
    /// First row matching the predicate, or null
    /// </summary>
    protected Task<TEntity?> FindBy(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken) =>
        DbSet.AsNoTracking().FirstOrDefaultAsync(predicate, cancellationToken);

    /// <summary>
    /// Row with the key, or null
    /// </summary>
    protected ValueTask<TEntity?> GetById(TKey id, CancellationToken cancellationToken) =>
        DbSet.FindAsync([id], cancellationToken);

    /// <inheritdoc />
    public async Task Add(TEntity entity, CancellationToken cancellationToken)
    {
        DbSet.Add(entity);
        await DbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Updates the rows matching the predicate in one statement; true when a row changed
    /// </summary>
    protected async Task<bool> Update(
        Expression<Func<TEntity, bool>> predicate,
        Action<UpdateSettersBuilder<TEntity>> setPropertyCalls,
        CancellationToken cancellationToken) =>
        await DbSet.Where(predicate).ExecuteUpdateAsync(setPropertyCalls, cancellationToken) > 0;

    /// <inheritdoc />
    public Task<int> Update(
        Expression<Func<TEntity, bool>> predicate,
        IReadOnlyCollection<Expression<Func<TEntity, TEntity>>> setters,
        CancellationToken cancellationToken) =>
        DbSet.Where(predicate).ExecuteUpdateAsync(
            builder =>
            {
                foreach (var setter in setters)
                {
                    // entity => entity.SetProperty(e => e.Property, value): the value becomes a
                    // lambda over the same row, so it may read the stored columns
                    var call = (MethodCallExpression)setter.Body;
                    var property = (LambdaExpression)call.Arguments[1];
                    SetPropertyWithValueExpression.MakeGenericMethod(property.ReturnType).Invoke(
                        builder,
                        [property, Expression.Lambda(property.Type, call.Arguments[2], setter.Parameters)]);
                }
            },
            cancellationToken);

    /// <summary>
    /// Writes only the named properties of the entity
    /// </summary>
    protected async Task PartialUpdate(
        TEntity entity,
        Expression<Func<TEntity, object?>> property,
        Expression<Func<TEntity, object?>> otherProperty,
        CancellationToken cancellationToken = default)
    {
        var entry = DbContext.Entry(entity);
        if (entry.State == EntityState.Detached)
        {
            DbSet.Attach(entity);
        }

        entry.Property(MemberName(property)).IsModified = true;
        entry.Property(MemberName(otherProperty)).IsModified = true;
        await DbContext.SaveChangesAsync(cancellationToken);
    }

    private static string MemberName(LambdaExpression property) =>
        ((MemberExpression)(property.Body is UnaryExpression unary ? unary.Operand : property.Body)).Member.Name;
}
