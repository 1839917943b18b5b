/*
 * Gives DataSetLoadScheduler a foreign key to DataSetField through IncrementalFieldId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL.LoadScheduler;

namespace ZaldeTec.Database.Configurations.ETL.LoadScheduler;

internal sealed class DataSetLoadSchedulerConfiguration : IEntityTypeConfiguration<DataSetLoadScheduler>
{
    public void Configure(EntityTypeBuilder<DataSetLoadScheduler> builder)
    {
        // Neither side has a navigation, so this only creates the constraint. EF picks the delete
        // behavior by whether IncrementalFieldId is nullable.
        builder.HasOne<DataSetField>()
            .WithMany()
            .HasForeignKey(x => x.IncrementalFieldId);
    }
}
