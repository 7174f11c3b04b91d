using Microsoft.EntityFrameworkCore;
using Melnolio.Common.Application.DataBase;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql;

/// <summary>
/// Basic database interface for SAGA with typed schema
/// </summary>
public interface ISagaDbContext : IBaseDbContext
{
    /// <summary>
    /// All SAGA instances (Transactional Outbox)
    /// </summary>
    public DbSet<SagaOutboxEntity> SagaOutboxEntity { get; }

    /// <summary>
    /// Progress for executing steps SAGA
    /// </summary>
    public DbSet<SagaStepProgressEntity> SagaStepProgressEntity { get; }

    /// <summary>
    /// History of executing steps SAGA
    /// </summary>
    public DbSet<SagaStepHistoryEntity> SagaStepHistoryEntity { get; }
}
