/*
 * Validates a data set schedule by requiring a non-empty cron expression that Cronos can parse;
 * failures return a localized message with a fixed English suffix.
 */
using Cronos;
using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Etl;

namespace ZaldeTec.ViewModels.Etl;

public sealed class DataSetSchedulerViewModelValidator : AbstractValidator<DataSetSchedulerViewModel>
{
    public DataSetSchedulerViewModelValidator(IStringLocalizer<EtlApiController> localizer) =>
        RuleFor(sch => sch.CronExpression)
        .Must(expr => !string.IsNullOrEmpty(expr) && CronExpression.TryParse(expr, out _))
        .WithMessage(localizer["IncorrectCronExpression"] + " (Invalid cron expression format)");
}
