using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations;

internal sealed class DataSourceConfiguration : IEntityTypeConfiguration<DataSource>
{
    public void Configure(EntityTypeBuilder<DataSource> builder)
    {
        // The sentinel makes EF leave the enum's default value out of inserts, so the database
        // stores PowerBi instead.
        builder.Property(s => s.Category)
            .HasDefaultValue(DataSourceCategory.PowerBi)
            .HasSentinel(default(DataSourceCategory));

        // An insert that leaves IsDirect null gets true from the column default.
        builder
            .Property(typeof(bool?), "IsDirect")
            .HasComment("Obsolete. BI-2778.")
            .HasDefaultValue(true);
        
        builder
            .Property(d => d.CreateDate)
            .HasDefaultValueSql("now()");
        
        // External data sources may use any AccessDataType. Every other category must use
        // DirectAccess.
        builder.ToTable(x => x.HasCheckConstraint(
            "PK_AccessDataType", 
            $"(\"{nameof(DataSource.Category)}\" = {(int) DataSourceCategory.External}) OR " + 
            $"(NOT \"{nameof(DataSource.Category)}\" = {(int) DataSourceCategory.External} AND " +
            $"\"{nameof(DataSource.AccessDataType)}\" = { (int)AccessDataType.DirectAccess})"));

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
