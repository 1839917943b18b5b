/*
 * Maps the link from a dashboard item dimension to a data set field: many dimensions may point at
 * one field, and the field has no navigation back to them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.Database.Configurations.DataConfigs;

internal sealed class DashboardItemDimensionConfiguration : IEntityTypeConfiguration<DashboardItemDimension>
{
    /// <summary>
    /// SetNull keeps the dimension row and empties DataSetFieldId, so DataSetFieldId has to accept
    /// null.
    /// </summary>
    public void Configure(EntityTypeBuilder<DashboardItemDimension> builder)
    {
        // Deleting a data set field clears the reference (EtlTableFieldToTPH).
        builder.HasOne(x => x.DataSetField)
            .WithMany()
            .HasForeignKey(x => x.DataSetFieldId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
