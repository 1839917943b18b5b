/*
 * Maps job info rows under an EtlTable with cascade delete, indexes them by table and id, strips
 * NUL characters from comments on write, and stores Transformations as JSON text. That list's
 * comparer matches lists element by element and keeps a copied snapshot, so in-place edits to the
 * list are detected on save.
 */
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

        // PostgreSQL text cannot hold the NUL character, so it is removed before saving; reads
        // return the stored value unchanged.
        builder.Property(jobInfo => jobInfo.Comment)
        .HasConversion(
            v => v.Replace("\0", ""),
            v => v);

        // The transformation ids stay in the text column the migrations made, as a JSON array.
        builder.Property(jobInfo => jobInfo.Transformations)
            .HasColumnType("text")
            .HasConversion(
                v => System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null),
                v => System.Text.Json.JsonSerializer.Deserialize<List<int>>(v, (System.Text.Json.JsonSerializerOptions?)null),
                new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<List<int>?>(
                    (a, b) => a == null ? b == null : b != null && a.SequenceEqual(b),
                    v => v == null ? 0 : v.Aggregate(0, (hash, id) => HashCode.Combine(hash, id)),
                    v => v == null ? null : v.ToList()));
    }
}
