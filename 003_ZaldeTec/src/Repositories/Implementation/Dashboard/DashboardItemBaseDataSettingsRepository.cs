/*
 * Reads, creates, updates and deletes dashboard item field data settings kept in three entity sets
 * (KPI, pivot and heat map) that share the base type DashboardItemFieldBaseDataSettings. Entities
 * and repository models are converted with a mapper built from a private AutoMapper profile.
 * GetAllWhereAsync runs the same filter against each set and joins the results. CreateAsync and
 * UpdateAsync pick a set from the model's runtime type. Failures in those three methods come back
 * as OperationResult errors instead of exceptions. The filter class at the end is what callers
 * pass to GetAllWhereAsync to narrow results by field id.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;

namespace ZaldeTec.Repositories.Implementation.Dashboard
{
    public sealed class DashboardItemBaseDataSettingsRepository : IDashboardItemBaseDataSettingsRepository
    {
        /// <summary>
        /// Shared by every method; each write is committed through this context's SaveChangesAsync.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        /// <summary>
        /// Built per instance from DataSettingsProfile alone, so only the maps declared in that
        /// profile are available here.
        /// </summary>
        private readonly IMapper _localMapper;

        /// <summary>
        /// Only GetAllWhereAsync opens a trace scope with this logger.
        /// </summary>
        private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

        public DashboardItemBaseDataSettingsRepository(ZaldeTecDatabaseContext db, ITraceEventsLogger<TraceEventsLog> traceLogger)
        {
            _db = db;
            _traceLogger = traceLogger;

            // A new configuration is compiled on each construction of the repository.
            var config = new MapperConfiguration(cfg =>
            {
                cfg.AddProfile<DataSettingsProfile>();
            });
            _localMapper = config.CreateMapper();
        }
        public async Task<OperationResult<List<IDataSettingsRepositoryModel>>> GetAllWhereAsync(FieldSettingsRepositoryFilter filter, CancellationToken cToken = default)
        {

            // The using declaration keeps the scope open until the method returns, so it covers
            // all three queries and the mapping.
            using var tScope = _traceLogger.DeriveTraceEventsLogScope(nameof(DashboardItemBaseDataSettingsRepository) + "." + nameof(GetAllWhereAsync));

            try
            {
                // If no rows match in any set, this stays empty and is still returned as a
                // success.
                List<IDataSettingsRepositoryModel> result = new List<IDataSettingsRepositoryModel>();

                // ---- KPI --------------
                List <DashboardItemFieldBaseDataSettings> kpiDataSettingsListEntity = await _db.DashboardItemKpiDataSettings
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken);

                // Entities are mapped to the concrete model type and then added as the interface
                // type. Results keep the order KPI, pivot, heat map; for example, 2 KPI rows, 0
                // pivot and 1 heat map give three models with the heat map last.
                result.AddRange(_localMapper.Map<List<KpiDataSettingsRepositoryModel>>(kpiDataSettingsListEntity).ToList());

                // ---- PIVOT --------------
                List<DashboardItemFieldBaseDataSettings> pivotDataSettings = await _db.DashboardItemPivotDataSettings
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken);

                // Pivot models follow all KPI models in the result.
                result.AddRange(_localMapper.Map<List<PivotDataSettingsRepositoryModel>>(pivotDataSettings).ToList());

                // ---- HEAT MAP --------------
                List<DashboardItemFieldBaseDataSettings> heatMapDataSettingsListEntity = await _db.DashboardItemHeatMapDataSettings
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken);

                // Heat-map models come last; since AsNoTracking was used, editing these results
                // does not change stored rows.
                result.AddRange(_localMapper.Map<List<HeatMapDataSettingsRepositoryModel>>(heatMapDataSettingsListEntity).ToList());


                return OperationResult.Success(result);
            }
            catch (Exception ex)
            {
                // Every exception lands here, including cancellation through cToken, and is
                // returned rather than rethrown.
                return OperationResult.Error(ex);
            }
        }

        public async Task<OperationResult<IDataSettingsRepositoryModel>> CreateAsync(IDataSettingsRepositoryModel entity, CancellationToken cToken = default)
        {
                try
                {
                    // A null entity matches none of the type patterns and falls through to
                    // NotFound.
                    switch (entity)
                    {
                    case KpiDataSettingsRepositoryModel kpiDataSettingsRepositoryModel:
                        {
                            var addKpiEntity = _localMapper.Map<DashboardItemFieldKpiDataSettings>(kpiDataSettingsRepositoryModel);

                            _db.DashboardItemKpiDataSettings.Add(_localMapper.Map<DashboardItemFieldKpiDataSettings>(addKpiEntity));

                            await _db.SaveChangesAsync(cToken);

                            return OperationResult.Success<IDataSettingsRepositoryModel>(_localMapper.Map<KpiDataSettingsRepositoryModel>(addKpiEntity));
                        }

                        case PivotDataSettingsRepositoryModel pivotFieldSettingsRepositoryModel:
                        {
                            // The model is mapped to a new entity, which Add then starts tracking
                            // for insertion.
                            var addPivotEntity = _localMapper.Map<DashboardItemFieldPivotDataSettings>(pivotFieldSettingsRepositoryModel);

                            _db.DashboardItemPivotDataSettings.Add(addPivotEntity);

                            // Mapping the tracked entity back after the save lets the returned
                            // model carry any values EF Core sets on it during the save.
                            await _db.SaveChangesAsync(cToken);

                            return OperationResult.Success<IDataSettingsRepositoryModel>(_localMapper.Map<PivotDataSettingsRepositoryModel>(addPivotEntity));
                        }

                        case HeatMapDataSettingsRepositoryModel heatMapDataSettingsRepositoryModel:
                        {

                            // Same insert sequence as the pivot branch, targeting the heat-map
                            // set.
                            var addedHeatMapEntity = _localMapper.Map<DashboardItemFieldHeatMapDataSettings>(heatMapDataSettingsRepositoryModel);

                            _db.DashboardItemHeatMapDataSettings.Add(addedHeatMapEntity);

                            await _db.SaveChangesAsync(cToken);

                            return OperationResult.Success<IDataSettingsRepositoryModel>(_localMapper.Map<HeatMapDataSettingsRepositoryModel>(addedHeatMapEntity));
                        }
                    }
                    // Reached only for a model type that none of the cases handle, not for a
                    // missing row.
                    return OperationResult.NotFound();
                }
                catch (Exception ex)
                {
                    return OperationResult.Error(ex);
                }
        }

        /// <summary>
        /// The row is located by the id argument, not by any id the model may carry.
        /// </summary>
        public async Task<OperationResult<IDataSettingsRepositoryModel>> UpdateAsync(int id, IDataSettingsRepositoryModel entity, CancellationToken cToken = default)
        {
            try
            {
                switch(entity)
                {
                    case KpiDataSettingsRepositoryModel kpiDataSettingsRepositoryModel:
                    {
                        // The query is tracked, unlike GetAllWhereAsync, so changes made to this
                        // entity are detected and written by SaveChangesAsync.
                        var dbKpiEntity = await _db.DashboardItemKpiDataSettings
                        .FirstOrDefaultAsync(x => x.Id == id, cToken);

                        if(dbKpiEntity == null)
                        {
                            return OperationResult.NotFound();
                        }

                        // Maps onto the existing tracked entity and overwrites every member the
                        // profile maps. The pivot and heat-map branches instead copy a fixed list
                        // of fields.
                        _localMapper.Map(kpiDataSettingsRepositoryModel, dbKpiEntity);
                        await _db.SaveChangesAsync(cToken);
                        return OperationResult.Success<IDataSettingsRepositoryModel>(_localMapper.Map<KpiDataSettingsRepositoryModel>(dbKpiEntity));
                    }

                    case PivotDataSettingsRepositoryModel pivotDataSettingsRepositoryModel:
                    {
                        var dbPivotEntity = await _db.DashboardItemPivotDataSettings
                        .FirstOrDefaultAsync(x => x.Id == id, cToken);

                        if(dbPivotEntity == null)
                        {
                            return OperationResult.NotFound();
                        }

                        // Only these five fields are copied; any other pivot columns keep their
                        // stored values.
                        dbPivotEntity.DashboardItemFieldId = pivotDataSettingsRepositoryModel.DashboardItemFieldId;
                        dbPivotEntity.Key = pivotDataSettingsRepositoryModel.Key;
                        // An explicit cast converts by numeric value, so the model's values must
                        // use the same numbers as RowOrColumnType.
                        dbPivotEntity.ApplyFor = (Core.Enums.RowOrColumnType)pivotDataSettingsRepositoryModel.ApplyFor;
                        dbPivotEntity.SortId = pivotDataSettingsRepositoryModel.SortId;
                        dbPivotEntity.SortingColumnStack = pivotDataSettingsRepositoryModel.SortingColumnStack;
                        
                        await _db.SaveChangesAsync(cToken);
                        return OperationResult.Success<IDataSettingsRepositoryModel>(_localMapper.Map<PivotDataSettingsRepositoryModel>(dbPivotEntity));
                    }

                    case HeatMapDataSettingsRepositoryModel heatMapDataSettingsRepositoryModel:
                    {
                        var dbHeatMapEntity = await _db.DashboardItemHeatMapDataSettings
                        .FirstOrDefaultAsync(x => x.Id == id, cToken);

                        if(dbHeatMapEntity == null)
                        {
                            return OperationResult.NotFound();
                        }

                        // Only the field id, axis and sort id are copied for heat maps.
                        dbHeatMapEntity.DashboardItemFieldId = heatMapDataSettingsRepositoryModel.DashboardItemFieldId;
                        dbHeatMapEntity.ApplyForAxis = heatMapDataSettingsRepositoryModel.ApplyForAxis;
                        dbHeatMapEntity.SortId = heatMapDataSettingsRepositoryModel.SortId;
                        
                        await _db.SaveChangesAsync(cToken);

                        return OperationResult.Success<IDataSettingsRepositoryModel>(_localMapper.Map<HeatMapDataSettingsRepositoryModel>(dbHeatMapEntity));
                    }
                }

                // Same outcome as in CreateAsync: an unhandled model type yields NotFound.
                return OperationResult.NotFound();
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }

        /// <summary>
        /// Rows are loaded from the base set, so ids of any of the three kinds are removed. Ids
        /// with no row are ignored, and an empty sequence removes nothing. There is no try block
        /// here, so exceptions reach the caller.
        /// </summary>
        public async Task DeleteRangeByIdsAsync(IEnumerable<int> ids, CancellationToken cToken = default)
        {
            // EF Core translates the Contains call into an IN condition in the database query.
            var existingSettings = await _db.DashboardItemFieldBaseDataSettings.Where(bds => ids.Contains(bds.Id)).ToArrayAsync(cToken);

            _db.DashboardItemFieldBaseDataSettings.RemoveRange(existingSettings);
            await _db.SaveChangesAsync(cToken);
        }

        /// <summary>
        /// ReverseMap makes each map usable in both directions, which the create, update and read
        /// paths all rely on.
        /// </summary>
        private sealed class DataSettingsProfile : Profile
        {
            public DataSettingsProfile()
            {
                CreateMap<KpiDataSettingsRepositoryModel, DashboardItemFieldKpiDataSettings>().ReverseMap();

                CreateMap<DashboardItemFieldPivotDataSettings, PivotDataSettingsRepositoryModel>().ReverseMap();

                CreateMap<DashboardItemFieldHeatMapDataSettings, HeatMapDataSettingsRepositoryModel>().ReverseMap();

                // The Include calls let a map requested through the base types dispatch to the
                // matching derived map by runtime type.
                CreateMap<IDataSettingsRepositoryModel, DashboardItemFieldBaseDataSettings>()
                .Include<KpiDataSettingsRepositoryModel, DashboardItemFieldKpiDataSettings>()
                .Include <PivotDataSettingsRepositoryModel, DashboardItemFieldPivotDataSettings>()
                .Include <HeatMapDataSettingsRepositoryModel, DashboardItemFieldHeatMapDataSettings>()
                .ReverseMap();
            }
        }

    }

    /// <summary>
    /// Holds the criteria passed to ApplyFilter in GetAllWhereAsync.
    /// </summary>
    public sealed class FieldSettingsRepositoryFilter : IQueryFilter<DashboardItemFieldBaseDataSettings>
    {
        public PropertyFilter<int> DashboardIFieldId { get; set; }
        public IEnumerable<System.Linq.Expressions.Expression<Func<DashboardItemFieldBaseDataSettings, bool>>> GetFilters()
        {
            // Bind builds the predicate list, and the one binding pairs DashboardIFieldId with the
            // entity's DashboardItemFieldId column.
            return this.Bind(bindings =>
            {
                bindings.Add(DashboardIFieldId, x => x.DashboardItemFieldId);
            });
        }
    }
}
