/*
 * Manages the stored fields (measures and dimensions) of a dashboard item and keeps each measure's
 * formula expression in step with its field row. SaveAppliedDashboardItemFieldAsync is the main
 * path. It matches a submitted field list against the stored one by Id, deleting fields that were
 * dropped, bulk-updating those with a non-zero Id and creating those with Id 0, all inside one
 * TransactionScope that the per-field create scopes join. Create and single update set display
 * order per field kind through GetMaxOrderAsync, and non-public measures create or update an
 * expression before the field row is written. Deletion picks its method by concrete field type,
 * and a formula measure's delete also removes its expression.
 */
using System.Linq.Expressions;
using System.Transactions;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Core.Query.Filters;

namespace ZaldeTec.Services.RepositoryService;

public sealed class DashboardItemFieldService : IDashboardItemFieldService
{
    private readonly IDashboardItemFieldRepository _dashboardItemFieldRepository;
    private readonly IModifyExpressionService _modifyExpressionService;
    /// <summary>
    /// Used only to look up public formulas when a public measure is created.
    /// </summary>
    private readonly IGetExpressionService _getExpressionService;
    /// <summary>
    /// Read only by GetAllWhereApplicationDataContainer, which filters its DashboardItemFields in
    /// memory instead of querying the repository.
    /// </summary>
    private readonly IApplicationDataContainer _applicationDataContainer;

    public DashboardItemFieldService(IDashboardItemFieldRepository dashboardItemFieldRepository, IModifyExpressionService modifyExpressionService, IGetExpressionService getExpressionService,
        IApplicationDataContainer applicationDataContainer)
    {
        _dashboardItemFieldRepository = dashboardItemFieldRepository;
        _modifyExpressionService = modifyExpressionService;
        _getExpressionService = getExpressionService;
        _applicationDataContainer = applicationDataContainer;
    }

    /// <summary>
    /// Input for SaveAppliedDashboardItemFieldAsync. A null Fields creates nothing when the item
    /// has no stored fields, but gives an ArgumentNullException error when it has some. An empty
    /// list deletes every stored field of the item.
    /// </summary>
    public sealed record DashboardItemFieldServiceModel
    {
        public required int DashboardItemId { get; set; }

        public required int ApplicationId { get; set; }

        public List<IFieldRepositoryModel>? Fields { get; set; }
    }

    /// <summary>
    /// Pairs one field with the application Id that the expression service needs when a measure's
    /// formula is created or updated.
    /// </summary>
    public sealed record DashboardItemSingleFieldServiceModel
    {
        public DashboardItemSingleFieldServiceModel(IFieldRepositoryModel field, int applicationId)
        {
            Field = field;
            ApplicationId = applicationId;
        }

        public int ApplicationId { get; init; }
        public IFieldRepositoryModel Field { get; init; }
    }

    /// <summary>
    /// Reconciles by Id. Example: stored ids 5, 6, 7 and submitted ids 5, 5, 0, 7 become 5, 0, 0, 7
    /// after normalizing. Field 6 is deleted, 5 and 7 are updated, and the two zero-Id fields are
    /// created. The returned list holds the updated fields first, then the created ones.
    /// </summary>
    public async Task<OperationResult<List<IFieldRepositoryModel>>> SaveAppliedDashboardItemFieldAsync(DashboardItemFieldServiceModel model, CancellationToken cToken = default)
    {
        // Normalize duplicated Ids (e.g. "Replace All" cloning the same field to all rows)
        NormalizeDuplicatedFieldIds(model);

        // Every early return below leaves this scope without Complete, so disposing it rolls back
        // the deletes, updates and inserts already made. The nested scopes in the helpers join
        // this ambient transaction, so their own Complete calls commit nothing by themselves.
        using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

        var fieldList = new List<IFieldRepositoryModel>();

        var fieldsOfTheItem = (await GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
        {
            DashboardItemId = new PropertyFilter<int>
            {
                Equal = model.DashboardItemId
            }
        }, cToken)).ToList();

