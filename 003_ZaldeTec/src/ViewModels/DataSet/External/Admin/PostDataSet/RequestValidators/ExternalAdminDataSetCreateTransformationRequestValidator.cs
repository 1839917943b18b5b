/*
 * Validates one transformation request: its sort order must be set, and its parameters go through
 * the parameters validator, which in turn checks the nested filters.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet.RequestModels;

namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet.RequestValidators
{
    /// <summary>
    /// Провайдер проверки модели <see cref="ExternalAdminDataSetCreateTransformationRequest"/> для создания нового сет данных <see cref="DataSetsApiController.PostDataSet"/>.
    /// </summary>
    internal sealed class ExternalAdminDataSetCreateTransformationRequestValidator : AbstractValidator<ExternalAdminDataSetCreateTransformationRequest>
    {
        internal ExternalAdminDataSetCreateTransformationRequestValidator(IStringLocalizer<DataSetsApiController> localizer)
        {
            // NotEmpty on an int rejects its default value, so a SortOrder of 0 fails while 1 or
            // -3 passes.
            RuleFor(transformation => transformation.SortOrder).NotEmpty();
            RuleFor(transformation => transformation.TransformationParams).SetValidator(new ExternalAdminDataSetCreateTransformParametersRequestValidator(localizer));
        }
    }
}
