using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;

namespace ZaldeTec.Database.Configurations
{
    [EntityConfiguration<Entities.SharedResource>]
    internal sealed class SharedResourceConfiguration : IEntityTypeConfiguration<Entities.SharedResource>
    {
        public void Configure(EntityTypeBuilder<Entities.SharedResource> builder)
        {
            // Deleting the owner clears OwnerId, as the migration that added the key made it
            // (AddOwnerFieldInSharedResourceAndUserLicenseReference). OwnerId may be null.
            builder.HasOne<ZaldeTecUser>(e => e.Owner)
                .WithMany()
                .HasForeignKey(e => e.OwnerId)
                .OnDelete(DeleteBehavior.SetNull);

            builder.Property(e => e.OwnerId)
                .IsRequired(false);
        }
    }
}
