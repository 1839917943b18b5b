/*
 * Implements IDirectModeValidator by delegating the forbidden-type check to
 * DirectModeValidationConstants. It builds error results by wrapping a
 * DirectModeNotSupportedException, created with the localizer and the source type, in an Error
 * result.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Exceptions.Concrete.DataSet;

namespace ZaldeTec.Infrastructure.Helpers.DirectModeValidation;

public sealed class DirectModeValidator : IDirectModeValidator {
    private readonly IStringLocalizer<SharedResource> _localizer;

    public DirectModeValidator(
        IStringLocalizer<SharedResource> localizer) {
        _localizer = localizer ?? throw new ArgumentNullException(nameof(localizer));
    }

    public bool IsDirectModeForbidden(DataSourceType dataSourceType) {
        return DirectModeValidationConstants.IsDirectModeForbidden(dataSourceType);
    }

    public IOperationResult<int> GetExeptionOperationResult(
        DataSourceType dataSourceType) {
        return OperationResult.Error<int>(
            new DirectModeNotSupportedException(_localizer, dataSourceType));
    }

    /// <summary>
    /// CreateDataSetResponse here is the method's own type parameter, so this overload builds the
    /// same error for whatever result type the caller names.
    /// </summary>
    public IOperationResult<CreateDataSetResponse>
        GetExeptionOperationResult<CreateDataSetResponse>(
            DataSourceType dataSourceType) {
        return OperationResult.Error<CreateDataSetResponse>(
            new DirectModeNotSupportedException(_localizer, dataSourceType));
    }
}
