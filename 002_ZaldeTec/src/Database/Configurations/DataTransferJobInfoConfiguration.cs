using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations;

internal sealed class DataTransferJobInfoConfiguration : IEntityTypeConfiguration<DataTransferJobInfo>
{
    public void Configure(EntityTypeBuilder<DataTransferJobInfo> builder)
    {
        builder.HasOne(x => x.EtlTable)
            .WithMany(x => x.DataTransferJobInfos)
            .HasForeignKey(x => x.EtlTableId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(
            x => new { x.EtlTableId, x.Id }
        );

        // PostgreSQL text cannot hold NUL characters, so they are stripped on write. "a\0b" is
        // stored as "ab" and read back unchanged.
        builder.Property(jobInfo => jobInfo.Comment)
        .HasConversion(
            v => v.Replace("\0", ""),
            v => v);
    }
}
