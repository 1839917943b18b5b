/*
 * Checks each filter request in a list and fails any filter whose column name holds one of a fixed
 * set of prohibited characters, giving a localized message; the parameters validator applies it to
 * its filters.
 */
using System.Collections.Generic;
using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet.RequestModels;

namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet.RequestValidators
{
    /// <summary>
    /// Провайдер проверки модели <see cref="List{ExternalAdminDataSetCreateTransformFilterRequest}"/> для создания нового сет данных <see cref="DataSetsApiController.PostDataSet"/>.
    /// </summary>
    internal sealed class ExternalAdminDataSetCreateTransformFilterRequestValidator : AbstractValidator<List<ExternalAdminDataSetCreateTransformFilterRequest>>
    {
        private static readonly char[] ProhibitedSymbolsForColumnName =
        [
            ';', '"', '\'', '[', ']', '{', '}'
        ];
        
        internal ExternalAdminDataSetCreateTransformFilterRequestValidator(IStringLocalizer<DataSetsApiController> localizer)
        {
            // IndexOfAny returns -1 only when none of the prohibited characters occurs, so
            // "sales_total" passes and "a;b" fails.
            RuleForEach(filters => filters)
            .Must(filter => filter.ColumnName.IndexOfAny(ProhibitedSymbolsForColumnName) == -1)
                .WithMessage(localizer["WrongFieldAliasFormat", string.Join(" filter ", ProhibitedSymbolsForColumnName)]);
        }
    }
}
