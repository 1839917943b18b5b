/*
 * Reads, creates, updates and deletes dashboard items through the EF Core context, wrapping every
 * outcome in OperationResult so that callers receive NotFound or Error values instead of
 * exceptions. Mapping between the DashboardItem entity and DashboardItemModelRepository goes
 * through a private AutoMapper profile that each repository instance builds for itself. Deleting
 * an item also deletes the items related to it in the same dashboard, in the order given by a
 * tree-traversal helper. Only GetAllWhereAsync opens a trace scope.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class DashboardItemRepository : IDashboardItemRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _localMapper;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

    public DashboardItemRepository(
        ZaldeTecDatabaseContext context,
        ITraceEventsLogger<TraceEventsLog> traceLogger)
    {
        _db = context;
        _traceLogger = traceLogger;
        // A new mapper configuration is built each time a repository is constructed, so the mapper
        // is private to this instance.
        var config = new MapperConfiguration(cfg => cfg.AddProfile<DashboardItemRepositoryProfile>());

        _localMapper = config.CreateMapper();
    }

    public async Task<OperationResult<List<DashboardItemModelRepository>>> GetAllWhereAsync(DashboardItemRepositoryFilter repositoryFilter, CancellationToken cToken = default)
    {
        // The scope is named "DashboardItemRepository.GetAllWhereAsync" and is disposed when the
        // method returns, including on the error path.
        using var tScope = _traceLogger.DeriveTraceEventsLogScope($"{nameof(DashboardItemRepository)}.{nameof(GetAllWhereAsync)}");
        try
        {
            // The parent Dashboard is loaded with each item, and the results are read without
            // change tracking.
            var entitites = await _db.DashboardItems
                .Include(i => i.Dashboard)
                .AsNoTracking()
                .ApplyFilter(repositoryFilter)
                .ToListAsync(cToken);

            // An empty result is reported as NotFound, not as Success with an empty list.
            if (entitites is not null && entitites.Count == 0)
                return OperationResult.NotFound();

            return OperationResult.Success(_localMapper.Map<List<DashboardItemModelRepository>>(entitites));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult<DashboardItemModelRepository>> CreateAsync(DashboardItemModelRepository entity, CancellationToken cToken = default)
    {
        try
        {
            // The reverse map ignores DashboardItemBaseViewSettings, so the new entity gets no
            // view-settings navigation from the model.
            var newDashboardItem = _localMapper.Map<DashboardItem>(entity);

            _db.DashboardItems.Add(newDashboardItem);
            await _db.SaveChangesAsync(cToken);

            // SaveChangesAsync fills in the generated key, which is copied into a new record; the
            // other fields are returned as passed in, not reloaded.
            entity = entity with { Id = newDashboardItem.Id };

            return OperationResult.Success(entity);
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // The item is loaded first to find its DashboardId and to return NotFound for an
            // unknown id.
            var entity = await _db.DashboardItems.FirstOrDefaultAsync(x => x.Id == id, cToken);
            if (entity is null)
                return OperationResult.NotFound();

            // All items of that dashboard are loaded (tracked) so the hierarchy can be walked in
            // memory; the target item is among them.
            var dashboardItems = await _db.DashboardItems
                .Where(item => item.DashboardId == entity.DashboardId)
                .ToListAsync(cToken);

            // The helper receives only (Id, ParentItemId) pairs, and the loop removes items in the
            // order it returns their ids.
            var bottomUpIds = DashboardItemTreeTraversalHelper.GetBottomUpIds(
                id,
                dashboardItems.Select(item => new DashboardItemHierarchyNode(item.Id, item.ParentItemId)));

            foreach (var itemId in bottomUpIds)
            {
                var dashboardItem = dashboardItems.Find(item => item.Id == itemId);
                // Ids returned by the helper that are not in the loaded list are skipped.
                if (dashboardItem is null)
                    continue;

                _db.DashboardItems.Remove(dashboardItem);
                // Each removal is saved on its own, so a failing save returns Error but leaves the
                // earlier removals committed.
                await _db.SaveChangesAsync(cToken);
            }

            return OperationResult.Success();
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult<DashboardItemModelRepository>> UpdateAsync(int id, DashboardItemModelRepository entity, CancellationToken cToken = default)
    {
        try
        {
            // The view settings are included so that mapping the result back can read their Id
            // into ViewSettingsId.
            var dbEntity = await _db.DashboardItems
                .Include(di => di.DashboardItemBaseViewSettings)
                .FirstOrDefaultAsync(f => f.Id == id, cToken);

            if (dbEntity is null)
                return OperationResult.NotFound();

            // Copies the model onto the tracked entity in place; SaveChangesAsync then writes the
            // detected changes.
            _localMapper.Map(entity, dbEntity);

            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(_localMapper.Map<DashboardItemModelRepository>(dbEntity));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult<DashboardItemModelRepository>> GetByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            var entity = await _db.DashboardItems.AsNoTracking().FirstOrDefaultAsync(f => f.Id == id, cToken);
            if (entity is null)
                return OperationResult.NotFound();

            return OperationResult.Success(_localMapper.Map<DashboardItemModelRepository>(entity));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    /// <summary>
    /// MemberList.None turns off the check for unmapped members; ViewSettingsId is flattened from
    /// the view-settings navigation, and ReverseMap adds the model-to-entity map used by
    /// CreateAsync and UpdateAsync.
    /// </summary>
    private sealed class DashboardItemRepositoryProfile : Profile
    {
        public DashboardItemRepositoryProfile()
        {
            CreateMap<DashboardItem, DashboardItemModelRepository>(MemberList.None)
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
}
