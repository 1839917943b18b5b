/*
 * Validates transformation parameters by handing each entry of Filters to the filter-list
 * validator, so the column-name check reaches every nested filter.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet.RequestModels;

namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet.RequestValidators
{
    /// <summary>
    /// Провайдер проверки модели <see cref="ExternalAdminDataSetCreateTransformParametersRequest"/> для создания нового сет данных <see cref="DataSetsApiController.PostDataSet"/>.
    /// </summary>
    internal sealed class ExternalAdminDataSetCreateTransformParametersRequestValidator : AbstractValidator<ExternalAdminDataSetCreateTransformParametersRequest>
    {
        internal ExternalAdminDataSetCreateTransformParametersRequestValidator(IStringLocalizer<DataSetsApiController> localizer)
        {
            // Each element of Filters is itself a list of filter requests, which matches the
            // validator's type; the same localizer is passed through, so messages come from one
            // resource.
            RuleForEach(transformationParams => transformationParams.Filters)
                .SetValidator(new ExternalAdminDataSetCreateTransformFilterRequestValidator(localizer));
        }
    }
}
