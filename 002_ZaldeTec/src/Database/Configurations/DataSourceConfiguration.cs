using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Database.Configurations;

internal sealed class DataSourceConfiguration : IEntityTypeConfiguration<DataSource>
{
    public void Configure(EntityTypeBuilder<DataSource> builder)
    {
        // The sentinel makes EF leave the enum's default value out of inserts, so the database
        // stores DB instead.
        builder.Property(s => s.Category)
            .HasDefaultValue(DataSourceCategory.DB)
            .HasSentinel(default(DataSourceCategory));

        // An insert that leaves IsDirect null gets true from the column default.
        builder
            .Property(typeof(bool?), "IsDirect")
            .HasComment("Obsolete. BI-2778.")
            .HasDefaultValue(true);
        
        builder
            .Property(d => d.CreateDate)
            .HasDefaultValueSql("now()");
        
        // DWH data sources may use any AccessDataType. Every other category must use
        // Read.
        builder.ToTable(x => x.HasCheckConstraint(
            "PK_AccessDataType", 
            $"(\"{nameof(DataSource.Category)}\" = {(int) DataSourceCategory.DWH}) OR " + 
            $"(NOT \"{nameof(DataSource.Category)}\" = {(int) DataSourceCategory.DWH} AND " +
            $"\"{nameof(DataSource.AccessDataType)}\" = { (int)AccessDataType.Read})"));

        builder.HasIndex(x => x.Name).IsUnique();
        
        builder
            .HasOne(e => e.Owner)
            .WithMany()
            .HasForeignKey(e => e.OwnerId)
            .OnDelete(DeleteBehavior.SetNull);
        
        builder.Property(e => e.OwnerId)
            .IsRequired(false);
    }
}
