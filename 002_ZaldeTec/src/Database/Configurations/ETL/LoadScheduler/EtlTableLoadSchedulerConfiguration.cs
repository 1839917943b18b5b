/*
 * Maps the EtlTableLoadScheduler hierarchy table-per-concrete-type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.ETL.LoadScheduler;

namespace ZaldeTec.Database.Configurations.ETL.LoadScheduler;

internal sealed class EtlTableLoadSchedulerConfiguration : IEntityTypeConfiguration<EtlTableLoadScheduler>
{
    /// <summary>
    /// Each concrete scheduler type is stored in its own table with all of its columns.
    /// </summary>
    public void Configure(EntityTypeBuilder<EtlTableLoadScheduler> builder)
        => builder.UseTpcMappingStrategy();
}
