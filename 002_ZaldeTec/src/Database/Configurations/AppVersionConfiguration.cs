/*
 * Seeds one AppVersion row into the EF Core model so that migrations write it to the database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations;

internal sealed class AppVersionConfiguration: IEntityTypeConfiguration<AppVersion>
{
    public void Configure(EntityTypeBuilder<AppVersion> builder)
    {
        // Seed rows need the explicit Id; changing CurrentVersion here makes the next migration
        // update that row.
        builder.HasData(new List<AppVersion>
        {
            new AppVersion { Id = 1, CurrentVersion = "1.23.119" }
        });  
    }
}
