/*
 * Pairs each load scheduler one-to-one with its user connector via the UserConnector and
 * LoadScheduler navigations, leaving the key side and delete behavior to EF Core conventions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations
{
    [EntityConfiguration<UserConnectorLoadScheduler>]
    internal sealed class UserConnectorLoadSchedulerConfiguration : IEntityTypeConfiguration<UserConnectorLoadScheduler>
    {
        public void Configure(EntityTypeBuilder<UserConnectorLoadScheduler> builder)
        {
            builder.HasOne(x => x.UserConnector)
                .WithOne(x => x.LoadScheduler);
        }
    }
}
