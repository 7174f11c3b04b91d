namespace Melnolio.Common.Primitives.Entity;

/// <summary>
/// Entity stored in the database
/// </summary>
public interface IEntity;

/// <summary>
/// Entity with a row version
/// </summary>
public interface IVersionedEntity;

/// <summary>
/// Entity guarded by optimistic locking
/// </summary>
public interface IOptimisticBlockedEntity;

/// <summary>
/// Entity that is soft-deleted
/// </summary>
public interface ISoftDeleteEntity;

/// <summary>
/// Entity with a status of type <typeparamref name="TStatus"/>
/// </summary>
public interface IEntityWithStatus<TStatus>;

/// <summary>
/// Entity with a key of type <typeparamref name="TKey"/>
/// </summary>
public interface IAbstractEntity<TKey>;
