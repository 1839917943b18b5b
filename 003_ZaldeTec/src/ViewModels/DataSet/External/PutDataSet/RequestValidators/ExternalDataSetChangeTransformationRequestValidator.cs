/*
 * Validates one transformation step: its sort order and, through the parameters validator, its
 * filters.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.ViewModels.DataSet.External.PutDataSet.RequestModels;

namespace ZaldeTec.ViewModels.DataSet.External.PutDataSet.RequestValidators;

internal sealed class ExternalDataSetChangeTransformationRequestValidator : AbstractValidator<ExternalDataSetChangeTransformationRequest>
{
    internal ExternalDataSetChangeTransformationRequestValidator(IStringLocalizer<DataSetsApiController> localizer)
    {
        // NotEmpty on an int rejects the default 0, so the sort order must be nonzero.
        RuleFor(transformation => transformation.SortOrder)
            .NotEmpty();

        // FluentValidation skips child validators for a null value, so missing parameters pass.
        RuleFor(transformation => transformation.TransformationParams)
            .SetValidator(new ExternalDataSetChangeTransformParametersRequestValidator(localizer));
    }
}
