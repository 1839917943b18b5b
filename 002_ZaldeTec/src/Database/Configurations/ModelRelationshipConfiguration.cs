/*
 * Allows at most one ModelRelationship per application and ordered pair of left and right fields.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations
{
    [EntityConfiguration<ModelRelationship>]
    internal sealed class ModelRelationshipConfiguration : IEntityTypeConfiguration<ModelRelationship>
    {
        public void Configure(EntityTypeBuilder<ModelRelationship> builder)
        {
            // Column order makes the pair ordered: application 1 with fields 2 and 3 and
            // application 1 with fields 3 and 2 are distinct rows.
            builder.HasIndex(
                p => new
                {
                    p.ApplicationId,
                    p.LeftFieldId,
                    p.RightFieldId
                })
                .IsUnique();
        }
    }
}
