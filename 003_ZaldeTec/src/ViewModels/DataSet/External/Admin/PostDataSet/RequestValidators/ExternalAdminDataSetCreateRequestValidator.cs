/*
 * Validates the top-level admin create request. It checks the name and passes each field and
 * transformation to its own child validator, which shares the same localizer.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.Core.Configuration;

namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet.RequestValidators;

public sealed class ExternalAdminDataSetCreateRequestValidator : AbstractValidator<ExternalAdminDataSetCreateRequest>
{
    public ExternalAdminDataSetCreateRequestValidator(IStringLocalizer<DataSetsApiController> localizer)
    {
        // The name must not be empty and must contain none of the characters in
        // Constants.WRONG_SYMBOLS_FOR_DATASET_NAME, which IndexOfAny checks.
        RuleFor(request => request.Name)
            .NotEmpty()
            .WithMessage(localizer["DataSetNameIsRequired"].ToString())
            .Must((name) => name?.IndexOfAny(Constants.WRONG_SYMBOLS_FOR_DATASET_NAME) == -1)
            .WithMessage(localizer["WrongDataSetNameFormat", String.Join(' ', Constants.WRONG_SYMBOLS_FOR_DATASET_NAME)].ToString());

        // One child validator instance is created here and applied to every element.
        RuleForEach(request => request.Fields)
            .SetValidator(new ExternalAdminDataSetCreateFieldRequestValidator(localizer));

        RuleForEach(request => request.Transformations)
            .SetValidator(new ExternalAdminDataSetCreateTransformationRequestValidator(localizer));
    }
}
