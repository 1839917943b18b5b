/*
 * Checks an external scheduler change request with FluentValidation. Cron failures show the
 * localized IncorrectCronExpression text plus a fixed English suffix. The increment rules apply
 * only when settings are present.
 */
using FluentValidation;

using Microsoft.Extensions.Localization;

using ZaldeTec.ApiControllers.Etl;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Etl.External.PostScheduler;

public sealed class ExternalEtlSchedulerChangeRequestValidator : AbstractValidator<ExternalEtlSchedulerChangeRequest>
{
    public ExternalEtlSchedulerChangeRequestValidator(IStringLocalizer<EtlApiController> localizer)
    {
        // A null or empty expression fails even when Enabled is false, so every request needs a
        // cron string that Cronos can parse.
        RuleFor(scheduler => scheduler.CronExpression)
            .Must(expression => !string.IsNullOrEmpty(expression)
                             && Cronos.CronExpression.TryParse(expression!, out _))
            .WithMessage(localizer["IncorrectCronExpression"]
                + " (Invalid cron expression format)");

        // The rules inside run only when the settings are not null, so the ! accesses never meet
        // null.
        When(
            scheduler => scheduler.IncrementSettings is not null,
            () =>
            {
                RuleFor(scheduler => scheduler.IncrementSettings!.Type)
                    .IsInEnum();

                // Checked only for the two field modes. ByField with FieldId 0 fails GreaterThan,
                // and ByField never checks FieldOffset.
                RuleFor(scheduler => scheduler.IncrementSettings!.FieldId)
                    .NotNull()
                    .GreaterThan(0)
                    .When(scheduler => scheduler.IncrementSettings!.Type is ExternalIncrementalTransferMode.ByField
                                    or ExternalIncrementalTransferMode.ByFieldAndOffset);

                // The offset must also be above zero, so ByFieldAndOffset with offset 0 is
                // rejected.
                RuleFor(scheduler => scheduler.IncrementSettings!.FieldOffset)
                    .NotNull()
                    .GreaterThan(0)
                    .When(scheduler => scheduler.IncrementSettings!.Type is ExternalIncrementalTransferMode
                        .ByFieldAndOffset);
            });
    }
}
