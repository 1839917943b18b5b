/*
 * Maps DataSet: each data set belongs to a data source and is deleted with it, names are unique
 * across all data sets, the database fills CreateDate with now(), and the owner link is optional
 * and nulled when that owner is deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations;

internal sealed class DataSetConfiguration : IEntityTypeConfiguration<DataSet>
{
    public void Configure(EntityTypeBuilder<DataSet> builder)
    {
        builder.HasOne(x => x.DataSource)
            .WithMany(x => x.DataSets)
            .HasForeignKey(x => x.DataSourceId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(ds => ds.Name).IsUnique();

        builder
            .Property(d => d.CreateDate)
            .HasDefaultValueSql("now()");

        builder
            .HasOne(e => e.Owner)
            .WithMany()
            .HasForeignKey(e => e.OwnerId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.Property(e => e.OwnerId)
            .IsRequired(false);
    }
}
