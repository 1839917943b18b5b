/*
 * Tags the UserId property of ASP.NET Identity user claims with a model annotation.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ZaldeTec.Database.Configurations.Identity;

internal sealed class IdentityUserClaimConfiguration : IEntityTypeConfiguration<IdentityUserClaim<string>>
{
    public void Configure(EntityTypeBuilder<IdentityUserClaim<string>> builder)
    {
        // EF keeps the annotation only as model metadata. Any effect comes from code that looks up
        // this exact key.
        builder.Property(e => e.UserId)
            .Metadata.AddAnnotation("AuditableIdKeyAttribute", true);
    }
}
