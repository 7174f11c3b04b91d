namespace Melnolio.Common.Domain.DataBase.Repositories;

/// <summary>
/// Marks a property assignment in the setters of <see cref="IDbRepository{TKey, TEntity}.Update"/>
/// </summary>
public static class SetterExtensions
{
    /// <summary>
    /// Stands in setter expressions only: the repository turns it into the column assignment
    /// </summary>
    public static TEntity SetProperty<TEntity, TProperty>(this TEntity entity, Func<TEntity, TProperty> property, TProperty value) =>
        throw new InvalidOperationException("SetProperty only marks a setter expression and never runs");
}
