/*
 * Maps the EtlTableParameter hierarchy table-per-concrete-type: each concrete type gets its own
 * table holding all of its columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Database.Configurations.ETL;

internal sealed class EtlTableParameterConfiguration : IEntityTypeConfiguration<EtlTableParameter>
{
    public void Configure(EntityTypeBuilder<EtlTableParameter> builder)
        => builder.UseTpcMappingStrategy();
}
