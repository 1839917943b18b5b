/*
 * Ties each log to its job info, deleted with it by cascade, and strips NUL characters from the
 * Log text before saving because PostgreSQL text cannot hold them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations;

internal sealed class DataTransferLogConfiguration : IEntityTypeConfiguration<DataTransferLog>
{
    public void Configure(EntityTypeBuilder<DataTransferLog> builder)
    {
        builder.HasOne(x => x.DataTransferJobInfo)
            .WithMany(x => x.DataTransferLogs)
            .HasForeignKey(x => x.DataTransferJobInfoId)
            .OnDelete(DeleteBehavior.Cascade);
        
        builder.Property(jobLog => jobLog.Log)
            .HasConversion(
                v => v.Replace("\0", ""),
                v => v);
    }
}
