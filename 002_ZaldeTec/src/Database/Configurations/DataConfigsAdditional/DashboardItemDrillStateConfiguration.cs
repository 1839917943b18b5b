/*
 * Limits DashboardItemDrillState rows through a unique index.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.DataConfigsAdditional;

namespace ZaldeTec.Database.Configurations.DataConfigsAdditional;

internal sealed class DashboardItemDrillStateConfiguration : IEntityTypeConfiguration<DashboardItemDrillState>
{
    public void Configure(EntityTypeBuilder<DashboardItemDrillState> builder)
    {
        // A field may have at most one drill state row per dashboard item, so inserting a second
        // row for the same field and item fails.
        builder
            .HasIndex(e => new { e.DashboardItemFieldId, e.DashboardItemId })
            .IsUnique();
    }
}
