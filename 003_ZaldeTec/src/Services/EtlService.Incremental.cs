/*
 * Turns the increment settings of a data-set schedule into an incremental-load context, or into a
 * failed result explaining why it cannot be built. Checks run in a fixed order: missing settings,
 * then the default warehouse type, then a stored data-set parameter, then validation specific to
 * the settings type. Settings that name a field also have that field checked through
 * ValidateFieldAsync before the context is returned.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using ZaldeTec.DataHandlers.IncrementalLoad.POCO;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Etl.IncrementSettings;

namespace ZaldeTec.Services;

public sealed partial class EtlService
{
    public async Task<IOperationResult<IIncrementalContext?>> ValidateIncrementSettingsAsync(
        DataSetSchedulerViewModel inputModel, CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(inputModel);
        var etlTableId = inputModel.EtlTableId;

        // Missing settings give NotFound rather than Error, and this happens before any warehouse
        // or database check.
        if (inputModel.IncrementSettings == null)
            return OperationResult.NotFound<IIncrementalContext?>();

        // Incremental loads are implemented for the ClickHouse and PostgreSQL warehouses only (the
        // warehouse types this line has; there is no SSAS warehouse type here).
        var dwhType = _dataHandlersService.GetDefaultDataWarehouseHandler().Type;
        if (dwhType is not (DataSourceType.Clickhouse or DataSourceType.PostgreSQL))
            return OperationResult.Error<IIncrementalContext?>(
                new Exception(string.Format(_localizer["NotImplementedForDwh"].Value, dwhType)));

        // Requires a stored parameter row for this table named "hasLowCardinalityTypes" whose
        // value is the text false.ToString() produces ("False"); if no such row exists, scheduling
        // is refused.
        if (!_db.DataSetParameters.Any(p =>
                p.EtlTableId == etlTableId &&
                p.Name == "hasLowCardinalityTypes" &&
                p.Value == false.ToString()))
            return OperationResult.Error<IIncrementalContext?>(new InvalidOperationException(
                _localizer["IncrementalScheduleWithoutFirstLoadDisallow"].Value));

        // Cases are tried top to bottom and the first type pattern that matches wins.
        switch (inputModel.IncrementSettings)
        {
            case IncrementSettingsWithFieldAndOffsetViewModel model:
            {
                var validationResult =
                    await new IncrementalSettingsWithFieldAndOffsetValidator().ValidateAsync(model, cToken);
                // All validator errors are joined with newline characters into the message of a
                // single exception.
                if (!validationResult.IsValid)
                    return OperationResult.Error<IIncrementalContext?>(
                        new Exception(string.Join('\n', validationResult.Errors)));

                IIncrementalContext incContext = new IncrementalContextWithFieldAndOffset
                {
                    SourceDataSetId = etlTableId,
                    IncrementalFieldId = model.FieldId,
                    Offset = model.FieldOffset
                };

                // The context is passed through an as-cast to IIncrementalCombineContext. Only an
                // Exception status fails the whole call; any other status from the field check
                // counts as success.
                var validateFieldTypeResult =
                    await ValidateFieldAsync(etlTableId, incContext as IIncrementalCombineContext, _localizer, cToken);

                // On failure, the field check's own exception is passed on unchanged in the error
                // result.
                return validateFieldTypeResult.Status == StatusOperation.Exception
                    ? OperationResult.Error<IIncrementalContext?>(validateFieldTypeResult.Exception)
                    : OperationResult.Success<IIncrementalContext?>(incContext);
            }
            case IncrementSettingsWithFieldViewModel model:
            {
                var validationResult = await new IncrementalSettingsWithFieldValidator().ValidateAsync(model, cToken);
                if (!validationResult.IsValid)
                    return OperationResult.Error<IIncrementalContext?>(
                        new Exception(string.Join('\n', validationResult.Errors)));

                IIncrementalContext incContext = new IncrementalContextWithField
                {
                    SourceDataSetId = etlTableId,
                    IncrementalFieldId = model.FieldId
                };

                var validateFieldTypeResult =
                    await ValidateFieldAsync(etlTableId, incContext as IIncrementalCombineContext, _localizer, cToken);

                return validateFieldTypeResult.Status == StatusOperation.Exception
                    ? OperationResult.Error<IIncrementalContext?>(validateFieldTypeResult.Exception)
                    : OperationResult.Success<IIncrementalContext?>(incContext);
            }
            // Any other settings type is accepted without validation, and its context carries only
            // the source data-set id.
            default:
            {
                IIncrementalContext incContext = new IncrementalContext
                {
                    SourceDataSetId = etlTableId
                };

                return OperationResult.Success<IIncrementalContext?>(incContext);
            }
        }
    }
}
