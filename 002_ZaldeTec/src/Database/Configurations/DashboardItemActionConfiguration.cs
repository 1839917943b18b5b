/*
 * Maps the DashboardItemAction hierarchy to one table with a discriminator column and links each
 * action to button or image view settings, both deleted by cascade. Check constraints tie the
 * discriminator code to which of FilterBookmarkId and DashboardId is set. A second configuration
 * gives the bookmark subtype its cascading link to a filter bookmark.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Configurations;

internal sealed class DashboardItemActionConfiguration : IEntityTypeConfiguration<DashboardItemAction>
{
    public void Configure(EntityTypeBuilder<DashboardItemAction> builder)
    {
        builder
            .UseTphMappingStrategy()
            .HasDiscriminator<DashboardItemActionType>("DashboardItemActionType")
            .HasValue<DashboardItemAction>(DashboardItemActionType.ExternalNavigate)
            .HasValue<DashboardItemBookmarkAction>(DashboardItemActionType.Bookmark)
            .HasValue<NavigationAction>(DashboardItemActionType.Navigate);

        builder.HasOne(x => x.DashboardItemButtonViewSettings)
            .WithMany()
            .HasForeignKey(x => x.DashboardItemButtonViewSettingsId)
            .OnDelete(DeleteBehavior.Cascade);
        
        builder.HasOne(x => x.DashboardItemImageViewSettings)
            .WithMany()
            .HasForeignKey(x => x.DashboardItemImageViewSettingsId)
            .OnDelete(DeleteBehavior.Cascade);
        
        // Each row must match one of three discriminator codes: code 0 needs FilterBookmarkId set
        // and DashboardId null, code 1 the reverse, code 2 both null; any other code fails.
        builder.ToTable(t => t.HasCheckConstraint("CHK_DashboardItemActions",
            "\r\n                (\"DashboardItemActionType\" = 0 AND \"FilterBookmarkId\" IS NOT NULL AND \"DashboardId\" IS NULL) OR" +
            "\r\n                (\"DashboardItemActionType\" = 1 AND \"FilterBookmarkId\" IS NULL AND \"DashboardId\" IS NOT NULL) OR" +
            "\r\n                (\"DashboardItemActionType\" = 2 AND \"FilterBookmarkId\" IS NULL AND \"DashboardId\" IS NULL)" +
            "\r\n            "));
        
        // The database rejects an action that has neither a button nor an image view settings id.
        builder.ToTable(t => 
            t.HasCheckConstraint("CHK_Graph_Check", " \"DashboardItemButtonViewSettingsId\" is not null OR  \"DashboardItemImageViewSettingsId\" is not null"));

    }
}


/// <summary>
/// The FilterBookmark relation belongs to the subtype only, so deleting a filter bookmark deletes
/// its bookmark actions.
/// </summary>
internal sealed class DashboardItemBookmarkActionConfiguration : IEntityTypeConfiguration<DashboardItemBookmarkAction>
{
    public void Configure(EntityTypeBuilder<DashboardItemBookmarkAction> builder)
    {
        builder.HasOne(x => x.FilterBookmark)
            .WithMany()
            .HasForeignKey(x => x.FilterBookmarkId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
