/*
 * Maps the ModelRelationshipBase hierarchy with table-per-concrete-type, so each concrete type in
 * it gets its own table holding its inherited columns too, and reading one type needs no join.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities.ModelRelationships;

namespace ZaldeTec.Database.Configurations.ModelRelationships
{
    [EntityConfiguration<ModelRelationshipBase>]
    internal sealed class ModelRelationshipBaseConfiguration : IEntityTypeConfiguration<ModelRelationshipBase>
    {
        public void Configure(EntityTypeBuilder<ModelRelationshipBase> builder)
        {
            builder.UseTpcMappingStrategy();
        }
    }
}
