/*
 * Adds a database check that stops a dimension filter relationship from joining a filter to
 * itself.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;

namespace ZaldeTec.Database.Configurations.DataConfigsAdditional.Filters;

internal sealed class DimensionFilterRelationshipConfiguration : IEntityTypeConfiguration<DimensionFilterRelationship>
{
    public void Configure(EntityTypeBuilder<DimensionFilterRelationship> builder)
    {
        // The database, not EF, rejects an insert where LeftFilterId equals RightFilterId. Under
        // SQL rules the check passes when either value is NULL.
        builder.ToTable(t => t.HasCheckConstraint("CK_DimensionFilterRelationships_DifferentFilters", "\"LeftFilterId\" != \"RightFilterId\""));
    }
}
