using System.Collections.Generic;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Interfaces;
using FluentValidation;

namespace ZaldeTec.ViewModels.UserConnectors
{
    /// <summary>
    /// Represents the input user connector view model.
    /// </summary>
    public sealed class InputUserConnectorViewModel : IUserConnectorViewModel
    {
        /// <summary>
        /// Gets or sets the internal identifier of user connector. This property is a null on creation.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the unique name of user connector. This property is required.
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// Gets or sets the custom description of user connector.
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// Gets or sets if user connection is enabled.
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Gets or sets the user connector type.
        /// </summary>
        public string? Type { get; set; }

        /// <summary>
        /// The connection setting that implementation of connector.
        /// </summary>
        public InputConnectorSettingViewModel? Settings { get; set; }

        /// <summary>
        /// Gets or sets the count of mapped users for user connector.
        /// </summary>
        public int UsersCount { get; set; }

        /// <summary>
        /// Gets or sets the configured attribute mapping..
        /// </summary>
        public Dictionary<string, string>? EntryAttributes { get; set; }

        /// <summary>
        /// Gets or sets cron settings.
        /// </summary>
        public CronSettingsRequest? CronSettings { get; set; }
    }


    /// <summary>
    /// Represents the validation rules for <see cref="InputUserConnectorViewModel"/>.
    /// </summary>
    public class InputUserConnectorViewModelValidator : AbstractValidator<InputUserConnectorViewModel>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InputUserConnectorViewModelValidator"/>.
        /// </summary>
        public InputUserConnectorViewModelValidator()
        {
            // Cron rules run only when CronSettings is present and Type is exactly the enum member
            // name, compared case-sensitively; every other type skips all of them.
            When(x => x.CronSettings != null && x.Type == nameof(UserConnectorType.Ldap), () =>
            {
                // Required even when the connector is disabled. Only the syntax check below
                // depends on IsEnabled.
                RuleFor(x => x.CronSettings!.Expression)
                    .NotEmpty();

                // The gate is the connector's IsEnabled, not CronSettings.IsEnabled.
                RuleFor(x => x.CronSettings!.Expression)
                    .Must(BeAValidCronExpression)
                        .When(x => x.IsEnabled);

                // A null time zone passes, and a time zone on a disabled connector is not checked.
                RuleFor(x => x.CronSettings!.TimeZone)
                    .Custom((timeZone, context) =>
                    {
                        if (timeZone != null && context.InstanceToValidate.IsEnabled)
                        {
                            try
                            {
                                // The id must exist in the host's time-zone database, so the same
                                // value can pass on one host and fail on another.
                                _ = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
                            }
                            catch (TimeZoneNotFoundException ex)
                            {
                                // The exception message becomes the validation message. Exception
                                // types not caught here propagate out of validation.
                                context.AddFailure(ex.Message);
                            }
                            catch (InvalidTimeZoneException ex)
                            {
                                context.AddFailure(ex.Message);
                            }
                        }
                    });
            });
        }

        private static readonly System.Text.RegularExpressions.Regex LegacySpecialCronRegex =
            new(@"^(?:@(annually|yearly|monthly|weekly|daily|hourly|reboot)|@every (\d+(ns|us|µs|ms|s|m|h))+)$",
                System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        private static bool BeAValidCronExpression(string cronExpression)
        {
            if (string.IsNullOrWhiteSpace(cronExpression))
            {
                return false;
            }

            // Cronos uses its own CronFormat enum.
            // Standard covers the classic 5-part expressions (e.g., "* * * * *").
            // IncludeSeconds covers expressions with a seconds field (e.g., "0 * * * * *").
            return Cronos.CronExpression.TryParse(
                       cronExpression,
                       Cronos.CronFormat.Standard,
                       out _)
                   || Cronos.CronExpression.TryParse(
                       cronExpression,
                       Cronos.CronFormat.IncludeSeconds,
                       out _)
                   || LegacySpecialCronRegex.IsMatch(cronExpression);
        }
    }
}
