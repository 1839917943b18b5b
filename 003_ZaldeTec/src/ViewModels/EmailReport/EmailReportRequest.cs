/*
 * Describes the input for creating or updating an email report. The nested validator checks the
 * name and sender address, the target resource, the cron schedule and time zone, and the end date.
 */
using System.Text.Json.Serialization;
using FluentValidation;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.UserConnectors;

namespace ZaldeTec.ViewModels.EmailReport;

public class EmailReportRequest
{
    public string Name { get; set; }
    public string? Description { get; set; }
    public string FromEmail { get; set; }
    public string? FromName { get; set; }
    public ResourceType ResourceType { get; set; }
    public Guid? ApplicationId { get; set; }
    public int? DashboardId { get; set; }
    public IEnumerable<SecurityFilter> UserFilter { get; set; }
    public DateOnly? EndDate { get; set; }
    public string MessageBody { get; set; }
    public string MessageSubject { get; set; }
    public bool NeedSend { get; set; }
    public CronSettingsRequest CronSettings { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PdfPaperFormat Format { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PdfOrientation Orientation { get; set; } = PdfOrientation.Portrait;

    public class EmailReportRequestValidator : AbstractValidator<EmailReportRequest>
    {
        private System.Text.RegularExpressions.Regex _cronRegex;

        public EmailReportRequestValidator()
        {
            _cronRegex = new System.Text.RegularExpressions.Regex(@"(@(annually|yearly|monthly|weekly|daily|hourly|reboot))|(@every (\d+(ns|us|µs|ms|s|m|h))+)|((((\d+,)+\d+|(\d+(\/|-)\d+)|\d+|\*) ?){5,7})");

            RuleFor(x => x.Name)
                .NotEmpty();

            RuleFor(x => x.FromEmail)
                .EmailAddress();

            RuleFor(x => x.ResourceType)
                .Must(BeAvailableResourceType);

            // Together with the next rule, this requires that at least one of ApplicationId and
            // DashboardId is given; both may be set.
            RuleFor(x => x.ApplicationId)
                .NotNull()
                .When(x => x.DashboardId == null);

            RuleFor(x => x.DashboardId)
                .NotNull()
                .When(x => x.ApplicationId == null);

            RuleFor(x => x.CronSettings.Expression)
                .Must(BeAValidCronExpression)
                .When(x => x.CronSettings.IsEnabled);

            // FindSystemTimeZoneById throws if the id is not a known system time zone, and the
            // exception message becomes the validation failure.
            RuleFor(x => x.CronSettings.TimeZone)
                .Custom((timeZone, context) =>
                {
                    try
                    {
                        TimeZoneInfo.FindSystemTimeZoneById(timeZone);
                    }
                    catch (Exception ex)
                    {
                        context.AddFailure(ex.Message);
                    }
                })
                .When(x => x.CronSettings.IsEnabled);

            RuleFor(x => x.EndDate)
                .GreaterThanOrEqualTo(DateOnly.FromDateTime(DateTime.Today));
        }

        /// <summary>
        /// Only the Application and Dashboard resource types are allowed.
        /// </summary>
        private bool BeAvailableResourceType(ResourceType resourceType)
            => resourceType is ResourceType.Application or ResourceType.Dashboard;

        private bool BeAValidCronExpression(string cronExpression)
            => _cronRegex.IsMatch(cronExpression);
    }
}
