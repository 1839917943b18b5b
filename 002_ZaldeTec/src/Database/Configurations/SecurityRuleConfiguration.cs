/*
 * Makes security rule names unique with a database index; saving a second rule with an existing
 * Name is rejected.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations
{
    [EntityConfiguration<SecurityRule>]
    internal sealed class SecurityRuleConfiguration : IEntityTypeConfiguration<SecurityRule>
    {
        public void Configure(EntityTypeBuilder<SecurityRule> builder)
        {
            builder.HasIndex(x => x.Name).IsUnique();
        }
    }
}
