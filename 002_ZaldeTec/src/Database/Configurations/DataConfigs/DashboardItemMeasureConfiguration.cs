/*
 * Maps the link from a dashboard item measure to an expression: many measures may share one
 * expression, and the expression has no collection pointing back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.Database.Configurations.DataConfigs;

internal sealed class DashboardItemMeasureConfiguration : IEntityTypeConfiguration<DashboardItemMeasure>
{
    /// <summary>
    /// SetNull leaves the measure row in place with ExpressionId null, so code that reads a measure
    /// has to handle a missing expression.
    /// </summary>
    public void Configure(EntityTypeBuilder<DashboardItemMeasure> builder)
    {
        // Deleting an expression clears the reference (DashboardItemMeasure_addSetNull).
        builder.HasOne(x => x.Expression)
            .WithMany()
            .HasForeignKey(x => x.ExpressionId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
