/*
 * Maps the many-to-many link between users and user groups through an explicit
 * UserGroupRelationship join entity.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;

namespace ZaldeTec.Database.Configurations.Identity;

internal sealed class ZaldeTecUserConfiguration : IEntityTypeConfiguration<ZaldeTecUser>
{
    /// <summary>
    /// Both foreign keys cascade. Deleting a user or a group removes only its join rows, never the
    /// other side. The key columns are GroupId and UserId.
    /// </summary>
    public void Configure(EntityTypeBuilder<ZaldeTecUser> builder)
    {
        // построение таблицы связей подгруппа-пользователь
        builder.HasMany(u => u.UserGroups)
            .WithMany(g => g.Users).UsingEntity<UserGroupRelationship>(
                j => j.HasOne(ugr => ugr.UserGroup).WithMany().HasForeignKey(ugr => ugr.GroupId).OnDelete(DeleteBehavior.Cascade),
                j => j.HasOne(ugr => ugr.User).WithMany().HasForeignKey(ugr => ugr.UserId).OnDelete(DeleteBehavior.Cascade));
    }
}
