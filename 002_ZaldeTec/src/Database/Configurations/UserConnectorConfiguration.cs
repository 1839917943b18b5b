/*
 * Makes user connector names unique through a database index, so saving a second connector with an
 * existing Name fails.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations
{
    [EntityConfiguration<UserConnector>]
    internal sealed class UserConnectorConfiguration : IEntityTypeConfiguration<UserConnector>
    {
        public void Configure(EntityTypeBuilder<UserConnector> builder)
        {
            builder.HasIndex(x => x.Name).IsUnique();
        }
    }
}
