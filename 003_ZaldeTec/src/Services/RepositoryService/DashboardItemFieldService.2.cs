/*
 * Keeps the fields attached to a dashboard item in step with what a caller submits, and handles
 * each field's order and formula expression along the way. SaveAppliedDashboardItemFieldAsync
 * loads the stored fields for one item, deletes those missing from the request, batch-updates
 * those with a non-zero Id and creates those with Id 0. Each step stops at the first error. The
 * work runs inside a TransactionScope that flows across awaits, and the create and update helpers
 * open scopes that join it. Measures with their own formula own an expression, which is created,
 * updated or deleted together with the field. Public measures refer to a shared expression that is
 * only looked up, never changed. Dimensions and measures are each numbered separately by appending
 * after the highest existing order of their kind.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Transactions;

namespace ZaldeTec.Services.RepositoryService;

/// <summary>
/// DashboardItem Field service<br/>
/// Manager for management dashboardItemField and additinal stuffs
/// </summary>
public sealed class DashboardItemFieldService : IDashboardItemFieldService
{
    /// <summary>
    /// DashboardItem Model of service
    /// </summary>
    public sealed record DashboardItemFieldServiceModel
    {
        /// <summary>
        /// Dashboard Item Id
        /// </summary>
        public int DashboardItemId { get; set; }

        /// <summary>
        /// Application Id
        /// </summary>
        public int ApplicationId { get; set; }

        /// <summary>
        /// Fields of DashboardItem
        /// </summary>
        public List<IFieldRepositoryModel> Fields { get; set; }
    };

    /// <summary>
    /// DashboardItem Field Model of service
    /// </summary>
    public sealed record DashboardItemSingleFieldServiceModel
    {
        /// <summary>
        /// DashboardItem Field Model of service
        /// </summary>
        /// <param name="field">Field of DashboardItem</param>
        /// <param name="applicationId">Application Id</param>
        public DashboardItemSingleFieldServiceModel(IFieldRepositoryModel field, int applicationId)
        {
            // The request field object is stored as given, so the create and update paths write
            // Order and ExpressionId back onto the caller's instance.
            Field = field;
            ApplicationId = applicationId;
        }

        /// <summary>
        /// Application Id
        /// </summary>
        public int ApplicationId { get; init; }

        /// <summary>
        /// Field of DashboardItem
        /// </summary>
        public IFieldRepositoryModel Field { get; init; }
    }

    /// <summary>
    /// The field repository does all field reads and writes, and the two expression services handle
    /// formula expressions.
    /// </summary>
    private readonly IDashboardItemFieldRepository _dashboardItemFieldRepository;
    private readonly IModifyExpressionService _modifyExpressionService;
    private readonly IGetExpressionService _getExpressionService;

    /// <summary>
    /// DashboardItem Field service constructor
    /// </summary>
    /// <param name="dashboardItemFieldRepository">DashboardItemField Repository</param>
    /// <param name="modifyExpressionService">modification expression service</param>
    /// <param name="getExpressionService">get expression service</param>
    public DashboardItemFieldService(IDashboardItemFieldRepository dashboardItemFieldRepository,
        IModifyExpressionService modifyExpressionService, IGetExpressionService getExpressionService)
    {
        _dashboardItemFieldRepository = dashboardItemFieldRepository;
        _modifyExpressionService = modifyExpressionService;
        _getExpressionService = getExpressionService;
    }

    public async Task<OperationResult<List<IFieldRepositoryModel>>> SaveAppliedDashboardItemFieldAsync(DashboardItemFieldServiceModel model, CancellationToken cToken = default)
    {
        // The scope is completed only on the success path, so any early return disposes it
        // uncompleted and rolls back deletes, updates and creates already done in this call.
        using var transaction = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

        var result = new List<IFieldRepositoryModel>();

        var dashboardItemFields = await _dashboardItemFieldRepository.GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
        {
            DashboardItemId = new PropertyFilter<int>
            {
                Equal = model.DashboardItemId
            }
        }, cToken);

        // On a load error nothing has been changed yet, and the error is passed through unchanged.
        if (dashboardItemFields.Status == StatusOperation.Error)
            return OperationResult.Error<List<IFieldRepositoryModel>>(dashboardItemFields.Exception!);

        // With no stored fields there is nothing to diff, so every submitted field is created
        // regardless of its Id.
        if (dashboardItemFields.Status == StatusOperation.NotFounded)
        {
            foreach (var field in model.Fields)
            {
                var singleField = await CreateDashboardItemFieldAsync(new DashboardItemSingleFieldServiceModel(field, model.ApplicationId), cToken);

                if (singleField.Status == StatusOperation.Error)
                    return OperationResult.Error<List<IFieldRepositoryModel>>(singleField.Exception!);

                result.Add(singleField.Result!);
            }
        }
        else
        {
            // The diff works on Ids only. Stored fields missing from the request are deleted, and
            // the rest are handled by whether their submitted Id is zero.
            var dashboardItemFieldIds = dashboardItemFields.Result!.Select(s => s.Id).ToList();
            var modelFields = model.Fields.Select(field => field.Id).ToList();

            // Example: stored Ids {5, 7, 9} and submitted Ids {5, 0, 9} give deletions {7},
            // updates for 5 and 9, and one creation for the field with Id 0.
            var deletedFields = dashboardItemFieldIds.Except(modelFields).ToList();

            foreach (var fieldId in deletedFields)
            {
                var deleteResult = await DeleteFieldAsync(fieldId, cToken);

                if (deleteResult.Status == StatusOperation.Error)
                    return OperationResult.Error<List<IFieldRepositoryModel>>(deleteResult.Exception!);
            }

            // Every non-zero Id is sent to the batch update, including Ids that did not appear
            // among the stored fields.
            var updatedFields = model.Fields.Where(field => field.Id != 0).Select(field =>
                new DashboardItemSingleFieldServiceModel(field, model.ApplicationId)).ToArray();

            // The batch update opens no scope of its own, so its writes belong to this method's
            // transaction.
            var updReult = await UpdateItemFieldsAsync(updatedFields, cToken);

            if (updReult.Status == StatusOperation.Error)
                return OperationResult.Error<List<IFieldRepositoryModel>>(updReult.Exception!);

            result.AddRange(updReult.Result);

            // New fields are created one at a time after the updates, so GetMaxOrderAsync sees the
            // rows created earlier in this loop and gives consecutive orders.
            foreach (var field in model.Fields.Where(field => field.Id == 0))
            {
                var singleField = await CreateDashboardItemFieldAsync(new DashboardItemSingleFieldServiceModel(field, model.ApplicationId), cToken);

                if (singleField.Status == StatusOperation.Error)
                    return OperationResult.Error<List<IFieldRepositoryModel>>(singleField.Exception!);

                result.Add(singleField.Result!);
            }
        }

        transaction.Complete();

        return OperationResult.Success(result);
    }

    public async Task<OperationResult<IFieldRepositoryModel>> CreateDashboardItemFieldAsync(DashboardItemSingleFieldServiceModel fieldServiceModel, CancellationToken cToken = default)
    {
        // The default TransactionScopeOption joins an ambient transaction when
        // SaveAppliedDashboardItemFieldAsync is the caller. An uncompleted exit here aborts that
        // outer transaction as well.
        using var transaction = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

        var field = fieldServiceModel.Field;

        if (field is IMeasureRepositoryModel fieldMeasure)
        {
            // A measure keeps an order it already has. Only a missing order is computed, as one
            // past the highest measure order on the same dashboard item.
            if (field.Order is null)
            {
                var maxOrder = await GetMaxOrderAsync(fieldServiceModel.Field, cToken);

                if (maxOrder.Status == StatusOperation.Error)
                    return OperationResult.Error<IFieldRepositoryModel>(maxOrder.Exception!);

                fieldMeasure.Order = maxOrder.Result;
            }
            else
                fieldMeasure.Order = field.Order.Value;

            // A public measure only checks that its referenced expression still exists. A null
            // ExpressionId is looked up as 0. It then creates the field without creating an
            // expression of its own.
            if (fieldMeasure is PublicMeasureRepositoryModel publicMeasure)
            {
                var servicesExpressions = await _getExpressionService.GetPublicFormulasAsync(new ExpressionApplicationReferenceRepositoryFilter
                {
                    ExpressionId = new PropertyFilter<int>
                    {
                        Equal = fieldMeasure.ExpressionId.GetValueOrDefault()
                    }
                }, cToken);

                if (servicesExpressions.Status == StatusOperation.Error)
                    return OperationResult.Error<IFieldRepositoryModel>(servicesExpressions.Exception!);

                // When the shared expression is not found, the reference is cleared and the
                // measure is stored without an expression.
                if (servicesExpressions.Status == StatusOperation.NotFounded)
                    fieldMeasure.ExpressionId = null;

                var result = await _dashboardItemFieldRepository.CreateAsync(fieldMeasure, cToken);

                // Only Success and Error return here. Any other status continues into the formula
                // branch below, which runs with the same field object.
                switch (result.Status)
                {
                    case StatusOperation.Success:
                        transaction.Complete();
                        return OperationResult.Success(result.Result!);
                    case StatusOperation.Error:
                        return OperationResult.Error<IFieldRepositoryModel>(result.Exception!);
                }
            }

            // A measure without formula text is stored with no expression. Otherwise a new
            // expression is created first, so its Id can be written into the field before the
            // field row is inserted.
            if (fieldMeasure.Formula is null)
                fieldMeasure.ExpressionId = null;
            else
            {
                var expResult = await _modifyExpressionService.CreateExpressionAsync(new ExpressionRepositoryModel
                {
                    Title = fieldMeasure.Title,
                    FormulaText = fieldMeasure.Formula!,
                    IsSqlMode = fieldMeasure.IsSqlMode,
                    SaveWithErrors = true
                }, fieldServiceModel.ApplicationId, cToken);

                if (expResult.Status == StatusOperation.Error)
                    return OperationResult.Error<IFieldRepositoryModel>(expResult.Exception!);

                fieldMeasure.ExpressionId = expResult.Result!.Id;
            }

            var result1 = await _dashboardItemFieldRepository.CreateAsync(fieldMeasure, cToken);

            switch (result1.Status)
            {
                case StatusOperation.Success:
                    transaction.Complete();
                    return OperationResult.Success(result1.Result!);
                case StatusOperation.Error:
                    return OperationResult.Error<IFieldRepositoryModel>(result1.Exception!);
            }
        }

        // Unlike a measure, a dimension's order is always recalculated, and any order supplied in
        // the request is overwritten.
        if (fieldServiceModel.Field is DimensionRepositoryModel dimension)
        {
            var maxOrder = await GetMaxOrderAsync(fieldServiceModel.Field, cToken);

            if (maxOrder.Status == StatusOperation.Error)
                return OperationResult.Error<IFieldRepositoryModel>(maxOrder.Exception!);

            dimension.Order = maxOrder.Result;

            var dimensionResult = await _dashboardItemFieldRepository.CreateAsync(dimension, cToken);

            switch (dimensionResult.Status)
            {
                case StatusOperation.Success:
                    transaction.Complete();
                    return OperationResult.Success(dimensionResult.Result!);
                case StatusOperation.Error:
                    return OperationResult.Error<IFieldRepositoryModel>(dimensionResult.Exception!);
            }
        }

        // A field that is neither a measure nor a dimension writes nothing and returns the untyped
        // success result, which carries no field.
        transaction.Complete();

        return OperationResult.Success();
    }

    /// <summary>
    /// Computes the order for a new position: null for system fields, otherwise one past the
    /// highest order among the same item's fields of the same kind. It reads through the public
    /// GetAllWhereAsync, so it sees rows written earlier in the current transaction.
    /// </summary>
    private async Task<OperationResult<int?>> GetMaxOrderAsync(IFieldRepositoryModel fieldServiceModel, CancellationToken cToken = default)
    {
        if (fieldServiceModel.IsSystem)
            return OperationResult.Success<int?>(null);

        var result = await GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
        {
            DashboardItemId = new PropertyFilter<int>
            {
                Equal = fieldServiceModel.DashboardItemId
            }
        }, cToken);

        if (result.Status == StatusOperation.Error)
            return OperationResult.Error<int?>(result.Exception!);

        // An item with no fields starts numbering at 0.
        if (result.Status == StatusOperation.NotFounded || result.Result is null)
            return OperationResult.Success<int?>(0);

        var filteredFields = FilterFieldsByType(result.Result, fieldServiceModel);

        // A missing order counts as 0. Example: measure orders 0, 2 and null give max 2, so the
        // new order is 3. A stored copy of the field itself is included, so re-running this for an
        // existing field moves it past its own old position.
        var maxOrder = filteredFields.Any()
            ? filteredFields.Max(s => s.Order.GetValueOrDefault()) + 1 : 0;

        return OperationResult.Success<int?>(maxOrder);
    }

    private static IFieldRepositoryModel[] FilterFieldsByType(IEnumerable<IFieldRepositoryModel> fields,
        IFieldRepositoryModel fieldServiceModel)
    {
        // The measure arm is tested first. Measures and dimensions are numbered independently, and
        // any other field type gets an empty set, which yields order 0.
        return fieldServiceModel switch
        {
            IMeasureRepositoryModel => fields.OfType<IMeasureRepositoryModel>().ToArray<IFieldRepositoryModel>(),
            DimensionRepositoryModel => fields.OfType<DimensionRepositoryModel>().ToArray<IFieldRepositoryModel>(),
            _ => []
        };
    }

    /// <summary>
    /// Update Single DashboardItem Field
    /// </summary>
    /// <param name="field">single field of DashboardItem</param>
    /// <param name="cToken">cancellation token</param>
    /// <returns>result of operation</returns>
    public async Task<OperationResult<IFieldRepositoryModel>> UpdateItemFieldAsync(DashboardItemSingleFieldServiceModel field, CancellationToken cToken = default)
    {
        // Unlike the batch path below, this single-field update also recalculates the order. Its
        // expression update does not set SaveWithErrors.
        using var transaction = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

        var ex = field.Field;

        if (ex is IMeasureRepositoryModel fieldMeasure)
        {
            if (fieldMeasure is not PublicMeasureRepositoryModel)
            {
                // A request that leaves out the expression reference is filled in from the stored
                // row with the same field Id. This lets the formula update target the existing
                // expression instead of creating a new one.
                if (fieldMeasure.ExpressionId is null or 0)
                {
                    var measureDb = await _dashboardItemFieldRepository.GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
                    {
                        DashboardItemFieldId = new PropertyFilter<int>
                        {
                            Equal = field.Field.Id
                        }
                    }, cToken);

                    if (measureDb.Status == StatusOperation.Error)
                        return OperationResult.Error<IFieldRepositoryModel>(measureDb.Exception!);

                    fieldMeasure.ExpressionId = (measureDb.Result.FirstOrDefault() as IMeasureRepositoryModel)!.ExpressionId;
                }

                var expResult = await _modifyExpressionService.UpdateExpressionAsync(new ExpressionRepositoryModel
                {
                    Title = fieldMeasure.Title,
                    IsSqlMode = fieldMeasure.IsSqlMode,
                    FormulaText = fieldMeasure.Formula!,
                    Id = fieldMeasure.ExpressionId!.Value
                }, field.ApplicationId, cToken);

                if (expResult.Status == StatusOperation.Error)
                    return OperationResult.Error<IFieldRepositoryModel>(expResult.Exception!);

                // The order is recomputed on every update. The stored row of this field is
                // included in the lookup, so the measure is moved to the end of the item's
                // measures.
                var maxOrder = await GetMaxOrderAsync(fieldMeasure, cToken);

                if (maxOrder.Status == StatusOperation.Error)
                    return OperationResult.Error<IFieldRepositoryModel>(maxOrder.Exception!);

                fieldMeasure.Order = maxOrder.Result;

                var updResult = await _dashboardItemFieldRepository.UpdateAsync(fieldMeasure.Id, fieldMeasure, cToken);

                switch (updResult.Status)
                {
                    case StatusOperation.Success:
                        transaction.Complete();
                        return OperationResult.Success(updResult.Result!);
                    case StatusOperation.Error:
                        return OperationResult.Error<IFieldRepositoryModel>(updResult.Exception!);
                }
            }

            // A public measure is returned as it was submitted, and nothing is written for it.
            return OperationResult.Success(field.Field);
        }

        // A dimension update only renumbers the dimension and saves it. It has no expression to
        // maintain.
        if (field.Field is DimensionRepositoryModel)
        {
            var maxOrder = await GetMaxOrderAsync(field.Field, cToken);

            if (maxOrder.Status == StatusOperation.Error)
                return OperationResult.Error<IFieldRepositoryModel>(maxOrder.Exception!);

            field.Field.Order = maxOrder.Result;

            var updResult = await _dashboardItemFieldRepository.UpdateAsync(field.Field.Id, field.Field, cToken);

            switch (updResult.Status)
            {
                case StatusOperation.Success:
                    transaction.Complete();
                    return OperationResult.Success(updResult.Result!);
                case StatusOperation.Error:
                    return OperationResult.Error<IFieldRepositoryModel>(updResult.Exception!);
            }
        }

        transaction.Complete();

        return OperationResult.Success();
    }

    /// <summary>
    /// Used only by the save path, and runs inside the caller's transaction. For each non-public
    /// measure it updates the owned expression in place, recovering a missing ExpressionId from the
    /// stored row. It then saves all submitted fields in one UpdateRangeAsync call, leaving their
    /// orders as submitted.
    /// </summary>
    private async Task<OperationResult<IEnumerable<IFieldRepositoryModel>>> UpdateItemFieldsAsync(IEnumerable<DashboardItemSingleFieldServiceModel> fields, CancellationToken cToken = default)
    {
        var fieldList = new List<IFieldRepositoryModel>();

        foreach(var field in fields)
        {
            var ex = field.Field;

            if (ex is IMeasureRepositoryModel fieldMeasure && fieldMeasure is not PublicMeasureRepositoryModel)
            {
                if (fieldMeasure.ExpressionId is null or 0)
                {
                    var measureDb = await _dashboardItemFieldRepository.GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
                    {
                        DashboardItemFieldId = new PropertyFilter<int>
                        {
                            Equal = field.Field.Id
                        }
                    }, cToken);

                    if (measureDb.Status == StatusOperation.Error)
                        return OperationResult.Error(measureDb.Exception!);

                    fieldMeasure.ExpressionId = (measureDb.Result.FirstOrDefault() as IMeasureRepositoryModel)!.ExpressionId;
                }

                var expResult = await _modifyExpressionService.UpdateExpressionAsync(new ExpressionRepositoryModel
                {
                    Title = fieldMeasure.Title,
                    IsSqlMode = fieldMeasure.IsSqlMode,
                    FormulaText = fieldMeasure.Formula!,
                    Id = fieldMeasure.ExpressionId!.Value,
                    SaveWithErrors = true
                }, field.ApplicationId, cToken);

                if (expResult.Status == StatusOperation.Error)
                    return OperationResult.Error(expResult.Exception!);
            }

            // Dimensions and public measures skip the expression step but are still part of the
            // batch write.
            fieldList.Add(field.Field);
        }

        var updRes = await _dashboardItemFieldRepository.UpdateRangeAsync(fieldList, cToken);

        return updRes.Status == StatusOperation.Error
            ? OperationResult.Error(updRes.Exception!) : OperationResult.Success(updRes.Result);
    }

    /// <summary>
    /// Delete Field From DashboardItem
    /// </summary>
    /// <param name="fieldId">Field id which will be deleted</param>
    /// <param name="cToken">cancellation token</param>
    /// <returns>result of operation</returns>
    public async Task<OperationResult> DeleteFieldAsync(int fieldId, CancellationToken cToken = default)
    {
        // The field is loaded first, because its concrete type decides which repository delete
        // runs and whether an expression is removed as well.
        var filter = new DashboardItemFieldRepositoryFilter
        {
            DashboardItemFieldId = new PropertyFilter<int>
            {
                Equal = fieldId
            }
        };

        var result = await _dashboardItemFieldRepository.GetAllWhereAsync(filter, cToken);

        if (result.Status == StatusOperation.Error)
            return OperationResult.Error(result.Exception!);

        // Only the first matching row is used.
        var fieldEx = result.Result[0];

        switch (fieldEx)
        {
            case DimensionRepositoryModel:
                {
                    await _dashboardItemFieldRepository.DeleteDimensionAsync(fieldId, cToken);

                    return OperationResult.Success();
                }
            // A formula measure owns its expression, so the expression is deleted after the field
            // row. A missing ExpressionId is passed as 0.
            case MeasureFormulaRepositoryModel measureFormulaFieldExModel:
                {
                    await _dashboardItemFieldRepository.DeleteMeasureAsync(fieldId, cToken);

                    var deleteExpressionResult = await _modifyExpressionService.DeleteExpressionAsync(measureFormulaFieldExModel.ExpressionId.GetValueOrDefault(), cToken);

                    return deleteExpressionResult.Status == StatusOperation.Error
                        ? OperationResult.Error(deleteExpressionResult.Exception!)
                        : OperationResult.Success();
                }
            // A public measure only refers to a shared expression, so only the field row is
            // removed.
            case PublicMeasureRepositoryModel:
                {
                    await _dashboardItemFieldRepository.DeleteMeasureAsync(fieldId, cToken);

                    return OperationResult.Success();
                }
        }

        // Any other field type is reported as an error naming the runtime type and id, and no
        // delete is made.
        return OperationResult.Error(new InvalidOperationException(
            $"Unsupported field type: {fieldEx.GetType().Name} for fieldId={fieldId}"));
    }

    /// <summary>
    /// Can Get DashboardItem Field by filter
    /// </summary>
    /// <param name="filter">filter by which the dashboardItemfield will be searched</param>
    /// <param name="cToken">cancellation token</param>
    /// <returns>List of DashboardItemField</returns>
    public Task<OperationResult<List<IFieldRepositoryModel>>> GetAllWhereAsync(DashboardItemFieldRepositoryFilter filter, CancellationToken cToken = default)
    {
        // Passes the query straight through. GetMaxOrderAsync uses it to read sibling fields.
        return _dashboardItemFieldRepository.GetAllWhereAsync(filter, cToken);
    }

    public Task<OperationResult> UpdateDataSetFieldIdAsync(int oldDataSetFieldId, int newDataSetFieldId, CancellationToken cToken = default)
    {
        // Forwarded directly to the repository, which re-points fields from the old data set field
        // id to the new one.
        return _dashboardItemFieldRepository.UpdateDataSetFieldIdAsync(oldDataSetFieldId, newDataSetFieldId, cToken);
    }

    public Task<OperationResult> UpdateDataSetFieldIdAsync(int oldDataSetFieldId, int newDataSetFieldId, int applicationId, CancellationToken cToken = default)
    {
        // Same forwarding as the overload above, with the application id also passed to the
        // repository.
        return _dashboardItemFieldRepository.UpdateDataSetFieldIdAsync(oldDataSetFieldId, newDataSetFieldId, applicationId, cToken);
    }

    public async Task<IReadOnlyList<IFieldRepositoryModel>> GetDashboardItemFieldsByDashboardIdAsync(int dashboardId, CancellationToken cToken)
    {
        // The dashboardId argument is matched against the DashboardItemId filter property.
        var result = await _dashboardItemFieldRepository.GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
        {
            DashboardItemId = new PropertyFilter<int>
            {
                Equal = dashboardId
            }
        }, cToken);

        // A repository error becomes a thrown exception instead of a result. ExceptionDispatchInfo
        // rethrows it with its original stack trace.
        if (result is IOperationResult<List<IFieldRepositoryModel>> { Status: StatusOperation.Error } errorResult)
        {
            ExceptionDispatchInfo.Capture(errorResult.Exception!).Throw();
            // Throw() never returns, but the compiler cannot tell. This statement closes the
            // branch so the method compiles.
            throw errorResult.Exception!;
        }

        // Any status other than success, such as NotFounded, gives an empty list. Otherwise the
        // list is copied into an array.
        return result is not IOperationResult<List<IFieldRepositoryModel>> { IsSuccess: true } successResult
            ? [] : successResult.Result.ToArray();
    }
}
