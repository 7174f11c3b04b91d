using Microsoft.EntityFrameworkCore;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql;

public static class ModelBuilderExtensions
{
	/// <summary>
	/// Adds the saga outbox, step progress, step history and error inbox mappings to the model of whichever
	/// context calls it.
	/// </summary>
	public static void ApplySagaEntityConfigurations(this ModelBuilder modelBuilder)
	{
		modelBuilder.ApplyConfiguration(new Configurations.SagaOutboxEntityConfiguration());
		modelBuilder.ApplyConfiguration(new Configurations.SagaStepProgressEntityConfiguration());
		modelBuilder.ApplyConfiguration(new Configurations.SagaStepHistoryEntityConfiguration());
		modelBuilder.Entity<Entities.SagaErrorInboxEntity>();
	}
}
