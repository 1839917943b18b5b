/*
 * Reads, creates, updates and deletes dashboard field data settings of two kinds, KPI and pivot,
 * each kept in its own database set. The methods switch on the model's runtime type to choose the
 * set and the AutoMapper map. They return an OperationResult holding the mapped model, NotFound or
 * the caught exception. Deletion works on the shared base set by id. All mapping goes through a
 * private mapper built from the nested profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class DashboardItemBaseDataSettingsRepository(ZaldeTecDatabaseContext db) : IDashboardItemBaseDataSettingsRepository
{
    private readonly ZaldeTecDatabaseContext _db = db;
    /// <summary>
    /// Each repository instance builds its own mapper from DataSettingsProfile only, so maps
    /// registered elsewhere are not used here.
    /// </summary>
    private readonly IMapper _localMapper = new MapperConfiguration(cfg => cfg.AddProfile<DataSettingsProfile>())
        .CreateMapper();

    public async Task<OperationResult<List<IDataSettingsRepositoryModel>>> GetAllWhereAsync(FieldSettingsRepositoryFilter filter,
        CancellationToken cToken = default)
    {
        try
        {
            List<IDataSettingsRepositoryModel> result = [];

            // AsNoTracking means the context does not track the returned entities, and the same
            // filter narrows both the KPI and the pivot set.
            var kpiGeneralEntity = await _db.DashboardItemKpiDataSettings.AsNoTracking()
                .ApplyFilter(filter).ToListAsync(cToken);

            result.AddRange(_localMapper.Map<List<KpiDataSettingsRepositoryModel>>(kpiGeneralEntity).ToList());

            // Pivot rows are appended after all KPI rows, so the list holds KPI results first, and
            // an empty set adds nothing.
            var generalEntities = await _db.DashboardItemPivotDataSettings.AsNoTracking()
                .ApplyFilter(filter).ToListAsync(cToken);

            result.AddRange(_localMapper.Map<List<PivotDataSettingsRepositoryModel>>(generalEntities).ToList());

            return OperationResult.Success(result);
        }
        catch (Exception e)
        {
            // Any failure, including a cancelled query, comes back as an error result rather than
            // an exception.
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult<IDataSettingsRepositoryModel>> CreateAsync(IDataSettingsRepositoryModel entity, 
        CancellationToken cToken = default)
    {
        try
        {
            // The model's runtime type picks the target set, and a model of any other type gets
            // NotFound without touching the database.
            if(entity is KpiDataSettingsRepositoryModel kpiDataSettingsRepositoryModel)
            {
                var addKpiEntity = _localMapper.Map<DashboardItemFieldKpiDataSettings>(kpiDataSettingsRepositoryModel);

                _db.DashboardItemKpiDataSettings.Add(_localMapper.Map<DashboardItemFieldKpiDataSettings>(addKpiEntity));
                await _db.SaveChangesAsync(cToken);

                return OperationResult.Success<IDataSettingsRepositoryModel>(_localMapper.Map<KpiDataSettingsRepositoryModel>(addKpiEntity));
            }
            else if (entity is PivotDataSettingsRepositoryModel pivotDataSettingsRepositoryModel)
            {
                var addPivotEntity = _localMapper.Map<DashboardItemFieldPivotDataSettings>(pivotDataSettingsRepositoryModel);
                _db.DashboardItemPivotDataSettings.Add(addPivotEntity);
                await _db.SaveChangesAsync(cToken);

                // The result is mapped after SaveChangesAsync, so values the database writes onto
                // the tracked entity, such as a generated key, appear in the returned model.
                return OperationResult.Success<IDataSettingsRepositoryModel>(_localMapper.Map<PivotDataSettingsRepositoryModel>(addPivotEntity));
            }
            else return OperationResult.NotFound();
        }
        catch (Exception e)
        {
             return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult<IDataSettingsRepositoryModel>> UpdateAsync(int id, IDataSettingsRepositoryModel entity,
        CancellationToken cToken = default)
    {
        try
        {
            if (entity is KpiDataSettingsRepositoryModel kpiDataSettingsRepositoryModel)
            {
                // The row is found by the id argument, not by any id on the model, and a missing
                // row gives NotFound before anything changes.
                var dbKpiEntity = await _db.DashboardItemKpiDataSettings.FirstOrDefaultAsync(x => x.Id == id, cToken);
                if (dbKpiEntity is null)
                    return OperationResult.NotFound();

                // Mapping onto the tracked entity changes it in place, so SaveChangesAsync saves
                // those changes without an Update call.
                _localMapper.Map(kpiDataSettingsRepositoryModel, dbKpiEntity);
                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success<IDataSettingsRepositoryModel>(_localMapper.Map<KpiDataSettingsRepositoryModel>(dbKpiEntity));
            }
            else if (entity is PivotDataSettingsRepositoryModel pivotDataSettingsRepositoryModel)
            {
                var dbPivotEntity = await _db.DashboardItemPivotDataSettings.FirstOrDefaultAsync(x => x.Id == id, cToken);
                if (dbPivotEntity is null)
                    return OperationResult.NotFound();

                // Only these five members are copied, so any other member of the stored pivot row
                // keeps its value.
                dbPivotEntity.DashboardItemFieldId = pivotDataSettingsRepositoryModel.DashboardItemFieldId;
                dbPivotEntity.Key = pivotDataSettingsRepositoryModel.Key;
                dbPivotEntity.ApplyFor = (ZaldeTec.Core.Enums.RowOrColumnType)pivotDataSettingsRepositoryModel.ApplyFor;
                dbPivotEntity.SortId = pivotDataSettingsRepositoryModel.SortId;
                dbPivotEntity.SortingColumnStack = pivotDataSettingsRepositoryModel.SortingColumnStack;
                
                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success<IDataSettingsRepositoryModel>(_localMapper.Map<PivotDataSettingsRepositoryModel>(dbPivotEntity));
            }
            else return OperationResult.NotFound();
        }
        catch (Exception e)
        {
             return OperationResult.Error(e);
        }
    }

   
    /// <summary>
    /// Ids with no matching row just drop out of the query, and an empty id list removes nothing.
    /// Errors are not caught here, so they reach the caller.
    /// </summary>
    public async Task DeleteRangeByIdsAsync(IEnumerable<int> ids, CancellationToken cToken = default)
    {
        var dsForDeleting = await
            _db.DashboardItemFieldBaseDataSettings.Where(bds => ids.Contains(bds.Id)).ToArrayAsync(cToken);
        _db.DashboardItemFieldBaseDataSettings.RemoveRange(dsForDeleting);
        await _db.SaveChangesAsync(cToken);
    }

    #region auto mapper
    /// <summary>
    /// ReverseMap gives each map both directions, entity to model and model to entity.
    /// </summary>
    private sealed class DataSettingsProfile : Profile
    {
        public DataSettingsProfile()
        {
            CreateMap<KpiDataSettingsRepositoryModel, DashboardItemFieldKpiDataSettings>()
                .ReverseMap();

            CreateMap<DashboardItemFieldPivotDataSettings, PivotDataSettingsRepositoryModel>()
            .ReverseMap();

            // The Include calls let a map from the interface to the base entity pass on to the KPI
            // or pivot map, chosen by the source's runtime type.
            CreateMap<IDataSettingsRepositoryModel, DashboardItemFieldBaseDataSettings>()
                .Include<KpiDataSettingsRepositoryModel, DashboardItemFieldKpiDataSettings>()
                .Include<PivotDataSettingsRepositoryModel, DashboardItemFieldPivotDataSettings>()
                .ReverseMap();
        }
    }
    #endregion
}
