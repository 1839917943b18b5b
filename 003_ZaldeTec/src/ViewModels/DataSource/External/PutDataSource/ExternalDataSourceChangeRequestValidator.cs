/*
 * Validates a data source change request with FluentValidation, reporting failures under the JSON
 * names params and type_id with localized messages.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace ZaldeTec.ViewModels.DataSource.External.PutDataSource;

public sealed class ExternalDataSourceChangeRequestValidator : AbstractValidator<ExternalDataSourceChangeRequest>
{
    /// <summary>
    /// CascadeMode.Stop ends each rule at its first failure; NotEmpty on Params fails both for a
    /// null dictionary and for one with no entries.
    /// </summary>
    public ExternalDataSourceChangeRequestValidator(IStringLocalizer<ZaldeTec.SharedResource> localizer)
    {
        RuleFor(request => request.Params)
            .Cascade(CascadeMode.Stop)
            .NotEmpty()
            .WithName("params")
            .WithMessage(localizer["WrongObjectFormat"]!);

        RuleFor(request => request.TypeId)
            .Cascade(CascadeMode.Stop)
            .NotNull()
            .WithName("type_id")
            .WithMessage(localizer["WrongEnumFormat"]!);
    }
}
