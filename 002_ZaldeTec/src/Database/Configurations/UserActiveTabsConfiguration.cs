/*
 * Allows one UserActiveTabs row per user and item: user 3 cannot have item 7 stored twice, while
 * other users each may.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations
{
    [EntityConfiguration<UserActiveTabs>]
    internal sealed class UserActiveTabsConfiguration : IEntityTypeConfiguration<UserActiveTabs>
    {
        public void Configure(EntityTypeBuilder<UserActiveTabs> builder)
        {
            builder.HasIndex(x => new
            {
                x.UserId,
                x.ItemId
            }).IsUnique();
        }
    }
}
