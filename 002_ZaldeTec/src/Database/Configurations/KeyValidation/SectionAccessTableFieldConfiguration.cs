/*
 * Configures the Entity Framework Core relationship that ties each section access table field to
 * its owning table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.SectionAccess;

namespace ZaldeTec.Database.Configurations.KeyValidation;

internal sealed class SectionAccessTableFieldConfiguration : IEntityTypeConfiguration<SectionAccessTableField> {
    public void Configure(EntityTypeBuilder<SectionAccessTableField> builder) {
        // Each field has one table, listed in that table's Fields, joined through EtlTableId
        // rather than a convention-named key.
        builder.HasOne(x => x.SectionAccessTable).WithMany(x => x.Fields).HasForeignKey(x => x.EtlTableId);
    }
}
