namespace Melnolio.Common.Primitives.Entity.Tenant;

/// <summary>
/// Entity that belongs to a tenant
/// </summary>
public interface ITenantedEntity;
