/*
 * Reads and writes DashboardItem rows through the EF Core context and maps them to and from
 * DashboardItemModelRepository with a private AutoMapper profile. Each public method catches any
 * exception and returns OperationResult: NotFound when no row matches, Error carrying the
 * exception, or Success with the mapped model. Reads use AsNoTracking. UpdateAsync instead loads a
 * tracked entity and copies the model onto it before SaveChangesAsync writes the change.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class DashboardItemRepository : IDashboardItemRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    /// <summary>
    /// Built only from DashboardItemRepositoryProfile, so this mapper knows only the maps that
    /// profile declares and none registered elsewhere in the application.
    /// </summary>
    private readonly IMapper _localMapper;
    public DashboardItemRepository(ZaldeTecDatabaseContext context)
    {
        _db = context;

        _localMapper = new MapperConfiguration(cfg =>
        {
            cfg.AddProfile<DashboardItemRepositoryProfile>();
        }).CreateMapper();
    }


    #region reading
    /// <summary>
    /// Items are loaded with their parent Dashboard, filtered by whatever criteria repositoryFilter
    /// binds, and then mapped as a whole list.
    /// </summary>
    public async Task<OperationResult<List<DashboardItemModelRepository>>> GetAllWhereAsync(DashboardItemRepositoryFilter repositoryFilter, CancellationToken cToken = default)
    {
        try
        {
            List<DashboardItem>? list = await _db.DashboardItems
                .Include(i => i.Dashboard)
                .AsNoTracking()
                .ApplyFilter(repositoryFilter)
                .ToListAsync(cToken);

            // An empty match is reported as NotFound, not as a successful empty list, so callers
            // must treat NotFound as "no items".
            if (list is null || list.Count == 0)
            {
                return OperationResult.NotFound();
            }

            return OperationResult.Success(_localMapper.Map<List<DashboardItemModelRepository>>(list));
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }


    #endregion

    #region inserting
    public async Task<OperationResult<DashboardItemModelRepository>> CreateAsync(DashboardItemModelRepository entity, CancellationToken cToken = default)
    {
        try
        {
            // The reverse map ignores DashboardItemBaseViewSettings, so the new row is added
            // without linking the view settings named by ViewSettingsId.
            DashboardItem newDashboardItem = _localMapper.Map<DashboardItem>(entity);

            _db.DashboardItems.Add(newDashboardItem);

            await _db.SaveChangesAsync(cToken);
            // newDashboardItem.Id is read after the save, by which time EF Core has set any
            // store-generated key. The caller's record is returned as given, with only Id replaced
            // through the with expression.
            return OperationResult.Success(entity with { Id = newDashboardItem.Id });
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }
    #endregion

    #region deleting
    public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // The row is loaded first so that an unknown id yields NotFound before any delete is
            // attempted.
            DashboardItem? dbEntity = await _db.DashboardItems
                .FirstOrDefaultAsync(x => x.Id == id, cToken);

            if (dbEntity is null)
            {
                return OperationResult.NotFound();
            }

            _db.DashboardItems.Remove(dbEntity);

            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }
    #endregion

    #region updating
    public async Task<OperationResult<DashboardItemModelRepository>> UpdateAsync(int id, DashboardItemModelRepository entity, CancellationToken cToken = default)
    {
        try
        {
            // View settings are included so that mapping dbEntity back to the model can read
            // DashboardItemBaseViewSettings.Id for ViewSettingsId. The entity is tracked so the
            // values copied onto it are detected and saved by SaveChangesAsync.
            DashboardItem? dbEntity = await _db.DashboardItems
                .Include(di => di.DashboardItemBaseViewSettings)
                .FirstOrDefaultAsync(f => f.Id == id, cToken);

            if (dbEntity is null)
            {
                return OperationResult.NotFound();
            }

            // Copies the model's mapped members onto the loaded entity in place. Its view settings
            // stay as loaded because the reverse map ignores them.
            _localMapper.Map(entity, dbEntity);

            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success(_localMapper.Map<DashboardItemModelRepository>(dbEntity));
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }
    #endregion

    #region get
    /// <summary>
    /// This read does not include DashboardItemBaseViewSettings, unlike UpdateAsync. ViewSettingsId
    /// in the result therefore comes from a navigation this query does not load.
    /// </summary>
    public async Task<OperationResult<DashboardItemModelRepository>> GetByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            DashboardItem? dbEntity = await _db.DashboardItems
                .AsNoTracking()
                .FirstOrDefaultAsync(f => f.Id == id, cToken);

            return dbEntity is null
                ? OperationResult.NotFound()
                : OperationResult.Success(_localMapper.Map<DashboardItemModelRepository>(dbEntity));
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }
    #endregion

    #region profile
    // list all the custom mappings here that we don't want to globaly declare in the AutoMapper.Profile
    // e.g. [SourceProperty -> DestinationProperty] which would then create collision in the mapping elsewhere in the repo layer
    private sealed class DashboardItemRepositoryProfile : Profile
    {
        public DashboardItemRepositoryProfile()
        {
            // MemberList.Destination makes configuration validation require every model member to
            // be mapped. ViewSettingsId is flattened from the nested view settings. On the reverse
            // direction, the view settings navigation is ignored, so model-to-entity maps never
            // replace it.
            CreateMap<DashboardItem, DashboardItemModelRepository>(MemberList.Destination)
                .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
                .ForMember(dest => dest.Title, opt => opt.MapFrom(src => src.Title))
                .ForMember(dest => dest.DashboardId, opt => opt.MapFrom(src => src.DashboardId))
                .ForMember(dest => dest.GraphType, opt => opt.MapFrom(src => src.GraphType))
                .ForMember(dest => dest.FlatGraphConfigs, opt => opt.MapFrom(src => src.FlatGraphConfigs))
                .ForMember(dest => dest.ParentItemId, opt => opt.MapFrom(src => src.ParentItemId))
                .ForMember(dest => dest.VisualizationId, opt => opt.MapFrom(src => src.VisualizationId))
                .ForMember(dest => dest.ViewSettingsId, opt => opt.MapFrom(src => src.DashboardItemBaseViewSettings.Id))
                .ReverseMap()
                .ForMember(dest => dest.DashboardItemBaseViewSettings, opt => opt.Ignore());
        }
    }
    #endregion
}
