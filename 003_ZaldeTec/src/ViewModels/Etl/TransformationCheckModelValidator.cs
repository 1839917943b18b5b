/*
 * Requires a non-empty DataSourceId and checks every transformation with
 * DataSetTransformModelValidator. That validator is given the same localizer for its messages.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.ViewModels.Etl;

public sealed class TransformationCheckModelValidator : AbstractValidator<TransformationCheckViewModel>
{
    public TransformationCheckModelValidator(IStringLocalizer<DataSetsApiController> localizer)
    {
        RuleFor(x => x.DataSourceId)
            .NotEmpty();
        
        RuleForEach(x => x.Transformations)
            .SetValidator(new DataSetTransformModelValidator(localizer));
    }
}
