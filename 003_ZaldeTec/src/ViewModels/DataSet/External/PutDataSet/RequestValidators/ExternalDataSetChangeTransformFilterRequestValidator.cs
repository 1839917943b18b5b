/*
 * Checks every filter in one list of transformation filters and rejects a filter whose column name
 * contains any of seven prohibited characters.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.ViewModels.DataSet.External.PutDataSet.RequestModels;

namespace ZaldeTec.ViewModels.DataSet.External.PutDataSet.RequestValidators;

internal sealed class ExternalDataSetChangeTransformFilterRequestValidator :
    AbstractValidator<List<ExternalDataSetChangeTransformFilterRequest>>
{
    internal ExternalDataSetChangeTransformFilterRequestValidator(IStringLocalizer<DataSetsApiController> localizer)
    {
        RuleForEach(filters => filters)
            .Must(filter => filter.ColumnName.IndexOfAny(ProhibitedSymbolsForColumnName) == -1)
            .WithMessage(localizer["WrongFieldAliasFormat", string.Join(" filter ", ProhibitedSymbolsForColumnName)].ToString());
    }

    /// <summary>
    /// Static, so it is initialized before the constructor builds the rule above, even though it is
    /// declared after it.
    /// </summary>
    private static readonly char[] ProhibitedSymbolsForColumnName = [';', '"', '\'', '[', ']', '{', '}'];
}
