/*
 * FluentValidation rules for one field of the external change request, with messages taken from
 * the data sets API localizer.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.Core.Configuration;
using ZaldeTec.ViewModels.DataSet.External.PutDataSet.RequestModels;

namespace ZaldeTec.ViewModels.DataSet.External.PutDataSet.RequestValidators;

internal sealed class ExternalDataSetChangeFieldRequestValidator : AbstractValidator<ExternalDataSetChangeFieldRequest>
{
    internal ExternalDataSetChangeFieldRequestValidator(IStringLocalizer<DataSetsApiController> localizer)
    {
        // DataType and FieldType must be values defined in their enum types.
        RuleFor(@field => @field.DataType).IsInEnum();
        RuleFor(@field => @field.FieldType).IsInEnum();
        // Under the library's default cascade, every alias rule runs. A null alias fails both
        // NotEmpty and the symbol check, because null compared with -1 is false. A prohibited
        // symbol also fails, and so does a length of 200 or more, so 199 characters pass.
        RuleFor(@field => @field.ColumnAlias).NotEmpty().WithMessage(localizer["FieldAliasRequired"].ToString())
            .Must((@alias) => @alias?.IndexOfAny(Constants.ProhibitedDatasetFieldNamesSymbols) == -1)
                .WithMessage((@field) => localizer["WrongFieldAliasFormatWithField", @field.ColumnAlias, string.Join(' ', Constants.ProhibitedDatasetFieldNamesSymbols)].ToString())
            .Must((@alias) => @alias is null || @alias.Length < 200)
                .WithMessage((@field) => localizer["LongColumnNameOrAlias", @field.ColumnAlias, 200].ToString());
    }
}
