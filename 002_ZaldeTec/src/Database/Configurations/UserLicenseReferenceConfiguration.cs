/*
 * Joins a user to a user license: each reference belongs to one user and one license, and deleting
 * either removes the reference.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Entities.Licenses;

namespace ZaldeTec.Database.Configurations
{
    [EntityConfiguration<UserLicenseReference>]
    internal sealed class UserLicenseReferenceConfiguration : IEntityTypeConfiguration<UserLicenseReference>
    {
        public void Configure(EntityTypeBuilder<UserLicenseReference> builder)
        {
            builder.HasOne<ZaldeTecUser>(e => e.User)
                .WithMany()
                .HasForeignKey(e => e.UserId)
                .OnDelete(DeleteBehavior.Cascade);

            builder.HasOne<UserLicense>(e => e.UserLicense)
                .WithOne(e => e.UserLicenseReference)
                .HasForeignKey<UserLicenseReference>(e => e.UserLicenseId)
                .OnDelete(DeleteBehavior.Cascade);

            builder.HasIndex(ds => ds.UserLicenseId).IsUnique();
            // With both indexes unique, a user holds at most one license reference and a license
            // at most one user, so the link is one-to-one both ways even though the user side is
            // mapped WithMany.
            builder.HasIndex(ds => ds.UserId).IsUnique();
        }
    }
}
