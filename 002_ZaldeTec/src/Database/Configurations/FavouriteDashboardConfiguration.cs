/*
 * Declares a composite unique index for FavouriteDashboard rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations
{
    [EntityConfiguration<FavouriteDashboard>]
    internal sealed class FavouriteDashboardConfiguration : IEntityTypeConfiguration<FavouriteDashboard>
    {
        public void Configure(EntityTypeBuilder<FavouriteDashboard> builder)
        {
            // The pair must be unique, not either column: a second row for user 5 and dashboard 9
            // fails on insert, while user 5 with dashboard 10 is accepted.
            builder.HasIndex(
                f => new
                {
                    f.UserId,
                    f.DashboardId
                })
                .IsUnique();
        }
    }
}
