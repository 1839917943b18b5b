/*
 * Applies the same uniqueness and no-self-link rules to preview shadow relationships, with their
 * own index and check names.
 */
#nullable enable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.ModelRelationships;

namespace ZaldeTec.Database.Configurations.ModelRelationships;

internal sealed class ModelRelationshipShadowPreviewConfiguration : IEntityTypeConfiguration<ModelRelationshipShadowPreview>
{
    public void Configure(EntityTypeBuilder<ModelRelationshipShadowPreview> builder)
    {
        // The name is given explicitly. One application may hold a given ordered left-right field
        // pair only once.
        builder.HasIndex(x => new { x.ApplicationId, x.LeftFieldId, x.RightFieldId }, "IX_ModelRelationshipsShadowPreview_AppId_LfId_RfId")
            .IsUnique();

        // A preview row whose LeftFieldId equals its RightFieldId is rejected by the database.
        builder.ToTable(t => t.HasCheckConstraint("CHK_Difference_LfId_And_RfId_Check_Shadow_Preview", "\"LeftFieldId\" != \"RightFieldId\""));
    }
}
