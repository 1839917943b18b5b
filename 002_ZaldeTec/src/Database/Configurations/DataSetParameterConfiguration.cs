/*
 * Links each DataSetParameter to its DataSet through EtlTableId, named explicitly because it
 * doesn't follow EF's DataSetId foreign-key convention.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations;

internal sealed class DataSetParameterConfiguration : IEntityTypeConfiguration<DataSetParameter>
{
    public void Configure(EntityTypeBuilder<DataSetParameter> builder)
    {
        builder.HasOne(x => x.DataSet)
            .WithMany(x => x.Parameters)
            .HasForeignKey(x => x.EtlTableId);
    }
}
