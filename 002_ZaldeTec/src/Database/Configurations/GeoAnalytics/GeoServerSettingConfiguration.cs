/*
 * Links each GeoServerSetting one-to-one to its server.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.GeoAnalytics;

namespace ZaldeTec.Database.Configurations.GeoAnalytics;

internal sealed class GeoServerSettingConfiguration : IEntityTypeConfiguration<GeoServerSetting>
{
    public void Configure(EntityTypeBuilder<GeoServerSetting> builder)
    {
        // A one-to-one foreign key on GeoServerSetting gets a unique index, so each server can
        // have at most one setting row.
        builder.HasOne(gs => gs.Server)
            .WithOne()
            .HasForeignKey<GeoServerSetting>(x => x.GeoServerId);
    }
}
