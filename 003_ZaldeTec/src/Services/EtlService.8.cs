/*
 * Builds the incremental-load context for a scheduled data set from its increment settings. The
 * method first rejects a request with no settings, a MonetDB default warehouse, or a table without
 * the required parameter row. It then picks a context type by the runtime type of the settings.
 * Field-based settings pass a validator and then ValidateFieldAsync before their context is
 * returned, while any other settings get a bare context. Failures come back as error results,
 * except a null input model, which throws.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using ZaldeTec.DataHandlers.IncrementalLoad.POCO;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Etl.IncrementSettings;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services;

public sealed partial class EtlService : IEtlService
{
    public async Task<IOperationResult<IIncrementalContext>> GetIncrementalContextAsync(DataSetSchedulerViewModel inputModel, CancellationToken cToken)
    {
        IOperationResult<IIncrementalContext> returnModel;
        ArgumentNullException.ThrowIfNull(inputModel);
        var etlTableId = inputModel.EtlTableId;

        // Missing settings count as not found rather than as an error, so callers can tell the two
        // outcomes apart.
        if(inputModel.IncrementSettings is null)
            return OperationResult.NotFound<IIncrementalContext>();
        
        // Incremental loading is refused outright when the default warehouse handler is MonetDB,
        // before any database query runs.
        if(_dataHandlersService.GetDefaultDataWarehouseHandler().Type == DataSourceType.MONETDB)
            return OperationResult.Error<IIncrementalContext>(new Exception(string.Format(_localizer["NotImplementedForDwh"].Value, DataSourceType.MONETDB)));

        // The table needs a parameter row named hasLowCardinalityTypes whose value is the string
        // "False", which is what false.ToString() yields. A missing row and a row with any other
        // value both lead to this error.
        if(!_db.DataSetParameters.Any(p => p.EtlTableId == etlTableId && p.Name == "hasLowCardinalityTypes" && p.Value == false.ToString()))
            return OperationResult.Error<IIncrementalContext>(new InvalidOperationException(_localizer["IncrementalScheduleWithoutFirstLoadDisallow"].Value));

        // Type patterns are tried top to bottom, so the first case whose type matches the settings
        // object handles it.
        switch(inputModel.IncrementSettings)
        {   
            case IncrementSettingsWithFieldAndOffsetViewModel model:
                var incrementalValidator = new IncrementalSettingsWithFieldAndOffsetValidator();
                var validationResult = await incrementalValidator.ValidateAsync(model, cToken);

                // All validator errors are joined with newlines into the message of a single
                // exception.
                if (!validationResult.IsValid)
                    return OperationResult.Error<IIncrementalContext>(new Exception(string.Join('\n', validationResult.Errors)));
                    
                IIncrementalContext context = new IncrementalContextWithFieldAndOffset
                {
                    SourceDataSetId      = etlTableId,
                    IncrementalFieldId   = model.FieldId,
                    Offset               = model.FieldOffset
                };

                var incrementalContext = context as IIncrementalCombineContext;
                var validateResult = await ValidateFieldAsync(etlTableId, incrementalContext, _localizer, cToken);   
            
                // Only the Exception status turns into an error, so any other status from
                // ValidateFieldAsync returns the built context as a success.
                returnModel =  validateResult.Status == StatusOperation.Exception
                                ? OperationResult.Error<IIncrementalContext>(validateResult.Exception)
                                : OperationResult.Success<IIncrementalContext>(context);                                          
            break;

            case IncrementSettingsWithFieldViewModel model:
                var fieldValidator     = new IncrementalSettingsWithFieldValidator();
                validationResult       = await fieldValidator.ValidateAsync(model, cToken);

                if (!validationResult.IsValid)
                    return OperationResult.Error<IIncrementalContext>(new Exception(string.Join('\n', validationResult.Errors)));

                context =  new IncrementalContextWithField
                {
                    SourceDataSetId      = etlTableId,
                    IncrementalFieldId   = model.FieldId
                };

                incrementalContext = context as IIncrementalCombineContext;
                validateResult = await ValidateFieldAsync(etlTableId, incrementalContext, _localizer, cToken);   
            
                returnModel =  validateResult.Status == StatusOperation.Exception
                                ? OperationResult.Error<IIncrementalContext>(validateResult.Exception)
                                : OperationResult.Success<IIncrementalContext>(context);
            break;

            // Any other settings type gets a context that carries only the source table id, with
            // no validation.
            default:
                context = new IncrementalContext
                {
                    SourceDataSetId = etlTableId
                };
                returnModel = OperationResult.Success<IIncrementalContext>(context);
            break;
        }

        return returnModel;
    }
}
