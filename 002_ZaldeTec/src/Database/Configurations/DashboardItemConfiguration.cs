using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations;

internal sealed class DashboardItemConfiguration : IEntityTypeConfiguration<DashboardItem>
{
    public void Configure(EntityTypeBuilder<DashboardItem> builder)
    {
        // Note do not add / update index b/o Cascade delete (example scenario is to delete dashboard item from dashboard)
        builder.HasMany<Entities.SharedResource>()
            .WithOne(x => x.DashboardItem)
            .HasForeignKey(x => x.DashboardItemId)
            .OnDelete(DeleteBehavior.Cascade);
        
        // Self-reference: children are reached through ChildItems, and ParentItemId points to the
        // parent without a parent navigation.
        builder.HasOne<DashboardItem>()
            .WithMany(x => x.ChildItems) 
            .HasForeignKey(x => x.ParentItemId);

        // The typed graph configs the flat ones replaced: no property reads them, but the column
        // stays, since data migrations (Migrate_Action_Settings, UpdateAxisTitleSetClear) read it.
        builder.Property<System.Text.Json.JsonDocument>("GraphConfigsTyped")
            .HasColumnType("jsonb");
    }
}
