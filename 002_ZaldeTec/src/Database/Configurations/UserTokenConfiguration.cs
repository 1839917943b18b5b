/*
 * Keeps AccessToken values unique with a database index, so two tokens with the same access token
 * string cannot both be stored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations
{
    [EntityConfiguration<UserToken>]
    internal sealed class UserTokenConfiguration : IEntityTypeConfiguration<UserToken>
    {
        public void Configure(EntityTypeBuilder<UserToken> builder)
        {
            builder.HasIndex(x => x.AccessToken).IsUnique();
        }
    }
}
