/*
 * Reads and writes dashboard item fields, where each row in DashboardItemFields is paired with a
 * dimension row or a measure row, and maps them to and from DimensionRepositoryModel,
 * MeasureFormulaRepositoryModel and PublicMeasureRepositoryModel. All methods share the one
 * injected database context. GetAllWhereAsync reads untracked entities, while the update and
 * delete methods load tracked entities, change them in memory and persist them with
 * SaveChangesAsync. CreateAsync builds the field through the static helpers mer, mes and met,
 * which copy the shared properties and attach the new dimension or measure. A measure counts as
 * public when its expression is missing or is listed in ExpressionApplicationReferences; otherwise
 * it is a private formula.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Services.Interfaces;
using MeasureFormulaRepositoryModel = ZaldeTec.Repositories.RepositoryModel.MeasureFormulaRepositoryModel;
using System.Data;


namespace ZaldeTec.Repositories.Implementation.Dashboard
{
    /// <inheritdoc cref="IDashboardItemFieldRepository" />
    public sealed partial class DashboardItemFieldRepository : IDashboardItemFieldRepository
    {
        /// <summary>
        /// The context every method queries and saves through, so all changes in one repository
        /// instance share its change tracker.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        /// <summary>
        /// Used only by CreateAsync to open a serializable transaction around the inserts.
        /// </summary>
        private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;

        /// <inheritdoc cref="DashboardItemFieldRepository" />
        public DashboardItemFieldRepository(ZaldeTecDatabaseContext db,
            ITransactionManager<ZaldeTecDatabaseContext> transactionManager)
        {
            _db = db;
            _transactionManager = transactionManager;
        }

        /// <inheritdoc />
        public async Task<List<IFieldRepositoryModel>> GetAllWhereAsync(DashboardItemFieldRepositoryFilter filter,
            CancellationToken cToken = default)
        {
            var res = new List<IFieldRepositoryModel>();

            // Untracked load of the filtered fields with both possible children, plus each
            // measure's expression and its field references, so the mapping below reads navigation
            // properties without further queries.
            var list = await _db.DashboardItemFields.AsNoTracking()
                .Include(i => i.DashboardItemDimension)
                .Include(i => i.DashboardItemMeasure)
                .ThenInclude(t => t.Expression)
                .ThenInclude(t => t.FieldReferences)
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            // Expression ids of every loaded measure. This is an in-memory sequence, so the
            // Contains in the next query receives the concrete ids.
            var formulasIds = list
                .Where(s => s.DashboardItemMeasure != null)
                .Select(s => s.DashboardItemMeasure.ExpressionId!.Value);

            // Формулы, которые используются в качестве публичных в приложении
            var publicFormulaIdList = await _db.ExpressionApplicationReferences
                .Where(w => formulasIds.Contains(w.ExpressionId))
                .Select(s => s.ExpressionId)
                .ToListAsync(cToken);

            // Results come out per dashboard item in the order each item first appears in the
            // list; within an item, private formulas come first, then public measures, then
            // dimensions.
            foreach (var field in list.GroupBy(g => g.DashboardItemId))
            {
                var fields = list.Where(w => w.DashboardItemId == field.Key).ToList();

                // Private formulas: a measure with an expression that no application reference
                // lists. Title, formula and SQL mode come from the expression itself, not from the
                // field's own Title.
                var formula = fields.Where(w =>  w.DashboardItemMeasureId.HasValue && 
                                                 w.DashboardItemMeasure.ExpressionId.HasValue &&
                                                 !publicFormulaIdList.Contains(w.DashboardItemMeasure.ExpressionId!.Value))
                    .Select(s => new MeasureFormulaRepositoryModel
                    {
                        DashboardItemId = field.Key,
                        ExpressionId = s.DashboardItemMeasure.ExpressionId.Value,
                        Formula = s.DashboardItemMeasure.Expression.FormulaText,
                        Title = s.DashboardItemMeasure.Expression.Title,
                        IsSqlMode = s.DashboardItemMeasure.Expression.IsSqlMode,
                        MeasureType = s.DashboardItemMeasure!.MeasureType,
                        IsSystem = s.IsSystem,
                        Id = s.Id,
                        FlatDataKey = s.FlatDataKey,
                        DataSetFieldIds = s.DashboardItemMeasure.Expression.FieldReferences
                            .Select(fieldReference => fieldReference.DataSetFieldId)
                            .ToList(),
                        Order = s.Order
                    }).ToList();

                // Public measures: a measure with no expression, or one whose expression is
                // listed. Missing expression data falls back to ExpressionId -1, empty formula and
                // title, IsSqlMode false and an empty id list; the field's own Title takes
                // priority over the expression title.
                var publicFormula = fields.Where(w =>  w.DashboardItemMeasure != null && 
                                                       (!w.DashboardItemMeasure.ExpressionId.HasValue ||
                                                        publicFormulaIdList.Contains(w.DashboardItemMeasure.ExpressionId!.Value)))
                    .Select(s => new PublicMeasureRepositoryModel
                {
                    DashboardItemId = field.Key,
                    ExpressionId = s.DashboardItemMeasure!.ExpressionId ?? -1,
                    Formula = s.DashboardItemMeasure.Expression?.FormulaText ?? string.Empty,
                    Title = s.Title ?? s.DashboardItemMeasure.Expression?.Title ?? string.Empty,
                    IsSqlMode = s.DashboardItemMeasure.Expression?.IsSqlMode ?? false,
                    MeasureType = s.DashboardItemMeasure!.MeasureType,
                    IsSystem = s.IsSystem,
                    Id = s.Id,
                    FlatDataKey = s.FlatDataKey,
                    DataSetFieldIds = s.DashboardItemMeasure.Expression?.FieldReferences?
                        .Select(fieldReference => fieldReference.DataSetFieldId)
                        .ToList() ?? [],
                    Order = s.Order
                }).ToList();

                // A dimension links at most one data set field, so DataSetFieldIds is a
                // one-element list, or null when it has no field.
                var dimensions = fields
                    .Where(w => w.DashboardItemDimension is not null)
                    .Select(s => new DimensionRepositoryModel()
                {
                    DashboardItemId = field.Key,
                    DataSetFieldIds = s.DashboardItemDimension.DataSetFieldId is not null
                        ? new List<int> { s.DashboardItemDimension.DataSetFieldId!.Value }
                        : null,
                    Title = s.Title,
                    DimensionType = s.DashboardItemDimension.DimensionType,
                    IsSystem = s.IsSystem,
                    Id = s.Id,
                    FlatDataKey = s.FlatDataKey,
                    Order = s.Order
                }).ToList();

                res.AddRange(formula.Cast<MeasureFormulaRepositoryModel>());
                res.AddRange(publicFormula);
                res.AddRange(dimensions);
            }
            return res;
        }

        /// <inheritdoc />
        public async Task UpdateDataSetFieldIdAsync(int oldDataSetFieldId, int newDataSetFieldId, int applicationId, CancellationToken cToken = default)
        {
            // Each of the four queries loads tracked entities and rewrites oldDataSetFieldId to
            // newDataSetFieldId in memory; nothing is stored until the single save at the end. For
            // example, with old 5 and new 9, every matching dimension or field reference inside
            // the given application changes from 5 to 9. This first query covers dimensions on
            // dashboards of the application.
            await (
                from dashboard in _db.Dashboards
                where dashboard.ApplicationId == applicationId
                from item in dashboard.Items
                from field in item.DashboardItemFields
                let dimension = field.DashboardItemDimension
                where dimension.DataSetFieldId == oldDataSetFieldId
                select dimension).ForEachAsync(f => { f.DataSetFieldId = newDataSetFieldId; }, cToken);
            
            // Field references inside the expressions of measures on the application's dashboards.
            await (
                from dashboard in _db.Dashboards
                where dashboard.ApplicationId == applicationId
                from item in dashboard.Items
                from field in item.DashboardItemFields
                let measure = field.DashboardItemMeasure
                from expressionFieldReference in measure.Expression.FieldReferences
                where expressionFieldReference.DataSetFieldId == oldDataSetFieldId
                select expressionFieldReference).ForEachAsync(f => { f.DataSetFieldId = newDataSetFieldId; }, cToken);

            // Field references inside the expressions of the dashboard items' custom value
            // configs.
            await (
                from dashboard in _db.Dashboards
                where dashboard.ApplicationId == applicationId
                from item in dashboard.Items
                from customValue in item.CustomValuesConfigs
                from expressionFieldReference in customValue.Expression.FieldReferences
                where expressionFieldReference.DataSetFieldId == oldDataSetFieldId
                select expressionFieldReference).ForEachAsync(f => { f.DataSetFieldId = newDataSetFieldId; }, cToken);

            // Field references inside expressions linked to the application directly through
            // ExpressionApplicationReferences, whether or not a dashboard uses them.
            await (
                from expressionApplicationReference in _db.ExpressionApplicationReferences
                where expressionApplicationReference.ApplicationId == applicationId
                let expression = expressionApplicationReference.Expression
                from expressionFieldReference in expression.FieldReferences
                where expressionFieldReference.DataSetFieldId == oldDataSetFieldId
                select expressionFieldReference).ForEachAsync(f => { f.DataSetFieldId = newDataSetFieldId; }, cToken);

            // One save persists all four sets of changes together.
            await _db.SaveChangesAsync(cToken);
        }

        /// <inheritdoc />
        public async Task<IFieldRepositoryModel> CreateAsync(IFieldRepositoryModel entity,
            CancellationToken cToken = default)
        {
            // A null result means this method neither commits nor disposes a transaction; the
            // inserts then run inside whatever context the caller has.
            var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(IsolationLevel.Serializable, cToken);

            try
            {
                DashboardItemField newEntity;

                switch (entity)
                {
                    // Each case first adds the child row, then builds the field through mes or met
                    // so the field points at that child; both rows are inserted by the same save.
                    case DimensionRepositoryModel dimensionRepositoryModel:
                        var dimension = new DashboardItemDimension()
                        {
                            DimensionType = dimensionRepositoryModel.DimensionType,
                            DataSetFieldId = dimensionRepositoryModel.DataSetFieldId
                        };
                        await _db.DashboardItemDimensions.AddAsync(dimension, cToken);
                        newEntity = mes(dimensionRepositoryModel, dimension);
                        break;

                    case PublicMeasureRepositoryModel publicMeasureRepositoryModel:
                        var publicMeasureFormula = new DashboardItemMeasure()
                        {
                            ExpressionId = publicMeasureRepositoryModel.ExpressionId,
                            MeasureType = publicMeasureRepositoryModel.MeasureType,
                        };
                        await _db.DashboardItemMeasures.AddAsync(publicMeasureFormula, cToken);
                        newEntity = met(publicMeasureRepositoryModel, publicMeasureFormula);
                        break;

                    case MeasureFormulaRepositoryModel measureFormulaRepositoryModel:
                        var measureFormula = new DashboardItemMeasure()
                        {
                            ExpressionId = measureFormulaRepositoryModel.ExpressionId,
                            MeasureType = measureFormulaRepositoryModel.MeasureType
                        };
                        await _db.DashboardItemMeasures.AddAsync(measureFormula, cToken);
                        newEntity = met(measureFormulaRepositoryModel, measureFormula);
                        break;

                    // Model types other than these three are rejected before anything is added to
                    // the context.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(entity));
                }

                await _db.DashboardItemFields.AddAsync(newEntity, cToken);

                // After this save the generated key of the new field is available on newEntity.Id.
                await _db.SaveChangesAsync(cToken);

                if (transaction is not null) await transaction.CommitAsync(cToken);

                // The caller's model is returned with only its Id filled in; Order on the stored
                // field stays null for system fields because mer drops it.
                entity.Id = newEntity.Id;

                return entity;
            }
            finally { if (transaction is not null) await transaction.DisposeAsync(); }
        }

        /// <inheritdoc />
        public async Task DeleteDimensionAsync(int id, CancellationToken cToken = default)
        {
            // The dimension is included so it is tracked and can be removed with its field.
            var dashboardItemField = await _db.DashboardItemFields
                .Include(dashboardItemField => dashboardItemField.DashboardItemDimension)
                .FirstOrDefaultAsync(f => f.Id == id, cToken);

            // An unknown id throws before anything is removed.
            if (dashboardItemField is null)
                throw new ArgumentException($"Not found DashboardItemFieldId {id}", nameof(id));

            _db.DashboardItemFields.Remove(dashboardItemField);
            // Field and dimension are deleted by the same save.
            _db.DashboardItemDimensions.Remove(dashboardItemField.DashboardItemDimension!);

            await _db.SaveChangesAsync(cToken);
        }

        /// <inheritdoc />
        public async Task DeleteMeasureAsync(int id, CancellationToken cToken = default)
        {
            // Mirrors DeleteDimensionAsync, loading and removing the measure row instead of a
            // dimension.
            var dashboardItemField = await _db.DashboardItemFields
                .Include(dashboardItemField => dashboardItemField.DashboardItemMeasure)
                .FirstOrDefaultAsync(f => f.Id == id, cToken);

            if (dashboardItemField is null) 
                throw new ArgumentException($"Not found DashboardItemFieldId {id}", nameof(id));

            _db.DashboardItemFields.Remove(dashboardItemField);
            // Only the measure row is removed here; its expression is not touched.
            _db.DashboardItemMeasures.Remove(dashboardItemField.DashboardItemMeasure!);

            await _db.SaveChangesAsync(cToken);
        }

        /// <inheritdoc />
        public async Task<IFieldRepositoryModel> UpdateAsync(int id, IFieldRepositoryModel entity, CancellationToken cToken = default)
        {
            // FirstAsync throws InvalidOperationException when no field has this id.
            var field = await _db.DashboardItemFields
                .Include(i => i.DashboardItemDimension)
                .Include(i => i.DashboardItemMeasure)
                .FirstAsync(f => f.Id == id, cToken);

            field.Title = entity.Title;
            field.IsSystem = entity.IsSystem;
            // Unlike UpdateRangeAsync, Order is copied as given even for system fields.
            field.Order = entity.Order;

            // Only the child kind matching the model type is changed; a model of any other type
            // updates just the three shared properties above.
            switch (entity)
            {
                case DimensionRepositoryModel dimensionRepositoryModel:
                    field.DashboardItemDimension!.DimensionType = dimensionRepositoryModel.DimensionType;
                    break;

                case PublicMeasureRepositoryModel publicMeasureRepositoryModel:
                    field.DashboardItemMeasure!.ExpressionId = publicMeasureRepositoryModel.ExpressionId;
                    field.DashboardItemMeasure.MeasureType = publicMeasureRepositoryModel.MeasureType;
                    break;

                case MeasureFormulaRepositoryModel publicMeasureRepositoryModel:
                    field.DashboardItemMeasure!.ExpressionId = publicMeasureRepositoryModel.ExpressionId;
                    field.DashboardItemMeasure.MeasureType = publicMeasureRepositoryModel.MeasureType;
                    break;
            }

            // The passed model is returned as is; nothing is read back from the database.
            await _db.SaveChangesAsync(cToken);

            return entity;
        }

        /// <inheritdoc />
        public async Task<IEnumerable<IFieldRepositoryModel>> UpdateRangeAsync(IEnumerable<IFieldRepositoryModel> models,
            CancellationToken cToken = default)
        {
            var fieldRepositoryModels = models.ToArray();
            // An empty input returns at once with no database query.
            if (fieldRepositoryModels.Length == 0) return fieldRepositoryModels;

            // Loads every referenced field in one query, tracked, with both child kinds so the
            // type-specific values can be written.
            var existingDashboardItemFields = await _db.DashboardItemFields
                .Include(i => i.DashboardItemMeasure)
                .Include(i => i.DashboardItemDimension)
                .Where(field => fieldRepositoryModels.Select(model => model.Id).Contains(field.Id))
                .ToArrayAsync(cToken);

            // Phase one gives each non-system field a distinct negative Order (-1, -2, ...) and
            // saves, so phase two never writes a final Order that another row in the batch still
            // holds at that moment. Swapping A at 1 and B at 2 goes A=-1, B=-2, save, then A=2,
            // B=1.
            var tempOrderIndex = -1;
            foreach (var model in fieldRepositoryModels)
            {
                var existingDashboardItemField = existingDashboardItemFields.FirstOrDefault(f => f.Id == model.Id);

                // A missing id throws before either save, so nothing in the batch is written.
                if (existingDashboardItemField is null)
                    throw new InvalidOperationException($"Not found DashboardItemFieldId {model.Id}");

                existingDashboardItemField.Order = existingDashboardItemField.IsSystem
                    ? default(int?)
                    : tempOrderIndex--;
            }

            await _db.SaveChangesAsync(cToken);

            // Phase two writes the final values. A repeated Id updates the same entity twice, so
            // the later model's values win.
            foreach (var model in fieldRepositoryModels)
            {
                var existingDashboardItemField = existingDashboardItemFields.First(f => f.Id == model.Id);

                existingDashboardItemField.FlatDataKey = model.FlatDataKey;
                existingDashboardItemField.Title = model.Title;
                existingDashboardItemField.IsSystem = model.IsSystem;
                // System fields always end with a null Order, whatever the model holds.
                existingDashboardItemField.Order = model.IsSystem ? default(int?) : model.Order;

                switch (model)
                {
                    case DimensionRepositoryModel dimensionRepositoryModel:
                        existingDashboardItemField.DashboardItemDimension!.DimensionType = dimensionRepositoryModel.DimensionType;
                        break;

                    case PublicMeasureRepositoryModel publicMeasureRepositoryModel:
                        existingDashboardItemField.DashboardItemMeasure!.ExpressionId = publicMeasureRepositoryModel.ExpressionId;
                        existingDashboardItemField.DashboardItemMeasure.MeasureType = publicMeasureRepositoryModel.MeasureType;
                        break;

                    case MeasureFormulaRepositoryModel publicMeasureRepositoryModel:
                        existingDashboardItemField.DashboardItemMeasure!.ExpressionId = publicMeasureRepositoryModel.ExpressionId;
                        existingDashboardItemField.DashboardItemMeasure.MeasureType = publicMeasureRepositoryModel.MeasureType;
                        break;
                }
            }

            // Second save stores the final orders and all other changed properties.
            await _db.SaveChangesAsync(cToken);

            return fieldRepositoryModels;
        }
    }
}
