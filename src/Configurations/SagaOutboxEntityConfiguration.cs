/*
 * Maps the saga outbox row to its table, giving it a key on Id, required and length-capped text
 * columns, an index for polling by due time and a per-type idempotency constraint.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Configurations;

internal sealed class SagaOutboxEntityConfiguration : IEntityTypeConfiguration<SagaOutboxEntity>
{
    public void Configure(EntityTypeBuilder<SagaOutboxEntity> builder)
    {
        builder.HasKey(e => e.Id);

        // The 128, 512, 2048 and 4096 limits here match the MaxLength attributes on the entity, so
        // change both together.
        builder.Property(e => e.SagaType)
            .IsRequired()
            .HasMaxLength(128);

        builder.Property(e => e.CurrentStep)
            .IsRequired()
            .HasMaxLength(128);

        builder.Property(e => e.Payload)
            .IsRequired();

        builder.Property(e => e.PayloadTypeName)
            .IsRequired()
            .HasMaxLength(512);

        builder.Property(e => e.LockedBy)
            .HasMaxLength(128);

        builder.Property(e => e.ErrorMessage)
            .HasMaxLength(2048);

        builder.Property(e => e.ErrorMetadata)
            .HasMaxLength(4096);

        // Required, and with the unique index below: a second saga of the same SagaType with the
        // same key is refused by the database, while the same key under another SagaType is
        // allowed.
        builder.Property(e => e.IdempotencyKey)
            .IsRequired();

        // Индекс для выборки воркером — только по NextExecutionAt
        builder.HasIndex(e => e.NextExecutionAt);

        // Уникальный индекс идемпотентности в пределах SagaType
        builder.HasIndex(e => new { e.SagaType, e.IdempotencyKey })
            .IsUnique();
    }
}
