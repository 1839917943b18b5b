/*
 * Maps the relationships of a Directory: shared resources and email reports reference it by
 * DirectoryId and are deleted with it, while its owning user is an optional reference whose
 * deletion the database does not cascade.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Entities.Reports.Mail;

namespace ZaldeTec.Database.Configurations
{
    [EntityConfiguration<Entities.Directory>]
    internal class DirectoryConfiguration : IEntityTypeConfiguration<Entities.Directory>
    {
        public void Configure(EntityTypeBuilder<Entities.Directory> builder)
        {
            builder.HasMany<Entities.SharedResource>()
                .WithOne()
                .HasForeignKey(x => x.DirectoryId)
                .OnDelete(DeleteBehavior.Cascade);

            builder.HasMany<EmailReport>()
                .WithOne()
                .HasForeignKey(x => x.DirectoryId)
                .OnDelete(DeleteBehavior.Cascade);

            // NoAction gives the database key no delete action, so removing a user who still owns
            // a directory fails at the database unless OwnerId is cleared first.
            builder.HasOne<ZaldeTecUser>(e => e.Owner)
                .WithMany()
                .HasForeignKey(e => e.OwnerId)
                .OnDelete(DeleteBehavior.NoAction);

            builder.Property(e => e.OwnerId)
                .IsRequired(false);
        }
    }
}
