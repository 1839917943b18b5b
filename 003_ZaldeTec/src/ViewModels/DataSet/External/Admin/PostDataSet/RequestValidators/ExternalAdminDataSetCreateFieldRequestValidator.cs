/*
 * Checks one field of the admin create request with FluentValidation and takes its error messages
 * from the localized resources of the data-sets controller.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet.RequestModels;

namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet.RequestValidators;

internal sealed class ExternalAdminDataSetCreateFieldRequestValidator : AbstractValidator<ExternalAdminDataSetCreateFieldRequest>
{
    internal ExternalAdminDataSetCreateFieldRequestValidator(IStringLocalizer<DataSetsApiController> localizer)
    {
        RuleFor(field => field.DataType).IsInEnum();
        RuleFor(field => field.FieldType).IsInEnum();
        // A null or empty alias fails NotEmpty. A null alias also fails the symbol check, because
        // null compared with -1 is false. The error lists the prohibited symbols separated by
        // spaces.
        RuleFor(field => field.ColumnAlias)
            .NotEmpty()
            .WithMessage(localizer["FieldAliasRequired"].ToString())
            .Must((alias) => alias?.IndexOfAny(Constants.ProhibitedDatasetFieldNamesSymbols) == -1)
            .WithMessage((field) => localizer["WrongFieldAliasFormatWithField", field.ColumnAlias, String.Join(' ', Constants.ProhibitedDatasetFieldNamesSymbols)].ToString());
        // The length limit is exclusive: 199 characters pass and 200 fail. A null alias passes
        // this rule.
        RuleFor(field => field.ColumnAlias)
            .Must((alias) => alias is null || alias.Length < 200)
            .WithMessage((field) => localizer["LongColumnNameOrAlias", field.ColumnAlias, 200].ToString());
    }
}
