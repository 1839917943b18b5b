/*
 * Validates transformation parameters by treating Filters as a collection of filter lists and
 * passing each list to the filter list validator, so every filter in every list gets the column
 * name check.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.ViewModels.DataSet.External.PutDataSet.RequestModels;

namespace ZaldeTec.ViewModels.DataSet.External.PutDataSet.RequestValidators;

internal sealed class ExternalDataSetChangeTransformParametersRequestValidator :
    AbstractValidator<ExternalDataSetChangeTransformParametersRequest>
{
    internal ExternalDataSetChangeTransformParametersRequestValidator(IStringLocalizer<DataSetsApiController> localizer)
    {
        RuleForEach(parameters => parameters.Filters)
            .SetValidator(new ExternalDataSetChangeTransformFilterRequestValidator(localizer));
    }
}
