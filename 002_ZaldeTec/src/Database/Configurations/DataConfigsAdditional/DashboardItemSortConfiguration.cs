/*
 * Links each DashboardItemSort to the dashboard item field it targets.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional;

namespace ZaldeTec.Database.Configurations.DataConfigsAdditional;

internal sealed class DashboardItemSortConfiguration : IEntityTypeConfiguration<DashboardItemSort>
{
    public void Configure(EntityTypeBuilder<DashboardItemSort> builder)
    {
        // Deleting the target field also deletes its sort rows. WithMany() with no argument means
        // the field has no collection leading back to its sorts.
        builder.HasOne<DashboardItemField>(x => x.TargetField)
            .WithMany()
            .HasForeignKey(x => x.TargetFieldId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
