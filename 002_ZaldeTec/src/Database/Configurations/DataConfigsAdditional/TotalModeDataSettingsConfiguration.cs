/*
 * Links total mode data settings to a dashboard item field, with many settings rows allowed per
 * field and no collection on the field side.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.DataConfigsAdditional.DashboardItemDataSettings;

namespace ZaldeTec.Database.Configurations.DataConfigsAdditional;

internal sealed class TotalModeDataSettingsConfiguration : IEntityTypeConfiguration<TotalModeDataSettings>
{
    /// <summary>
    /// Because of Cascade, deleting a field needs no separate removal of its settings rows first.
    /// </summary>
    public void Configure(EntityTypeBuilder<TotalModeDataSettings> builder)
    {
        // Removing the field deletes its total settings (AddCascadeForTotalModeDataSettings).
        builder.HasOne(x => x.DashboardItemField)
            .WithMany()
            .HasForeignKey(x => x.DashboardItemFieldId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
