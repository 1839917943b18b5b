/*
 * Allows at most one SectionAccessTableRelationship row per SectionAccessTableId through a unique
 * index, so inserting a second row for the same table fails at the database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities.SectionAccess;

namespace ZaldeTec.Database.Configurations.SectionAccess
{
    [EntityConfiguration<SectionAccessTableRelationship>]
    internal sealed class SectionAccessTableRelationshipConfiguration : IEntityTypeConfiguration<SectionAccessTableRelationship>
    {
        public void Configure(EntityTypeBuilder<SectionAccessTableRelationship> builder)
        {
            builder.HasIndex(x => x.SectionAccessTableId).IsUnique();
        }
    }
}
