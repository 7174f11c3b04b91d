using System.Linq.Expressions;

namespace Melnolio.Common.Domain.DataBase.Repositories;

/// <summary>
/// Writes of a repository over entities of type <typeparamref name="TEntity"/> keyed by <typeparamref name="TKey"/>
/// </summary>
public interface IDbRepository<TKey, TEntity>
    where TEntity : class
{
    /// <summary>
    /// Adds the entity and saves it at once
    /// </summary>
    Task Add(TEntity entity, CancellationToken cancellationToken);

    /// <summary>
    /// Updates every row matching the predicate in one statement. Each setter is written as
    /// <c>entity => entity.SetProperty(e => e.Property, value)</c>, where the value may read the row's own columns.
    /// Returns the count of rows changed
    /// </summary>
    Task<int> Update(
        Expression<Func<TEntity, bool>> predicate,
        IReadOnlyCollection<Expression<Func<TEntity, TEntity>>> setters,
        CancellationToken cancellationToken);
}
