/*
 * Declares three indexes on ApplicationDataSource through the chained AddIndex extension: one for
 * each foreign key and one unique index on the pair.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Extensions;

namespace ZaldeTec.Database.Configurations;

internal sealed class ApplicationDataSourceConfiguration : IEntityTypeConfiguration<ApplicationDataSource>
{
    public void Configure(EntityTypeBuilder<ApplicationDataSource> builder)
    {
        builder
            .AddIndex(x =>
            {
                x.HasIndex(c => c.ApplicationId);
            })
            .AddIndex(x=>
            {
                x.HasIndex(c => c.DataSourceId);
            })
            .AddIndex(x =>
            {
                // The unique pair index stops an application from being linked to the same data
                // source twice.
                x.HasIndex(c => new { c.ApplicationId, c.DataSourceId })
                    .IsUnique();
            });
    }
}
