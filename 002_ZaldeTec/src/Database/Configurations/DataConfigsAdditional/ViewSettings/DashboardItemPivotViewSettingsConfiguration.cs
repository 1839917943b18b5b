/*
 * Declares the pivot view settings columns and their database defaults for the layout flag, the
 * drill levels and Index.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;

namespace ZaldeTec.Database.Configurations.DataConfigsAdditional.ViewSettings;

internal sealed class DashboardItemPivotViewSettingsConfiguration : IEntityTypeConfiguration<DashboardItemPivotViewSettings>
{
    public void Configure(EntityTypeBuilder<DashboardItemPivotViewSettings> builder)
    {
        // OpenColumns and OpenRows are only named here. They keep their mapping by convention,
        // with no default or other setting.
        builder.Property(x => x.OpenColumns);

        builder.Property(x => x.OpenRows);

        // MeasuresInRows defaults to false. Both drill level limits below default to 0.
        builder.Property(x => x.MeasuresInRows)
            .HasDefaultValue(false);

        builder.Property(x => x.MaxDrillLevelColumns)
            .HasDefaultValue(0);

        builder.Property(x => x.MaxDrillLevelRows)
            .HasDefaultValue(0);

        // Index defaults to -1, unlike the other integer columns here, which default to 0.
        builder.Property(x => x.Index)
               .HasDefaultValue(-1);
    }
}
