/*
 * Maps Application for EF Core: ExternalId is indexed and filled by PostgreSQL, shared resources
 * and email reports are deleted with their application, visualizations are linked many-to-many,
 * and the owner is optional and cleared when that owner is deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Core.Enums.AppModels;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Reports.Mail;

namespace ZaldeTec.Database.Configurations;

internal sealed class ApplicationConfiguration : IEntityTypeConfiguration<Application>
{
    public void Configure(EntityTypeBuilder<Application> builder)
    {
        builder.HasIndex(a => a.ExternalId);
        // gen_random_uuid() runs on the server, so an insert that leaves ExternalId at its default
        // gets a fresh UUID from the database.
        builder.Property(a => a.ExternalId).HasDefaultValueSql("gen_random_uuid()");
        
        builder.HasMany<Entities.SharedResource>()
            .WithOne()
            .HasForeignKey(x => x.ApplicationId)
            .OnDelete(DeleteBehavior.Cascade);
        
        builder.HasMany<EmailReport>()
            .WithOne()
            .HasForeignKey(x => x.ApplicationId)
            .OnDelete(DeleteBehavior.Cascade);

        // ApplicationVisualization is the join entity, so each application–visualization link is a
        // row in its table.
        builder.HasMany(x => x.Visualizations)
            .WithMany(x => x.Applications)
            .UsingEntity(typeof(ApplicationVisualization));

        builder
            .HasOne(e => e.Owner)
            .WithMany()
            .HasForeignKey(e => e.OwnerId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.Property(e => e.OwnerId)
            .IsRequired(false);

        builder
            .Property(app => app.UsedNewQueryBuilder)
            .HasDefaultValue(false);

        builder
            .Property(app => app.ModelState)
            .HasDefaultValue(ModelState.NotReady);
    }
}
