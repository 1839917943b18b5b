/*
 * Gathers the direct-mode rules in one injectable service. It checks whether a data source type
 * rejects direct mode and checks a data set's mode against a creation restriction. It also builds
 * error operation results that carry a localized DirectModeNotSupportedException. The required
 * localizer is its only state.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete.DataSet;

namespace ZaldeTec.Infrastructure.Helpers.DirectModeValidation;

public sealed class DirectModeValidator : IDirectModeValidator
{
    private readonly IStringLocalizer<SharedResource> _localizer;

    public DirectModeValidator(IStringLocalizer<SharedResource> localizer)
    {
        _localizer = localizer ?? throw new ArgumentNullException(nameof(localizer));
    }

    public bool IsDirectModeForbidden(DataSourceType dataSourceType) =>
        DirectModeValidationConstants.IsDirectModeForbidden(dataSourceType);

    /// <summary>
    /// Always builds an error result and does not itself consult IsDirectModeForbidden.
    /// </summary>
    public IOperationResult<int> GetExeptionOperationResult(DataSourceType dataSourceType) =>
        OperationResult.Error<int>(new DirectModeNotSupportedException(_localizer, dataSourceType));

    /// <summary>
    /// CreateDataSetResponse here is a generic type parameter, so the caller picks the result type.
    /// </summary>
    public IOperationResult<CreateDataSetResponse> GetExeptionOperationResult<CreateDataSetResponse>(DataSourceType dataSourceType) =>
        OperationResult.Error<CreateDataSetResponse>(new DirectModeNotSupportedException(_localizer, dataSourceType));

    /// <summary>
    /// Any restriction value outside the three named ones counts as incompatible. For example,
    /// OnlyDataTransfer with isDirect true gives false, and None accepts both modes.
    /// </summary>
    public bool IsDataSetModeCompatible(DatasetCreationRestriction restriction, bool isDirect) =>
        restriction switch
        {
            DatasetCreationRestriction.None => true,
            DatasetCreationRestriction.OnlyDirect => isDirect,
            DatasetCreationRestriction.OnlyDataTransfer => !isDirect,
            _ => false,
        };
}
