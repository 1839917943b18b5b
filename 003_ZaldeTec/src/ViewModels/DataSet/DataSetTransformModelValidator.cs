using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;

namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// Validates one transformation of a data set, the counterpart for <see cref="DataSetTransformationViewModel"/>
/// of the external transformation request validators: a filter's column name must not hold a
/// prohibited symbol. The sort order is not checked, since internal transformations count from 0.
/// </summary>
public sealed class DataSetTransformModelValidator : AbstractValidator<DataSetTransformationViewModel>
{
    public DataSetTransformModelValidator(IStringLocalizer<DataSetsApiController> localizer)
    {
        // Transformations without parameters or filters pass. Any prohibited symbol anywhere in a
        // filter's column name fails the filter list holding it, e.g. "a;b" or "x[1]".
        When(transformation => transformation.TransformationParams?.Filters != null, () =>
        {
            RuleForEach(transformation => transformation.TransformationParams!.Filters)
                .Must(filters => filters.All(filter => filter.ColumnName.IndexOfAny(ProhibitedSymbolsForColumnName) == -1))
                .WithMessage(localizer["WrongFieldAliasFormat", string.Join(" filter ", ProhibitedSymbolsForColumnName)].ToString());
        });
    }

    /// <summary>
    /// The same symbols the external transformation filter validators reject.
    /// </summary>
    private static readonly char[] ProhibitedSymbolsForColumnName = [';', '"', '\'', '[', ']', '{', '}'];
}
