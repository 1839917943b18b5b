/*
 * Reads, creates, updates, reorders and deletes dashboard item fields through one EF Core context.
 * Each field is backed by either a dimension row or a measure row. Reads load fields with their
 * dimension, measure and expression graph without tracking, then split them per dashboard item
 * into three model kinds. Writes change tracked entities and persist them with SaveChangesAsync,
 * and creation wraps its inserts in an ambient transaction. Most methods turn exceptions into an
 * error OperationResult, while the two delete methods throw instead.
 */
using System.Linq.Expressions;
using System.Transactions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

/// <inheritdoc cref="IDashboardItemFieldRepository" />
public sealed class DashboardItemFieldRepository : IDashboardItemFieldRepository
{
    /// <summary>
    /// Context shared by every method; changes made to tracked entities stay pending until a method
    /// calls SaveChangesAsync on it.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;

    public DashboardItemFieldRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Loads the fields that match the filter and turns each one into a
    /// MeasureFormulaRepositoryModel, a PublicMeasureRepositoryModel or a DimensionRepositoryModel,
    /// grouped by dashboard item. Returns NotFound when nothing is produced.
    /// </summary>
    public async Task<OperationResult<List<IFieldRepositoryModel>>> GetAllWhereAsync(
        DashboardItemFieldRepositoryFilter filter,
        CancellationToken cToken = default)
    {
        try
        {
            var resultModels = new List<IFieldRepositoryModel>();

            // AsNoTracking means the loaded entities are detached, so editing them here would
            // never reach the database through this context.
            var fields = await _db
                .DashboardItemFields
                .Include(i => i.DashboardItemDimension)
                .Include(i => i.DashboardItemMeasure)
                .ThenInclude(t => t.Expression)
                .ThenInclude(t => t.FieldReferences)
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            // Deferred sequence of the measures' expression ids; the next query turns it into an
            // IN list of parameters.
            var formulasIds = fields
                .Where(w => w.DashboardItemMeasure != null).Select(s => s.DashboardItemMeasure.ExpressionId.Value);

            // Keeps only the expression ids that have at least one ExpressionApplicationReference
            // row. An expression with several references appears more than once, which Contains
            // tolerates.
            var publicFormulaIdList = await _db
                .ExpressionApplicationReferences.Where(w => formulasIds.Contains(w.ExpressionId))
                .Select(s => s.ExpressionId)
                .ToListAsync(cToken);

            // Only the group key is used; the item's fields are re-selected from the full list.
            // Output order is therefore per item: formula measures first, then public measures,
            // then dimensions.
            foreach (var field in fields.GroupBy(g => g.DashboardItemId))
            {
                var dashboardFields = fields
                    .Where(w => w.DashboardItemId == field.Key)
                    .ToList();

                // A formula measure has an expression id that is absent from publicFormulaIdList.
                // Its Title comes from the expression, not from the field's own Title.
                var measureFormulas = dashboardFields
                    .Where(w => w.DashboardItemMeasureId != null
                                && w.DashboardItemMeasure.ExpressionId != null
                                && !publicFormulaIdList.Contains(
                                    w.DashboardItemMeasure.ExpressionId.Value))
                    .Select(s => new MeasureFormulaRepositoryModel
                    {
                        DashboardItemId = field.Key,
                        ExpressionId = s.DashboardItemMeasure.ExpressionId.Value,
                        Formula = s.DashboardItemMeasure.Expression.FormulaText,
                        Title = s.DashboardItemMeasure.Expression.Title,
                        IsSqlMode = s.DashboardItemMeasure.Expression.IsSqlMode,
                        MeasureType = s.DashboardItemMeasure.MeasureType,
                        IsSystem = s.IsSystem,
                        Id = s.Id,
                        FlatDataKey = s.FlatDataKey,
                        DataSetFieldIds = s.DashboardItemMeasure.Expression.FieldReferences
                            .Select(fieldReference => fieldReference.DataSetFieldId).ToList(),
                        Order = s.Order
                    })
                    .ToList();

                // A public measure either has no expression or has one referenced by an
                // application. For example, ids 7 (referenced) and null both land here, while an
                // unreferenced id 9 went to measureFormulas. A null expression gives ExpressionId
                // -1, an empty formula and no field ids, and the field's own Title wins over the
                // expression's.
                var publicMeasures = dashboardFields
                    .Where(w => w.DashboardItemMeasure is not null
                                && (w.DashboardItemMeasure.ExpressionId is null
                                    || publicFormulaIdList.Contains(w.DashboardItemMeasure.ExpressionId.Value)))
                    .Select(s => new PublicMeasureRepositoryModel
                    {
                        DashboardItemId = field.Key,
                        ExpressionId = s.DashboardItemMeasure.ExpressionId ?? -1,
                        Formula = s.DashboardItemMeasure.Expression?.FormulaText ?? string.Empty,
                        Title = s.Title ?? s.DashboardItemMeasure.Expression?.Title ?? string.Empty,
                        IsSqlMode = s.DashboardItemMeasure.Expression?.IsSqlMode ?? false,
                        MeasureType = s.DashboardItemMeasure.MeasureType,
                        IsSystem = s.IsSystem,
                        Id = s.Id,
                        FlatDataKey = s.FlatDataKey,
                        DataSetFieldIds = s.DashboardItemMeasure.Expression?.FieldReferences
                            .Select(fieldReference => fieldReference.DataSetFieldId).ToList() ?? new(),
                        Order = s.Order
                    })
                    .ToList();

                // A dimension carries a one-element DataSetFieldIds list, or null when the
                // dimension has no data set field.
                var dimensions = dashboardFields
                    .Where(w => w.DashboardItemDimension is not null)
                    .Select(s => new DimensionRepositoryModel
                    {
                        DashboardItemId = field.Key,
                        DataSetFieldIds = s.DashboardItemDimension.DataSetFieldId == null
                            ? null
                            : [s.DashboardItemDimension.DataSetFieldId.Value],
                        Title = s.Title,
                        DimensionType = s.DashboardItemDimension.DimensionType,
                        IsSystem = s.IsSystem,
                        Id = s.Id,
                        FlatDataKey = s.FlatDataKey,
                        Order = s.Order
                    }).ToList();

                resultModels.AddRange(measureFormulas);
                resultModels.AddRange(publicMeasures);
                resultModels.AddRange(dimensions);
            }

            // An empty result is reported as NotFound rather than as a successful empty list.
            return resultModels.Count == 0
                ? OperationResult.NotFound()
                : OperationResult.Success(resultModels);
        }
        catch (Exception ex)
        {
            // Any failure, cancellation included, is returned as an error result instead of being
            // rethrown.
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// Re-points every dimension and expression field reference from the old data set field to the
    /// new one, regardless of application. Both lists are tracked, so one SaveChangesAsync persists
    /// them together. Success is returned even when nothing matched.
    /// </summary>
    public async Task<OperationResult> UpdateDataSetFieldIdAsync(int oldDataSetFieldId,
        int newDataSetFieldId,
        CancellationToken cToken = default)
    {
        try
        {
            var dimension = await _db
                .DashboardItemDimensions
                .Where(w => w.DataSetFieldId == oldDataSetFieldId)
                .ToListAsync(cToken);

            // This only changes the tracked entities in memory; the write happens at the save
            // below.
            dimension.ForEach(f => f.DataSetFieldId = newDataSetFieldId);

            var expressionFieldReferences = await _db.ExpressionFieldReferences
                .Where(w => w.DataSetFieldId == oldDataSetFieldId)
                .ToListAsync(cToken);

            expressionFieldReferences.ForEach(f => f.DataSetFieldId = newDataSetFieldId);

            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// Same re-pointing, limited to one application and reached through four paths. These are
    /// dashboard dimensions, expressions of dashboard measures, expressions of custom value
    /// configs, and expressions linked to the application directly. ForEachAsync streams tracked
    /// entities and edits them, and the single save at the end writes all changes at once.
    /// </summary>
    public async Task<OperationResult> UpdateDataSetFieldIdAsync(
        int oldDataSetFieldId,
        int newDataSetFieldId,
        int applicationId,
        CancellationToken cToken = default)
    {
        try
        {
            // Dimensions used by fields of this application's dashboards.
            await _db
                .Dashboards
                .Where(dashboard => dashboard.ApplicationId == applicationId)
                .SelectMany(dashboard => dashboard.Items)
                .SelectMany(item => item.DashboardItemFields)
                .Select(field => field.DashboardItemDimension)
                .Where(dimension => dimension.DataSetFieldId == oldDataSetFieldId)
                .ForEachAsync(f => f.DataSetFieldId = newDataSetFieldId, cToken);

            // Field references inside the expressions of those dashboards' measures.
            await _db
                .Dashboards
                .Where(dashboard => dashboard.ApplicationId == applicationId)
                .SelectMany(dashboard => dashboard.Items)
                .SelectMany(item => item.DashboardItemFields)
                .Select(field => field.DashboardItemMeasure)
                .Select(measure => measure.Expression)
                .SelectMany(expression => expression.FieldReferences)
                .Where(expressionFieldReference => expressionFieldReference.DataSetFieldId == oldDataSetFieldId)
                .ForEachAsync(f => f.DataSetFieldId = newDataSetFieldId, cToken);

            // Field references inside expressions attached to the dashboard items' custom value
            // configs.
            await _db
                .Dashboards
                .Where(dashboard => dashboard.ApplicationId == applicationId)
                .SelectMany(dashboard => dashboard.Items)
                .SelectMany(item => item.CustomValuesConfigs)
                .SelectMany(customValue => customValue.Expression.FieldReferences)
                .Where(expressionFieldReference => expressionFieldReference.DataSetFieldId == oldDataSetFieldId)
                .ForEachAsync(f => f.DataSetFieldId = newDataSetFieldId, cToken);

            // Expressions tied to the application through ExpressionApplicationReferences, even
            // ones no dashboard item uses. A reference reached by several paths just receives the
            // same value again.
            await _db
                .ExpressionApplicationReferences
                .Where(expressionApplicationReference => expressionApplicationReference.ApplicationId == applicationId)
                .Select(expressionApplicationReference => expressionApplicationReference.Expression)
                .SelectMany(expression => expression.FieldReferences)
                .Where(expressionFieldReference => expressionFieldReference.DataSetFieldId == oldDataSetFieldId)
                .ForEachAsync(f => f.DataSetFieldId = newDataSetFieldId, cToken);

            // One save commits the edits from all four passes.
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// Inserts the backing dimension or measure row plus the field that points to it. It then
    /// copies the generated field id back onto the caller's model and returns that same model.
    /// </summary>
    public async Task<OperationResult<IFieldRepositoryModel>> CreateAsync(IFieldRepositoryModel entity,
        CancellationToken cToken = default)
    {
        try
        {
            // Async flow lets the ambient transaction follow the awaits. If Complete is not
            // reached, disposing the scope rolls the inserts back.
            using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

            DashboardItemField newEntity;
            // Cases are tested in order against the runtime type of the model. An unknown type
            // returns an error before anything is added.
            switch (entity)
            {
                case DimensionRepositoryModel dimensionRepositoryModel:
                {
                    var dimension = new DashboardItemDimension
                    {
                        DimensionType = dimensionRepositoryModel.DimensionType,
                        DataSetFieldId = dimensionRepositoryModel.DataSetFieldId
                    };
                    // AddAsync only starts tracking. The dimension is linked through the
                    // navigation property, so on save EF inserts it first and fills the field's
                    // foreign key.
                    await _db.DashboardItemDimensions.AddAsync(dimension, cToken);
                    newEntity = ToDimensionField(dimensionRepositoryModel, dimension);
                    break;
                }
                case PublicMeasureRepositoryModel publicMeasureRepositoryModel:
                {
                    // Public measures store whatever ExpressionId the model carries, with no
                    // lookup of the expression.
                    var publicMeasureFormula = new DashboardItemMeasure
                    {
                        ExpressionId = publicMeasureRepositoryModel.ExpressionId,
                        MeasureType = publicMeasureRepositoryModel.MeasureType
                    };
                    await _db.DashboardItemMeasures.AddAsync(publicMeasureFormula, cToken);
                    newEntity = ToMeasureField(publicMeasureRepositoryModel, publicMeasureFormula);
                    break;
                }
                case MeasureFormulaRepositoryModel measureFormulaRepositoryModel:
                {
                    var measureFormula = new DashboardItemMeasure
                    {
                        ExpressionId = measureFormulaRepositoryModel.ExpressionId,
                        MeasureType = measureFormulaRepositoryModel.MeasureType
                    };
                    await _db.DashboardItemMeasures.AddAsync(measureFormula, cToken);
                    newEntity = ToMeasureField(measureFormulaRepositoryModel, measureFormula);
                    break;
                }
                default:
                    // No entity has been added yet, so the scope is disposed without Complete and
                    // nothing is written.
                    return OperationResult.Error(new ArgumentOutOfRangeException(nameof(entity)));
            }

            await _db.DashboardItemFields.AddAsync(newEntity, cToken);

            // A single save inserts both the backing row and the field.
            await _db.SaveChangesAsync(cToken);

            scope.Complete();

            // The key is only available after the save, so it is copied afterwards.
            entity.Id = newEntity.Id;

            return OperationResult.Success(entity);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// Deletes a field and its dimension in one save. Throws ArgumentException when no field has
    /// that id, rather than returning a result.
    /// </summary>
    public async Task DeleteDimensionAsync(int id, CancellationToken cToken = default)
    {
        var model = await _db.DashboardItemFields
            .Include(dashboardItemField => dashboardItemField.DashboardItemDimension)
            .FirstOrDefaultAsync(f => f.Id == id, cToken);

        if (model == null)
        {
            throw new ArgumentException($"Not found DashboardItemFieldId {id}", nameof(id));
        }

        _db.DashboardItemFields.Remove(model);
        // The dimension row is removed explicitly alongside the field.
        _db.DashboardItemDimensions.Remove(model.DashboardItemDimension);
        await _db.SaveChangesAsync(cToken);
    }

    /// <summary>
    /// Measure counterpart of DeleteDimensionAsync. The measure row is removed, but the expression
    /// it references is left in place.
    /// </summary>
    public async Task DeleteMeasureAsync(int id, CancellationToken cToken = default)
    {
        var model = await _db.DashboardItemFields
            .Include(dashboardItemField => dashboardItemField.DashboardItemMeasure)
            .FirstOrDefaultAsync(f => f.Id == id, cToken);

        if (model == null)
        {
            throw new ArgumentException($"Not found DashboardItemFieldId {id}", nameof(id));
        }

        _db.DashboardItemFields.Remove(model);
        _db.DashboardItemMeasures.Remove(model.DashboardItemMeasure);
        await _db.SaveChangesAsync(cToken);
    }

    /// <summary>
    /// Overwrites Title, IsSystem and Order, plus the kind-specific columns, on the field with the
    /// given id. FirstAsync throws when the id is missing, and that surfaces as an error result
    /// rather than NotFound. FlatDataKey and DashboardItemId are not changed here.
    /// </summary>
    public async Task<OperationResult<IFieldRepositoryModel>> UpdateAsync(
        int id, IFieldRepositoryModel entity,
        CancellationToken cToken = default)
    {
        try
        {
            var editedModel = await _db.DashboardItemFields
                .Include(i => i.DashboardItemMeasure)
                .Include(i => i.DashboardItemDimension)
                .FirstAsync(f => f.Id == id, cToken);

            editedModel.Title = entity.Title;
            editedModel.IsSystem = entity.IsSystem;
            editedModel.Order = entity.Order;

            // For a model type matching no case, only the common columns above are saved.
            switch (entity)
            {
                case DimensionRepositoryModel dimensionRepositoryModel:
                    editedModel.DashboardItemDimension.DimensionType = dimensionRepositoryModel.DimensionType;
                    break;
                case PublicMeasureRepositoryModel publicMeasureRepositoryModel:
                    editedModel.DashboardItemMeasure.ExpressionId = publicMeasureRepositoryModel.ExpressionId;
                    editedModel.DashboardItemMeasure.MeasureType = publicMeasureRepositoryModel.MeasureType;
                    break;

                case MeasureFormulaRepositoryModel measureFormulaRepositoryModel:
                    editedModel.DashboardItemMeasure.ExpressionId = measureFormulaRepositoryModel.ExpressionId;
                    editedModel.DashboardItemMeasure.MeasureType = measureFormulaRepositoryModel.MeasureType;
                    break;
            }

            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(entity);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// Updates many fields in two saves. The first moves every non-system field to a temporary
    /// negative Order, and the second writes the final values. The input models are returned
    /// unchanged.
    /// </summary>
    public async Task<OperationResult<IEnumerable<IFieldRepositoryModel>>> UpdateRangeAsync(
        IEnumerable<IFieldRepositoryModel> models,
        CancellationToken cToken = default)
    {
        try
        {
            var fieldRepositoryModels = models.ToArray();
            // An empty input succeeds without touching the database.
            if (fieldRepositoryModels.Length == 0)
            {
                return OperationResult.Success(fieldRepositoryModels.AsEnumerable());
            }

            // All affected fields are loaded in one query, with the model ids translated into an
            // IN list.
            var existingDashboardItemFields = await _db.DashboardItemFields
                .Include(i => i.DashboardItemMeasure)
                .Include(i => i.DashboardItemDimension)
                .Where(field => fieldRepositoryModels.Select(model => model.Id).Contains(field.Id))
                .ToArrayAsync(cToken);

            // Temporary orders count down from -1. For three non-system fields that gives -1, -2
            // and -3, while system fields (by their current flag) get null. So no final Order
            // value is saved while another row of the batch still holds it.
            var orderCounter = -1;
            foreach (var model in fieldRepositoryModels)
            {
                var editedModel = existingDashboardItemFields.FirstOrDefault(f => f.Id == model.Id);
                if (editedModel == null)
                {
                    // Any unknown id stops the method before either save, so the database keeps
                    // its old values.
                    return OperationResult.NotFound();
                }

                editedModel.Order = editedModel.IsSystem ? null : orderCounter--;
            }

            // Persists the temporary orders before the real ones are applied.
            await _db.SaveChangesAsync(cToken);

            foreach (var model in fieldRepositoryModels)
            {
                // First cannot fail here because the first pass confirmed every id exists.
                var editedModel = existingDashboardItemFields.First(f => f.Id == model.Id);

                editedModel.FlatDataKey = model.FlatDataKey;
                editedModel.Title = model.Title;
                editedModel.IsSystem = model.IsSystem;
                // IsSystem was just taken from the model, so the new flag decides whether Order is
                // cleared.
                editedModel.Order = editedModel.IsSystem ? null : model.Order;

                switch (model)
                {
                    case DimensionRepositoryModel dimensionRepositoryModel:
                        editedModel.DashboardItemDimension.DimensionType = dimensionRepositoryModel.DimensionType;
                        break;
                    case PublicMeasureRepositoryModel publicMeasureRepositoryModel:
                        editedModel.DashboardItemMeasure.ExpressionId = publicMeasureRepositoryModel.ExpressionId;
                        editedModel.DashboardItemMeasure.MeasureType = publicMeasureRepositoryModel.MeasureType;
                        break;
                    case MeasureFormulaRepositoryModel measureFormulaRepositoryModel:
                        editedModel.DashboardItemMeasure.ExpressionId = measureFormulaRepositoryModel.ExpressionId;
                        editedModel.DashboardItemMeasure.MeasureType = measureFormulaRepositoryModel.MeasureType;
                        break;
                }
            }

            // Writes the final orders and the remaining column values.
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(fieldRepositoryModels.AsEnumerable());
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// Builds the columns shared by both field kinds. The Id is left unset so the database
    /// generates it, and system fields always get a null Order.
    /// </summary>
    private static DashboardItemField CreateField(IFieldRepositoryModel model)
    {
        return new DashboardItemField
        {
            DashboardItemId = model.DashboardItemId,
            IsSystem = model.IsSystem,
            Title = model.Title,
            FlatDataKey = model.FlatDataKey,
            Order = model.IsSystem ? null : model.Order
        };
    }

    /// <summary>
    /// Tags the field as a dimension and attaches the new dimension row, so saving sets the foreign
    /// key.
    /// </summary>
    private static DashboardItemField ToDimensionField(IFieldRepositoryModel model, DashboardItemDimension dimension)
    {
        var field = CreateField(model);
        field.Type = GraphDataConfigSchemaType.dimensions;
        field.DashboardItemDimension = dimension;
        return field;
    }

    /// <summary>
    /// Tags the field as a measure and attaches the new measure row, so saving sets the foreign
    /// key.
    /// </summary>
    private static DashboardItemField ToMeasureField(IFieldRepositoryModel model, DashboardItemMeasure measure)
    {
        var field = CreateField(model);
        field.Type = GraphDataConfigSchemaType.measures;
        field.DashboardItemMeasure = measure;
        return field;
    }
}
