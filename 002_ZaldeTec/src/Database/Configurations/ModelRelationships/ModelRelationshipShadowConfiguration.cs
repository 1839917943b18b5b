/*
 * Constrains shadow model relationships: unique field pairs per application, no self-links, and a
 * protected link to a shadow table.
 */
#nullable enable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.ModelRelationships;

namespace ZaldeTec.Database.Configurations.ModelRelationships;

internal sealed class ModelRelationshipShadowConfiguration : IEntityTypeConfiguration<ModelRelationshipShadow>
{
    public void Configure(EntityTypeBuilder<ModelRelationshipShadow> builder)
    {
        // Within one application a left and right field pair appears only once. Order matters, so
        // A-B and B-A may both exist.
        builder.HasIndex(x => new { x.ApplicationId, x.LeftFieldId, x.RightFieldId }, "IX_ModelRelationshipsShadow_AppId_LfId_RfId")
            .IsUnique();

        // The database rejects a relationship whose left and right fields are the same.
        builder.ToTable(t => t.HasCheckConstraint("CHK_Difference_LfId_And_RfId_Check_Shadow", "\"LeftFieldId\" != \"RightFieldId\""));

        // Restrict blocks deleting a shadow table while a relationship still points at it, so the
        // relationship must be removed first.
        builder.HasOne(mrs => mrs.ShadowTable)
            .WithOne(st => st.ModelRelationship)
            .HasForeignKey<ModelRelationshipShadow>(x => x.ShadowTableId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
