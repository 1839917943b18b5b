/*
 * Ties each AutoSavedDashboardData row to a Dashboard through DashboardId, with no navigation on
 * either side, so deleting a dashboard also deletes its autosaved data.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations;

internal sealed class AutoSavedDashboardDataConfiguration :
    IEntityTypeConfiguration<AutoSavedDashboardData>
{
    public void Configure(EntityTypeBuilder<AutoSavedDashboardData> builder)
    {
        builder.HasOne<Dashboard>()
            .WithMany()
            .HasForeignKey(x => x.DashboardId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
