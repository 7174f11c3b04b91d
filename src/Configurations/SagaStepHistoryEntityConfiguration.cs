/*
 * Maps the per-attempt step history rows, ties each one to its step progress row so history goes
 * away with it, and indexes the columns that history is looked up by.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Configurations;

internal sealed class SagaStepHistoryEntityConfiguration : IEntityTypeConfiguration<SagaStepHistoryEntity>
{
    public void Configure(EntityTypeBuilder<SagaStepHistoryEntity> builder)
    {
        builder.HasKey(e => e.Id);

        builder.Property(e => e.StepName)
            .HasMaxLength(128);

        builder.Property(e => e.ErrorMessage)
            .HasMaxLength(2048);

        builder.Property(e => e.ErrorMetadata)
            .HasMaxLength(4096);

        builder.Property(e => e.NodeId)
            .HasMaxLength(128);

        // Neither side has a navigation property, and deleting a progress row deletes its history
        // rows with it.
        builder.HasOne<SagaStepProgressEntity>()
            .WithMany()
            .HasForeignKey(e => e.SagaStepProgressId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(e => e.SagaStepProgressId);
        builder.HasIndex(e => e.SagaId);
        // Serves lookups of one attempt of one step within a saga; it is not unique, so repeated
        // rows for the same attempt number are allowed.
        builder.HasIndex(e => new { e.SagaId, e.StepName, e.AttemptNumber });
        builder.HasIndex(e => e.TenantId);
    }
}
