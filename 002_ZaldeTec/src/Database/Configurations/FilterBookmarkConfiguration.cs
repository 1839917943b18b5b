/*
 * Links each filter bookmark to its dashboard through DashboardId, exposing the bookmarks on the
 * dashboard's FilterBookmarks collection, and deletes a dashboard's bookmarks when the dashboard
 * is deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations
{
    [EntityConfiguration<FilterBookmark>]
    internal sealed class FilterBookmarkConfiguration : IEntityTypeConfiguration<FilterBookmark>
    {
        public void Configure(EntityTypeBuilder<FilterBookmark> builder)
        {
            builder.HasOne(x => x.Dashboard)
                .WithMany(x => x.FilterBookmarks)
                .HasForeignKey(x => x.DashboardId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
