/*
 * Ties a navigation action to a dashboard and to a dashboard item; deleting either parent deletes
 * the action.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations
{
    [EntityConfiguration<NavigationAction>]
    internal sealed class NavigationActionConfiguration : IEntityTypeConfiguration<NavigationAction>
    {
        public void Configure(EntityTypeBuilder<NavigationAction> builder)
        {
            // No foreign key property is named, so EF Core picks the key for the Dashboard link by
            // convention.
            builder.HasOne(x => x.Dashboard)
                .WithMany()
                .OnDelete(DeleteBehavior.Cascade);

            // The item exposes its actions through its NavigationAction collection.
            builder.HasOne(x => x.DashboardItem)
                .WithMany(x => x.NavigationAction)
                .HasForeignKey(x => x.DashboardItemId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
