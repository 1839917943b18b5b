/*
 * Defines the base ETL schedule record and its FluentValidation validator. The validator checks
 * only CronExpression: null or empty fails, and any other value must parse with Cronos.
 */
using Cronos;
using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Etl;

namespace ZaldeTec.ViewModels.Etl;

public sealed class EtlTableSchedulerViewModelValidator : AbstractValidator<EtlTableSchedulerViewModel>
{
	public EtlTableSchedulerViewModelValidator(IStringLocalizer<EtlApiController> localizer)
	{
		RuleFor(sch => sch.CronExpression)
			.Must(expr => !string.IsNullOrEmpty(expr) && CronExpression.TryParse(expr, out _))
			.WithMessage($"{localizer["IncorrectCronExpression"]} (Invalid cron expression format)");
	}
}

/// <summary>
/// Not sealed, because DataSetSchedulerViewModel derives from it.
/// </summary>
public record EtlTableSchedulerViewModel
{
	public bool Enabled { get; init; }

    public string CronExpression { get; init; }

	public string TimeZone { get; init; }
}
