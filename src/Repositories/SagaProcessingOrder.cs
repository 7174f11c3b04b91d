/*
 * Sorts outbox rows by their due time, using CreatedAt when NextExecutionAt is null, with Id
 * breaking ties so the order is stable.
 */
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Repositories;

internal static class SagaProcessingOrder
{
    public static IOrderedQueryable<SagaOutboxEntity> ApplyProcessingOrder(
        this IQueryable<SagaOutboxEntity> query) =>
        query
            .OrderBy(saga => saga.NextExecutionAt ?? saga.CreatedAt)
            .ThenBy(saga => saga.Id);
}
