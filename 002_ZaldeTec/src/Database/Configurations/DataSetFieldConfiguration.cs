/*
 * Links each DataSetField to its DataSet through EtlTableId, named explicitly because it doesn't
 * follow EF's DataSetId foreign-key convention.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations;

internal sealed class DataSetFieldConfiguration : IEntityTypeConfiguration<DataSetField>
{
    public void Configure(EntityTypeBuilder<DataSetField> builder)
    {
        builder.HasOne(x => x.DataSet)
            .WithMany(x => x.Fields)
            .HasForeignKey(x => x.EtlTableId);
    }
}
