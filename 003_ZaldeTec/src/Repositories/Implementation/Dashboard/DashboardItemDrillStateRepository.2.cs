/*
 * Stores and reads drill states for dashboard items through the EF Core context, converting
 * between entity and repository model with a mapper configured inside the class. Reads load each
 * state's field and that field's dimension so the mapper can flatten them, and results come back
 * ordered by SortOrder. Creation places a new state after the highest SortOrder already used by
 * the same dashboard item, and deletion leaves the other states' orders untouched. Failures are
 * caught and returned as error results instead of being thrown.
 */
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class DashboardItemDrillStateRepository(ZaldeTecDatabaseContext db) : IDashboardItemDrillStateRepository
{
    private readonly ZaldeTecDatabaseContext _db = db;


    /// <summary>
    /// Built for each repository instance. The entity-to-model map reads through navigation
    /// properties, so DashboardItemField and its DashboardItemDimension must be loaded before
    /// mapping, as GetAllWhereAsync does.
    /// </summary>
    private readonly IMapper _localMapper = new MapperConfiguration(cfg =>
    {
        cfg.CreateMap<DashboardItemDrillState, DrillStateRepositoryModel>()
            .ForMember(dest => dest.DashboardItemFieldId, opt => opt.MapFrom(src => src.DashboardItemFieldId))
            .ForPath(dest => dest.DataSetFieldId,
                opt => opt.MapFrom(src => src.DashboardItemField.DashboardItemDimension.DataSetFieldId))
            .ForPath(dest => dest.DashboardItemId,
                opt => opt.MapFrom(src => src.DashboardItemField.DashboardItemId))
            .ForPath(dest => dest.Title,
                opt => opt.MapFrom(src => src.DashboardItemField.Title));

        // The reverse map names only the two id members explicitly, and every other member relies
        // on AutoMapper's name matching.
        cfg.CreateMap<DrillStateRepositoryModel, DashboardItemDrillState>()
            .ForMember(dest => dest.DashboardItemFieldId, opt => opt.MapFrom(src => src.DashboardItemFieldId))
            .ForMember(dest => dest.DashboardItemId, opt => opt.MapFrom(src => src.DashboardItemId));
    }).CreateMapper();

    public async Task<OperationResult<List<DrillStateRepositoryModel>>> GetAllWhereAsync(
        DrillStateRepositoryFilter filter,
        CancellationToken cToken = default)
    {
        try
        {
            // The query is read-only, and the Include chain is what supplies the mapper with
            // DataSetFieldId and Title.
            var drillStates = await _db.DashboardItemDrillStates!.AsNoTracking().Include(i => i.DashboardItemField)
                .ThenInclude(ti => ti.DashboardItemDimension)
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            // An empty result is reported as NotFound rather than as a successful empty list.
            if (drillStates is not null && drillStates.Count == 0)
            {
                return OperationResult.NotFound();
            }

            // Ordering happens in memory after the query has run, by ascending SortOrder.
            return OperationResult.Success(_localMapper.Map<List<DrillStateRepositoryModel>>(drillStates.OrderBy(o => o.SortOrder)));
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<OperationResult<DrillStateRepositoryModel>> CreateAsync(DrillStateRepositoryModel entity,
        CancellationToken cToken = default)
    {
        try
        {
            // This computes the next sort position. If the item's existing states have orders 0, 1
            // and 4, the new state gets 5, and if it has none it gets 0.
            var sortOrder = 0;
            var allStates = await _db.DashboardItemDrillStates!.AsNoTracking()
                .Where(w => w.DashboardItemId == entity.DashboardItemId)
                .ToListAsync(cToken);
            if (allStates.Any())
            {
                sortOrder = allStates.Max(o => o.SortOrder) + 1;
            }

            DashboardItemDrillState addEntity = _localMapper.Map<DashboardItemDrillState>(entity);
            // This is set after mapping so that the computed value replaces whatever the mapping
            // produced.
            addEntity.SortOrder = sortOrder;

            _db.DashboardItemDrillStates!.Add(addEntity);
            await _db.SaveChangesAsync(cToken);
            // The entity is mapped back only after the save, so the returned model reflects what
            // was written.
            return OperationResult.Success(_localMapper.Map<DrillStateRepositoryModel>(addEntity));
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            var existing = await _db.DashboardItemDrillStates!.FirstOrDefaultAsync(f => f.Id == id, cToken);
            // A missing id returns NotFound before anything is removed.
            if (existing == null)
            {
                return OperationResult.NotFound();
            }

            // The remaining states keep their SortOrder values, so a gap left by a deleted state
            // is only reused if that state held the highest order.
            _db.DashboardItemDrillStates!.Remove(existing);
            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }
}

/// <summary>
/// This is the filter given to ApplyFilter. GetFilters binds its DashboardItemId property filter to
/// the entity's DashboardItemId.
/// </summary>
public sealed record DrillStateRepositoryFilter : IQueryFilter<DashboardItemDrillState>
{
    public PropertyFilter<int> DashboardItemId { get; set; } = default!;

    public IEnumerable<Expression<Func<DashboardItemDrillState, bool>>> GetFilters()
    {
        return this.Bind(bindings =>
        {
            bindings.Add(DashboardItemId, x => x.DashboardItemId);
        });
    }
}
