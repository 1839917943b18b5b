/*
 * Sets database defaults and non-negative checks for two integer columns of container view
 * settings, SelectedTabIndex and SortOrder.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;

namespace ZaldeTec.Database.Configurations.DataConfigsAdditional.ViewSettings;

internal sealed class DashboardItemContainerViewSettingsConfiguration : IEntityTypeConfiguration<DashboardItemContainerViewSettings>
{
    public void Configure(EntityTypeBuilder<DashboardItemContainerViewSettings> builder)
    {
        // On insert, EF leaves out a property that still holds its CLR default, and the database
        // then fills in 0, so both paths store 0.
        builder
            .Property(x => x.SelectedTabIndex)
            .HasDefaultValue(0);

        builder
            .Property(x => x.SortOrder)
            .HasDefaultValue(0);

        // Both defaults pass their checks. Writing -1 to either column makes the database reject
        // the row.
        builder
            .ToTable(x =>
            {
                x.HasCheckConstraint("CHK_DashboardItemContainerViewSettings_MinSelectedTabIndex", "\"SelectedTabIndex\" >= 0");
                x.HasCheckConstraint("CHK_DashboardItemContainerViewSettings_MinSortOrder", "\"SortOrder\" >= 0");
            });
    }
}
