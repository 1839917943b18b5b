/*
 * Gives each email report EmailReportLog rows keyed by EmailReportId, with no navigation on either
 * side; deleting a report deletes its logs, so a cascade from a directory reaches these logs too.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities.Reports.Mail;

namespace ZaldeTec.Database.Configurations.Reports.Mail
{
    [EntityConfiguration<EmailReport>]
    internal sealed class EmailReportConfiguration : IEntityTypeConfiguration<EmailReport>
    {
        public void Configure(EntityTypeBuilder<EmailReport> builder)
        {
            builder.HasMany<EmailReportLog>()
                .WithOne()
                .HasForeignKey(x => x.EmailReportId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
