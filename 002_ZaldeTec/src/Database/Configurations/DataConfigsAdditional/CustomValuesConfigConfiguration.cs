/*
 * Configures how EF Core maps CustomValuesConfig: an optional link to an expression and two
 * indexes on the dashboard item key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.Database.Extensions;

namespace ZaldeTec.Database.Configurations.DataConfigsAdditional;

internal sealed class CustomValuesConfigConfiguration : IEntityTypeConfiguration<CustomValuesConfig>
{
    public void Configure(EntityTypeBuilder<CustomValuesConfig> builder)
    {
        // When the referenced expression is deleted, the CustomValuesConfig row is kept and its
        // ExpressionId is cleared.
        builder.HasOne(c => c.Expression)
            .WithMany()
            .HasForeignKey(c => c.ExpressionId)
            .OnDelete(DeleteBehavior.SetNull);

        // AddIndex is a project extension. The unique index on the pair allows at most one row per
        // Type for each dashboard item: item 5 may hold one row of each Type.
        builder
            .AddIndex(x => x.HasIndex(c => c.DashboardItemId))
            .AddIndex(x => x.HasIndex(c => new { c.DashboardItemId, c.Type }).IsUnique());
    }
}
