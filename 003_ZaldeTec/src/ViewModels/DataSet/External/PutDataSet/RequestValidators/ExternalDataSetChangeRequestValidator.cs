/*
 * Top-level validator for a data set change request: it checks the name, then hands each field and
 * each transformation to its own child validator, and the transformation validator goes on to
 * validate parameters and filters.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.Core.Configuration;
using ZaldeTec.ViewModels.DataSet.External.PutDataSet.RequestModels;

namespace ZaldeTec.ViewModels.DataSet.External.PutDataSet.RequestValidators;

public sealed class ExternalDataSetChangeRequestValidator : AbstractValidator<ExternalDataSetChangeRequest>
{
    public ExternalDataSetChangeRequestValidator(IStringLocalizer<DataSetsApiController> localizer)
    {
        RuleFor(request => request.Name)
            .NotEmpty()
            .WithMessage(localizer["DataSetNameIsRequired"].ToString())
            .Must(name => name?.IndexOfAny(Constants.WRONG_SYMBOLS_FOR_DATASET_NAME) == -1)
            .WithMessage(localizer["WrongDataSetNameFormat", string.Join(' ', Constants.WRONG_SYMBOLS_FOR_DATASET_NAME)].ToString());

        RuleForEach(request => request.Fields)
            .SetValidator(new ExternalDataSetChangeFieldRequestValidator(localizer));

        RuleForEach(request => request.Transformations)
            .SetValidator(new ExternalDataSetChangeTransformationRequestValidator(localizer));
    }
}
