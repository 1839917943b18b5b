/*
 * Sets the graph type default and an optional owning user for visualizations.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Configurations
{
    [EntityConfiguration<Visualization>]
    internal sealed class VisualizationConfiguration : IEntityTypeConfiguration<Visualization>
    {
        public void Configure(EntityTypeBuilder<Visualization> builder)
        {
            // HasSentinel makes EF Core treat Unspecified, rather than the CLR default, as unset:
            // an entity saved with Unspecified gets js from the database, any other value is
            // written as given.
            builder.Property(p => p.GraphType)
                .HasDefaultValue(GraphType.js)
                .HasSentinel(GraphType.Unspecified);

            // NoAction: the database neither deletes nor clears these rows when their owner is
            // removed.
            builder.HasOne<ZaldeTecUser>(e => e.Owner)
                .WithMany()
                .HasForeignKey(e => e.OwnerId)
                .OnDelete(DeleteBehavior.NoAction);

            builder.Property(e => e.OwnerId)
                .IsRequired(false);
        }
    }
}
