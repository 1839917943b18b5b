/*
 * Makes each ApplicationViewSettings row point at its selected theme.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.GraphConfigs;

namespace ZaldeTec.Database.Configurations.GraphConfigs;

internal sealed class ApplicationViewSettingsConfiguration : IEntityTypeConfiguration<ApplicationViewSettings>
{
    public void Configure(EntityTypeBuilder<ApplicationViewSettings> builder)
    {
        // IsRequired makes SelectedThemeId non-nullable. Because of the cascade, deleting a theme
        // deletes every settings row that selected it.
        builder
            .HasOne(x => x.SelectedTheme)
            .WithMany()
            .HasForeignKey(x => x.SelectedThemeId)
            .OnDelete(DeleteBehavior.Cascade)
            .IsRequired();
    }
}
