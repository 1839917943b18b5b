/*
 * Links parameters to their section access table, which lists them in its Parameters collection.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities.SectionAccess;

namespace ZaldeTec.Database.Configurations.SectionAccess
{
    [EntityConfiguration<SectionAccessTableParameter>]
    internal sealed class SectionAccessTableParameterConfiguration : IEntityTypeConfiguration<SectionAccessTableParameter>
    {
        public void Configure(EntityTypeBuilder<SectionAccessTableParameter> builder)
        {
            // The foreign key is EtlTableId; with no OnDelete call, EF Core's default delete
            // behavior for this relationship applies.
            builder.HasOne(x => x.SectionAccessTable)
                .WithMany(x => x.Parameters)
                .HasForeignKey(x => x.EtlTableId);
        }
    }
}
