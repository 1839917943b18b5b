/*
 * Sets up the one-to-one link between data set meta information and its table meta information.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.MetaInformation;

namespace ZaldeTec.Database.Configurations.MetaInformation;

internal sealed class DataSetMetaInformationConfiguration : IEntityTypeConfiguration<DataSetMetaInformation>
{
    public void Configure(EntityTypeBuilder<DataSetMetaInformation> builder)
    {
        // The foreign key sits on DataSetTableMetaInformation, which makes it the dependent side.
        // A unique DataSetMetaInformationId keeps the pair one-to-one.
        builder
            .HasOne(d => d.DataSetTableMetaInformation)
            .WithOne(d => d.DataSetMetaInformation)
            .HasForeignKey<DataSetTableMetaInformation>(d => d.DataSetMetaInformationId);
    }
}
