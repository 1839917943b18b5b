/*
 * Links LogStorage to its size history rows and keeps Type unique.
 */
#nullable enable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.Logs;

namespace ZaldeTec.Database.Configurations.Logs
{
    internal class LogStorageConfiguration : IEntityTypeConfiguration<LogStorage>
    {
        public void Configure(EntityTypeBuilder<LogStorage> builder)
        {
            // Each HistoryLogStorageSize row points back through LogStorageId. LogStorage has no
            // collection of them.
            builder.HasMany<HistoryLogStorageSize>().WithOne(c => c.LogStorage)
                .HasForeignKey(x => x.LogStorageId);
            // Only one storage row may exist per Type value.
            builder.HasIndex(c => c.Type).IsUnique();
        }
    }
}
