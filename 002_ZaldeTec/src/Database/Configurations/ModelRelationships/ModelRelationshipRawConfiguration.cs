/*
 * Keeps ModelRelationshipRaw rows unique per application and ordered pair of left and right
 * fields.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities.ModelRelationships;

namespace ZaldeTec.Database.Configurations.ModelRelationships
{
    [EntityConfiguration<ModelRelationshipRaw>]
    internal sealed class ModelRelationshipRawConfiguration : IEntityTypeConfiguration<ModelRelationshipRaw>
    {
        public void Configure(EntityTypeBuilder<ModelRelationshipRaw> builder)
        {
            // The index name is set explicitly instead of generated, so migrations and any SQL
            // that names this index depend on this exact string.
            builder.HasIndex(
                x => new
                {
                    x.ApplicationId,
                    x.LeftFieldId,
                    x.RightFieldId
                },
                "IX_ModelRelationshipsRaw_AppId_LfId_RfId")
                .IsUnique();
        }
    }
}
