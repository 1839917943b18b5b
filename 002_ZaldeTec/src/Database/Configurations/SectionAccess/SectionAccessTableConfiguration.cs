/*
 * Configures the links of SectionAccessTable: its application and its view settings are one-to-one
 * and cascade on delete, while its data source is a shared reference.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.SectionAccess;

namespace ZaldeTec.Database.Configurations.SectionAccess
{
    [EntityConfiguration<SectionAccessTable>]
    internal sealed class SectionAccessTableConfiguration : IEntityTypeConfiguration<SectionAccessTable>
    {
        public void Configure(EntityTypeBuilder<SectionAccessTable> builder)
        {
            // The key sits on this table; as the relationship is one-to-one, EF Core makes
            // ApplicationId unique, so one application has at most one such table.
            builder.HasOne(x => x.Application)
                .WithOne()
                .HasForeignKey<SectionAccessTable>(x => x.ApplicationId)
                .OnDelete(DeleteBehavior.Cascade);

            // NoAction: a data source still referenced here cannot be deleted at the database.
            builder.HasOne(x => x.DataSource)
                .WithMany()
                .HasForeignKey(x => x.DataSourceId)
                .OnDelete(DeleteBehavior.NoAction);

            // Here the key sits on SectionAccessTableViewSettings, so deleting the table deletes
            // its settings.
            builder.HasOne(x => x.ViewSettings)
                .WithOne()
                .HasForeignKey<SectionAccessTableViewSettings>(x => x.SectionAccessTableId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
