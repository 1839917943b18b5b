/*
 * Ties MarkSettings to the dashboard item field named by ConditionalTitleFieldId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines;

namespace ZaldeTec.Database.Configurations.DataConfigsAdditional.ReferenceLines;

internal sealed class MarkSettingsConfiguration : IEntityTypeConfiguration<MarkSettings>
{
    public void Configure(EntityTypeBuilder<MarkSettings> builder)
    {
        // Deleting that field also deletes the MarkSettings rows that point at it. The field has
        // no collection leading back to them.
        builder.HasOne<DashboardItemField>(x => x.ConditionalTitleField)
            .WithMany()
            .HasForeignKey(x => x.ConditionalTitleFieldId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
