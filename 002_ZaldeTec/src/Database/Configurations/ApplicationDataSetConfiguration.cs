/*
 * Configures ApplicationDataSet as the join between applications and data sets, with at most one
 * row per application and data set pair.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Core.Enums.AppModels;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations;

internal sealed class ApplicationDataSetConfiguration : IEntityTypeConfiguration<ApplicationDataSet>
{
    public void Configure(EntityTypeBuilder<ApplicationDataSet> builder)
    {
        // The unique composite index makes a second link of the same data set to the same
        // application fail on insert.
        builder.HasIndex(ds => new { ds.ApplicationId, ds.DataSetId}).IsUnique();
        
        builder.HasOne(ads => ads.Application)
            .WithMany(app => app.ApplicationDataSets)
            .HasForeignKey(ads => ads.ApplicationId);
        
        builder.HasOne(ads => ads.DataSet)
            .WithMany(ds => ds.ApplicationDataSets)
            .HasForeignKey(ads => ads.DataSetId);
    }
}
