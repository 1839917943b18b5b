/*
 * Maps Dashboard's relationships: shared resources and email reports that point at a dashboard are
 * deleted with it, while the owner is optional and deleting the owner sets OwnerId to null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Reports.Mail;

namespace ZaldeTec.Database.Configurations;

internal sealed class DashboardConfiguration : IEntityTypeConfiguration<Dashboard>
{
    public void Configure(EntityTypeBuilder<Dashboard> builder)
    {
        // Note do not add / update index b/o Cascade delete (example scenario is to delete dashboard item from dashboard)
        builder.HasMany<Entities.SharedResource>()
            .WithOne()
            .HasForeignKey(x => x.DashboardId)
            .OnDelete(DeleteBehavior.Cascade);
        
        builder.HasMany<EmailReport>()
            .WithOne()
            .HasForeignKey(x => x.DashboardId)
            .OnDelete(DeleteBehavior.Cascade);
        
        // SetNull needs a nullable OwnerId, which the IsRequired(false) call below declares.
        builder
            .HasOne(e => e.Owner)
            .WithMany()
            .HasForeignKey(e => e.OwnerId)
            .OnDelete(DeleteBehavior.SetNull);
        
        builder.Property(e => e.OwnerId)
            .IsRequired(false);
    }
}
