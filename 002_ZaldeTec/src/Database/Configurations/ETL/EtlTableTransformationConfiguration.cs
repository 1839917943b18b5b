/*
 * Maps the EtlTableTransformation hierarchy table-per-concrete-type, so there is no shared base
 * table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Database.Configurations.ETL;

internal sealed class EtlTableTransformationConfiguration : IEntityTypeConfiguration<EtlTableTransformation>
{
    /// <summary>
    /// Loading the base type reads every concrete table and combines the results.
    /// </summary>
    public void Configure(EntityTypeBuilder<EtlTableTransformation> builder)
        => builder.UseTpcMappingStrategy();
}
