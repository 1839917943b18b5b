/*
 * Ties each conditional format to the dashboard item field it targets: many formats may target one
 * field, and the field keeps no list of them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;

namespace ZaldeTec.Database.Configurations.DataConfigsAdditional;

internal sealed class DashboardItemConditionalFormatConfiguration : IEntityTypeConfiguration<DashboardItemConditionalFormat>
{
    /// <summary>
    /// Cascade removes the format rows in the same delete as the field, so no format keeps a
    /// TargetFieldId that points at nothing.
    /// </summary>
    public void Configure(EntityTypeBuilder<DashboardItemConditionalFormat> builder)
    {
        // Removing the target field deletes its formats (SetCascadeDeleteForDashboardItemConditionalFromat).
        builder.HasOne(x => x.TargetField)
            .WithMany()
            .HasForeignKey(x => x.TargetFieldId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
