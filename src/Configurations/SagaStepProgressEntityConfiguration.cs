/*
 * Maps the per-step progress row, links it to its saga's outbox row and allows one row per step
 * name within a saga.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Configurations;

internal sealed class SagaStepProgressEntityConfiguration : IEntityTypeConfiguration<SagaStepProgressEntity>
{
    public void Configure(EntityTypeBuilder<SagaStepProgressEntity> builder)
    {
        builder.HasKey(e => e.Id);

        builder.Property(e => e.StepName)
            .HasMaxLength(128);

        builder.Property(e => e.LastErrorMessage)
            .HasMaxLength(2048);

        builder.Property(e => e.LastErrorMetadata)
            .HasMaxLength(4096);

        // Deleting an outbox row deletes its progress rows, and their history rows go with them
        // through the history mapping.
        builder.HasOne<SagaOutboxEntity>()
            .WithMany()
            .HasForeignKey(e => e.SagaId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(e => e.SagaId);
        builder.HasIndex(e => e.TenantId);
        // A second row for the same saga and step name is refused by the database instead of being
        // stored as a duplicate.
        builder.HasIndex(e => new { e.SagaId, e.StepName })
            .IsUnique();
    }
}
