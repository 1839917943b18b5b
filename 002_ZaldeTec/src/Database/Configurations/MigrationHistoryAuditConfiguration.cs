/*
 * Maps MigrationHistoryAudit to its own table with required, length-capped migration id and
 * product version columns and a required applied time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations
{
    [EntityConfiguration<MigrationHistoryAudit>]
    internal sealed class MigrationHistoryAuditConfiguration : IEntityTypeConfiguration<MigrationHistoryAudit>
    {
        public void Configure(EntityTypeBuilder<MigrationHistoryAudit> builder)
        {
            // The table name is given explicitly, so it does not follow the default derived from
            // the entity or DbSet name.
            builder.ToTable("__EFMigrationsHistoryAudit");

            builder.Property(x => x.MigrationId)
                .HasMaxLength(150)
                .IsRequired();

            builder.Property(x => x.ProductVersion)
                .HasMaxLength(32)
                .IsRequired();

            builder.Property(x => x.AppliedAt)
                .IsRequired();

            // This index is not unique, so one MigrationId may appear in several audit rows.
            builder.HasIndex(x => x.MigrationId);
        }
    }
}
