using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations;

[EntityConfiguration<AccessRelationship>]
internal sealed class AccessRelationshipConfiguration : IEntityTypeConfiguration<AccessRelationship>
{
    public void Configure(EntityTypeBuilder<AccessRelationship> builder)
    {
        // SecurityRuleId is stored in the index as an included column. A lookup by UserId,
        // ResourceId, Resource and AllowOperation can therefore read the rule id from the index
        // alone.
        builder.HasIndex(x => new { x.UserId, x.ResourceId, x.Resource, x.AllowOperation })
            .IncludeProperties(x => x.SecurityRuleId);
    }
}