        // An item with no stored fields takes the insert-only path: every submitted field goes
        // through creation, whatever its Id.
        if (fieldsOfTheItem.Count == 0)
        {
            foreach (var field in model.Fields ?? [])
            {
                var createResult = await CreateDashboardItemFieldAsync(new DashboardItemSingleFieldServiceModel(field, model.ApplicationId), cToken);
                if (createResult.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error<List<IFieldRepositoryModel>>(createResult.Exception);
                }
                fieldList.Add(createResult.Result!);
            }
        }
        else if (model.Fields is null)
        {
            return OperationResult.Error<List<IFieldRepositoryModel>>(new ArgumentNullException(nameof(model.Fields)));
        }
        else
        {
            var oldFields = fieldsOfTheItem.Select(s => s.Id).ToList();
            var newFields = model.Fields.Select(field => field.Id).ToList();
            // Stored Ids that are missing from the submission are deleted. Zero Ids in newFields
            // never match a stored Id, so they cause no deletion.
            var fieldsIdsToDelete = oldFields.Except(newFields).ToList();

            foreach (var fieldId in fieldsIdsToDelete)
            {
                // DeleteFieldAsync returns NotFound when the row is already gone, and only an
                // Exception status aborts here.
                var deleteResult = await DeleteFieldAsync(fieldId, cToken);
                if (deleteResult.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error<List<IFieldRepositoryModel>>(deleteResult.Exception);
                }
            }

            // Update existing fields (explicitly exclude any fields with Id == 0; new fields are inserted below)
            var fieldsToUpdate = model.Fields
                .Where(field => field.Id != 0 && field is not IMeasureRepositoryModel { ExpressionId: -1 })
                .Select(field => new DashboardItemSingleFieldServiceModel(field, model.ApplicationId))
                .ToArray();

            // A measure with ExpressionId -1 and a non-zero Id is left out of the update. Its Id
            // is still in newFields, so it is not deleted either: it stays as stored and does not
            // appear in the returned list. The bulk update does not recompute Order.
            var updateItemFieldRangeResult = await UpdateItemFieldsAsync(fieldsToUpdate, cToken);
            if (updateItemFieldRangeResult.Status == StatusOperation.Exception)
            {
                // If updating fails, return the error
                return OperationResult.Error<List<IFieldRepositoryModel>>(updateItemFieldRangeResult.Exception);
            }

            // Add the updated fields to the list
            fieldList.AddRange(updateItemFieldRangeResult.Result);

            // Insert new fields (Id == 0)
            foreach (var field in model.Fields.Where(field => field.Id == 0))
            {
                var singleResult = await CreateDashboardItemFieldAsync(new DashboardItemSingleFieldServiceModel(field, model.ApplicationId), cToken);
                if (singleResult.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error<List<IFieldRepositoryModel>>(singleResult.Exception);
                }
                fieldList.Add(singleResult.Result!);
            }
        }

