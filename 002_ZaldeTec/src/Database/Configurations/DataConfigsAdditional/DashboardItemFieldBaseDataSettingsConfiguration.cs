using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;

namespace ZaldeTec.Database.Configurations.DataConfigsAdditional;

internal sealed class DashboardItemFieldBaseDataSettingsConfiguration : IEntityTypeConfiguration<DashboardItemFieldBaseDataSettings>
{
    /// <summary>
    /// A table per type (Add_KpiDataSettings, Add_PivotDataSettings, Add_HeatMapDataSettings): the
    /// base table holds the common columns, each kind its own table named as its DbSet.
    /// </summary>
    public void Configure(EntityTypeBuilder<DashboardItemFieldBaseDataSettings> builder)
        => builder.UseTptMappingStrategy();
}
