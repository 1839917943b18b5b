/*
 * Ties LineSettings to the dashboard item field named by ValueFieldId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines;

namespace ZaldeTec.Database.Configurations.DataConfigsAdditional.ReferenceLines;

internal sealed class LineSettingsConfiguration : IEntityTypeConfiguration<LineSettings>
{
    public void Configure(EntityTypeBuilder<LineSettings> builder)
    {
        // Deleting that field also deletes every LineSettings row that points at it, so no
        // settings row keeps a missing field id.
        builder.HasOne<DashboardItemField>(x => x.ValueField)
            .WithMany()
            .HasForeignKey(x => x.ValueFieldId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
