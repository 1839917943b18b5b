/*
 * Configures the two many-to-many links of Group: to user connectors through
 * GroupConnectorReference, and to users through UserGroupRelationship, with navigations
 * Group.Users and the user's UserGroups.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;

namespace ZaldeTec.Database.Configurations
{
    [EntityConfiguration<Group>]
    internal sealed class GroupConfiguration : IEntityTypeConfiguration<Group>
    {
        public void Configure(EntityTypeBuilder<Group> builder)
        {
            // Neither side has a navigation here, so this link is reachable only through the
            // GroupConnectorReference join entity.
            builder.HasMany<UserConnector>()
                .WithMany()
                .UsingEntity<GroupConnectorReference>();

            // Both cascades act on join rows only: deleting a user or a group removes its
            // memberships, never the group or user on the other side.
            builder.HasMany(g => g.Users)
                .WithMany(u => u.UserGroups)
                .UsingEntity<UserGroupRelationship>(
                    j => j.HasOne(ugr => ugr.User)
                          .WithMany()
                          .HasForeignKey(ugr => ugr.UserId)
                          .OnDelete(DeleteBehavior.Cascade),

                    j => j.HasOne(ugr => ugr.UserGroup)
                          .WithMany()
                          .HasForeignKey(ugr => ugr.GroupId)
                          .OnDelete(DeleteBehavior.Cascade)
            );
        }
    }
}