        // Marks the transaction for commit when the scope is disposed at the end of the method.
        scope.Complete();
        return OperationResult.Success(fieldList);
    }

    /// <summary>
    /// Normalizes FlatDataKey, fills in a missing Order, resolves the measure's expression link,
    /// then inserts the row. Fields that are neither measures nor DimensionRepositoryModel are not
    /// stored, and a plain OperationResult.Success() is returned for them.
    /// </summary>
    public async Task<OperationResult<IFieldRepositoryModel>> CreateDashboardItemFieldAsync(DashboardItemSingleFieldServiceModel fieldServiceModel,
        CancellationToken cToken = new CancellationToken())
    {
        using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

        // The key is stored without its prefix, and UpdateItemFieldsAsync applies the same
        // normalization.
        fieldServiceModel.Field.FlatDataKey = ConditionalService.GetFlatDataKeyWithoutPrefix(fieldServiceModel.Field.FlatDataKey);

        // An explicit Order, including 0, is kept. Only a null Order is computed as one past the
        // largest order of the same kind.
        var order = fieldServiceModel.Field.Order.HasValue
            ? OperationResult.Success<int?>(fieldServiceModel.Field.Order.Value)
            : await GetMaxOrderAsync(fieldServiceModel.Field, cToken);
        if (order.Status == StatusOperation.Exception)
        {
            return OperationResult.Error<IFieldRepositoryModel>(order.Exception);
        }

        fieldServiceModel.Field.Order = order.Result;

        if (fieldServiceModel.Field is IMeasureRepositoryModel fieldMeasure)
        {
            if (fieldMeasure is PublicMeasureRepositoryModel)
            {
                // A null ExpressionId is queried as 0. Only Exception aborts. NotFound clears the
                // link so the measure is stored without an expression, and any other status keeps
                // the ExpressionId as given.
                var expressionApplicationReference = await _getExpressionService.GetPublicFormulasAsync(new ExpressionApplicationReferenceRepositoryFilter
                {
                    ExpressionId = new PropertyFilter<int>
                    {
                        Equal = fieldMeasure.ExpressionId ?? 0
                    }
                }, cToken);

                if (expressionApplicationReference.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error<IFieldRepositoryModel>(expressionApplicationReference.Exception);
                }

                if (expressionApplicationReference.Status == StatusOperation.NotFound)
                {
                    fieldMeasure.ExpressionId = null;
                }
            }
            else
            {
                // A measure without formula text is stored with no expression. Otherwise a new
                // expression is created and its Id is linked.
                if (fieldMeasure.Formula is null)
                {
                    fieldMeasure.ExpressionId = null;
                }
                else
                {
                    // SaveWithErrors is passed as true, and the new expression's Id becomes the
                    // measure's ExpressionId.
                    var createExpressionResult = await _modifyExpressionService.CreateExpressionAsync(new ExpressionRepositoryModel
                    {
                        Title = fieldMeasure.Title,
                        FormulaText = fieldMeasure.Formula,
                        IsSqlMode = fieldMeasure.IsSqlMode,
                        SaveWithErrors = true
                    }, fieldServiceModel.ApplicationId, cToken);

                    if (createExpressionResult.Status == StatusOperation.Exception)
                    {
                        return OperationResult.Error<IFieldRepositoryModel>(createExpressionResult.Exception);
                    }

                    fieldMeasure.ExpressionId = createExpressionResult.Result.Id;
                }
            }

            // The repository result is returned without a status check, and exceptions from the
            // repository are not caught here.
            var createMeasureResult = await _dashboardItemFieldRepository.CreateAsync(fieldMeasure, cToken);

            scope.Complete();

            return OperationResult.Success(createMeasureResult);
        }

        if (fieldServiceModel.Field is DimensionRepositoryModel dimensionModel)
        {
            var createResult = await _dashboardItemFieldRepository.CreateAsync(dimensionModel, cToken);

            scope.Complete();

            return OperationResult.Success(createResult);
        }

        // Reached only for field types that are neither measures nor DimensionRepositoryModel, so
        // nothing is inserted.
        scope.Complete();

        return OperationResult.Success();
    }

    /// <summary>
    /// System fields get a null order. Other fields get one past the largest non-null Order among
    /// stored fields of the same kind on the same item. Example: stored measures with orders 0 and
    /// 2 plus a dimension with order 5 give a new measure 3 and a new dimension 6. If no field of
    /// that kind has an order, the result is 0.
    /// </summary>
    private async Task<OperationResult<int?>> GetMaxOrderAsync(IFieldRepositoryModel fieldServiceModel, CancellationToken cToken = new CancellationToken())
    {
        if (fieldServiceModel.IsSystem)
        {
            return OperationResult.Success<int?>(null);
        }

        var fieldsQuery = await GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
        {
            DashboardItemId = new PropertyFilter<int> { Equal = fieldServiceModel.DashboardItemId }
        }, cToken);

        // An item with no stored fields starts numbering at 0.
        if (!fieldsQuery.Any())
        {
            return OperationResult.Success<int?>(0);
        }

        var fields = FilterFieldsByType(fieldsQuery, fieldServiceModel).Where(s => s.Order is not null);

        return OperationResult.Success<int?>(fields.Any() ? fields.Max(field => field.Order!.GetValueOrDefault()) + 1 : 0);
    }

    /// <summary>
    /// Measures match by interface, so every IMeasureRepositoryModel type shares one ordering.
    /// Dimensions match on the concrete DimensionRepositoryModel, and any other kind yields an
    /// empty set and so order 0.
    /// </summary>
    private static IFieldRepositoryModel[] FilterFieldsByType(IEnumerable<IFieldRepositoryModel> fields, IFieldRepositoryModel fieldServiceModel) =>
        fieldServiceModel switch
        {
            IMeasureRepositoryModel => fields.OfType<IMeasureRepositoryModel>().ToArray(),
            DimensionRepositoryModel => fields.OfType<DimensionRepositoryModel>().ToArray(),
            _ => []
        };

    /// <summary>
    /// Updates one field. Non-public measures update their expression first, public measures are
    /// returned unchanged without a write, and dimensions only have their order recomputed before
    /// the row is written. The field's own stored row is among those GetMaxOrderAsync reads, so for
    /// a non-system field the new order is one past the largest of its kind, its own included.
    /// </summary>
    public async Task<OperationResult<IFieldRepositoryModel>> UpdateItemFieldAsync(DashboardItemSingleFieldServiceModel field, CancellationToken cToken = new CancellationToken())
    {
        using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

        switch (field.Field)
        {
            case (IMeasureRepositoryModel fieldMeasure) when fieldMeasure is not PublicMeasureRepositoryModel:
                {
                    // A missing ExpressionId is taken from the stored row with the same field Id.
                    // Cast throws InvalidCastException if that row is not a measure.
                    if (fieldMeasure.ExpressionId is null or 0)
                    {
                        var fields = (await GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
                        {
                            DashboardItemFieldId = new PropertyFilter<int>
                            {
                                Equal = field.Field.Id
                            }
                        }, cToken)).Cast<IMeasureRepositoryModel>().ToList();

                        if (fields.Count == 0)
                        {
                            return OperationResult.NotFound<IFieldRepositoryModel>();
                        }

                        fieldMeasure.ExpressionId = fields[0].ExpressionId;
                    }

                    // Unlike UpdateItemFieldsAsync, this call does not set SaveWithErrors.
                    var updateExpression = await _modifyExpressionService.UpdateExpressionAsync(new ExpressionRepositoryModel
                    {
                        Title = fieldMeasure.Title,
                        IsSqlMode = fieldMeasure.IsSqlMode,
                        FormulaText = fieldMeasure.Formula,
                        Id = fieldMeasure.ExpressionId.Value
                    }, field.ApplicationId, cToken);

                    if (updateExpression.Status == StatusOperation.Exception)
                    {
                        return OperationResult.Error<IFieldRepositoryModel>(updateExpression.Exception);
                    }

                    var order = await GetMaxOrderAsync(fieldMeasure, cToken);
                    if (order.Status == StatusOperation.Exception)
                    {
                        return OperationResult.Error<IFieldRepositoryModel>(order.Exception);
                    }

                    fieldMeasure.Order = order.Result;

                    var updateMeasureResult = await _dashboardItemFieldRepository.UpdateAsync(fieldMeasure.Id, fieldMeasure, cToken);

                    scope.Complete();

                    return OperationResult.Success(updateMeasureResult);
                }

            // Reached only by public measures, since the case above takes every other measure. The
            // field is returned as given.
            case IMeasureRepositoryModel:
                return OperationResult.Success(field.Field);

            case DimensionRepositoryModel:
                {
                    var order = await GetMaxOrderAsync(field.Field, cToken);
                    if (order.Status == StatusOperation.Exception)
                    {
                        return OperationResult.Error<IFieldRepositoryModel>(order.Exception);
                    }

                    field.Field.Order = order.Result;

                    var updateDimensionResult = await _dashboardItemFieldRepository.UpdateAsync(field.Field.Id, field.Field, cToken);

                    scope.Complete();

                    return OperationResult.Success(updateDimensionResult);
                }
        }

        // Reached for field types that match no case, so nothing is updated.
        scope.Complete();

        return OperationResult.Success();
    }

    /// <summary>
    /// Bulk path used by SaveAppliedDashboardItemFieldAsync. It syncs each non-public measure's
    /// expression one at a time, then writes all fields in a single UpdateRangeAsync call. Orders
    /// are not recomputed, so submitted Order values are stored as given. A NotFound or Exception
    /// from any field returns before UpdateRangeAsync, so this call then updates no field row.
    /// </summary>
    private async Task<OperationResult<IEnumerable<IFieldRepositoryModel>>> UpdateItemFieldsAsync(IEnumerable<DashboardItemSingleFieldServiceModel> fields, CancellationToken cToken = new CancellationToken())
    {
        var fieldList = new List<IFieldRepositoryModel>();

        foreach (var field in fields)
        {
            field.Field.FlatDataKey = ConditionalService.GetFlatDataKeyWithoutPrefix(field.Field.FlatDataKey);

            // Public measures and dimensions skip the expression step and are only collected for
            // the bulk update.
            if (field.Field is IMeasureRepositoryModel { } fieldMeasure and not PublicMeasureRepositoryModel)
            {
                // A missing ExpressionId is recovered from the stored row, as in
                // UpdateItemFieldAsync.
                if (fieldMeasure.ExpressionId is null or 0)
                {
                    var measures = (await GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
                    {
                        DashboardItemFieldId = new PropertyFilter<int> { Equal = field.Field.Id }
                    }, cToken)).Cast<IMeasureRepositoryModel>().ToList();

                    if (measures.Count == 0)
                    {
                        return OperationResult.NotFound<IEnumerable<IFieldRepositoryModel>>();
                    }

                    fieldMeasure.ExpressionId = measures[0].ExpressionId;
                }

                // SaveWithErrors is true here, as in expression creation.
                var updateExpression = await _modifyExpressionService.UpdateExpressionAsync(new ExpressionRepositoryModel
                {
                    Title = fieldMeasure.Title,
                    IsSqlMode = fieldMeasure.IsSqlMode,
                    FormulaText = fieldMeasure.Formula,
                    Id = fieldMeasure.ExpressionId.Value,
                    SaveWithErrors = true
                }, field.ApplicationId, cToken);

                if (updateExpression.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error<IEnumerable<IFieldRepositoryModel>>(updateExpression.Exception);
                }
            }

            fieldList.Add(field.Field);
        }

        // Bulk-update all fields
        var updateResult = await _dashboardItemFieldRepository.UpdateRangeAsync(fieldList, cToken);

        return OperationResult.Success(updateResult);
    }

    /// <summary>
    /// Loads the field by Id so the type-specific delete can be chosen. An unknown Id gives
    /// NotFound and deletes nothing.
    /// </summary>
    public async Task<OperationResult> DeleteFieldAsync(int fieldId, CancellationToken cToken = new CancellationToken())
    {
        var field = await GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
        {
            DashboardItemFieldId = new PropertyFilter<int>
            {
                Equal = fieldId
            }
        }, cToken);

        if (field.Count() == 0)
        {
            return OperationResult.NotFound();
        }

        var item = field.First();

        return await DeleteFieldAsync(item, cToken);
    }

    /// <summary>
    /// Filters on DashboardItemId using the given dashboardId value and copies the result into an
    /// array.
    /// </summary>
    public async Task<IReadOnlyList<IFieldRepositoryModel>> GetDashboardItemFieldsByDashboardIdAsync(int dashboardId, CancellationToken cToken)
    {
        var result = await _dashboardItemFieldRepository.GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
        {
            DashboardItemId = new PropertyFilter<int> { Equal = dashboardId }
        }, cToken);

        return result.ToArray();
    }

    /// <summary>
    /// Deletes every stored field of one item through the type-specific delete and stops at the
    /// first result with Exception status. No TransactionScope is opened here.
    /// </summary>
    public async Task<OperationResult> DeleteRangeWhereAsync(int dashboardItemId, CancellationToken cToken = new CancellationToken())
    {
        var fields = await _dashboardItemFieldRepository.GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
        {
            DashboardItemId = new PropertyFilter<int> { Equal = dashboardItemId }
        }, cToken);

        if (fields != null)
        {
            foreach (var field in fields)
            {
                var deleteResult = await DeleteFieldAsync(field, cToken);
                if (deleteResult.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error(deleteResult.Exception);
                }
            }
        }

        return OperationResult.Success();
    }

    /// <summary>
    /// Chooses the delete by the field's concrete type.
    /// </summary>
    private async Task<OperationResult> DeleteFieldAsync(IFieldRepositoryModel field, CancellationToken cToken)
    {
        switch (field)
        {
            case DimensionRepositoryModel:
            {
                await _dashboardItemFieldRepository.DeleteDimensionAsync(field.Id, cToken);
                return OperationResult.Success();
            }
            // The measure row is deleted before its expression, and a null ExpressionId is passed
            // as 0.
            case MeasureFormulaRepositoryModel fieldMeasureModel:
            {
                await _dashboardItemFieldRepository.DeleteMeasureAsync(field.Id, cToken);

                var deleteExpressionResult =
                    await _modifyExpressionService.DeleteExpressionAsync(fieldMeasureModel.ExpressionId.GetValueOrDefault(), cToken);
                return deleteExpressionResult.Status == StatusOperation.Exception
                    ? OperationResult.Error(deleteExpressionResult.Exception)
                    : OperationResult.Success();
            }
            // Only the measure row is removed, and the expression it references is left in place.
            case PublicMeasureRepositoryModel:
                await _dashboardItemFieldRepository.DeleteMeasureAsync(field.Id, cToken);
                return OperationResult.Success();
            // Any other type deletes nothing and returns an error naming the type and Id.
            default:
                return OperationResult.Error(new InvalidOperationException($"Unsupported field type: {field.GetType().Name} for fieldId={field.Id}"));
        }
    }

    /// <summary>
    /// Works on the fields held in the application data container, not the repository. A null list
    /// there behaves as empty.
    /// </summary>
    public IEnumerable<IFieldRepositoryModel> GetAllWhereApplicationDataContainer(DashboardItemSingleFieldServiceModelFilter filter)
    {
        var dashboardFields = _applicationDataContainer.DashboardItemFields ?? Enumerable.Empty<IFieldRepositoryModel>();

        var filteredDashboardFields = dashboardFields.ApplyFilter(filter);

        return filteredDashboardFields;
    }

    /// <summary>
    /// In-memory filter used by GetAllWhereApplicationDataContainer. GetFilters binds each filter
    /// property to the member it tests, and DashboardItemFieldId is matched against the field's Id.
    /// </summary>
    public sealed record DashboardItemSingleFieldServiceModelFilter : IQueryFilter<IFieldRepositoryModel>
    {
        public PropertyFilter<int>? DashboardItemId { get; set; }
        public PropertyFilter<bool>? IsSystem { get; set; }
        public PropertyFilter<int>? DashboardItemFieldId { get; set; }
        public StringFilter? FlatDataKey { get; set; }

        public IEnumerable<Expression<Func<IFieldRepositoryModel, bool>>> GetFilters() => this.Bind(bindings =>
        {
            bindings.Add(IsSystem, x => x.IsSystem);
            bindings.Add(DashboardItemId, x => x.DashboardItemId);
            bindings.Add(DashboardItemFieldId, x => x.Id);
            bindings.Add(FlatDataKey, x => x.FlatDataKey);
        });
    }

    /// <summary>
    /// Most lookups in this class go through this pass-through to the repository.
    /// </summary>
    public async Task<IEnumerable<IFieldRepositoryModel>> GetAllWhereAsync(DashboardItemFieldRepositoryFilter filter, CancellationToken cToken = new CancellationToken())
    {
        return await _dashboardItemFieldRepository.GetAllWhereAsync(filter, cToken);
    }

    /// <summary>
    /// Delegates to the repository and reports success whenever the call returns. Repository
    /// exceptions are not caught.
    /// </summary>
    public async Task<OperationResult> UpdateDataSetFieldIdAsync(int oldDataSetFieldId, int newDataSetFieldId, int applicationId, CancellationToken cToken = new CancellationToken())
    {
        await _dashboardItemFieldRepository.UpdateDataSetFieldIdAsync(oldDataSetFieldId, newDataSetFieldId, applicationId, cToken);
        return OperationResult.Success();
    }

    /// <summary>
    /// Ensures no two fields share the same non-zero Id.
    /// When the same Id appears multiple times (e.g. "Replace All" cloning a field to all rows),
    /// only the first occurrence keeps its Id — the rest are reset to 0 so they are inserted as new.
    /// </summary>
    private static void NormalizeDuplicatedFieldIds(DashboardItemFieldServiceModel model)
    {
        // With fewer than two fields there can be no duplicate.
        if (model.Fields is null || model.Fields.Count < 2)
        {
            return;
        }

        var seenIds = new HashSet<int>();

        foreach (var field in model.Fields)
        {
            // Zero already means insert, so repeated zeros are left alone.
            if (field.Id == 0)
            {
                continue;
            }

            // HashSet.Add returns false for an Id seen earlier, so only the first occurrence keeps
            // it. Example: 5, 5, 0, 7, 5 becomes 5, 0, 0, 7, 0. The field objects are changed in
            // place, so the caller's model sees the reset Ids.
            if (!seenIds.Add(field.Id))
            {
                field.Id = 0;
            }
        }
    }
}
