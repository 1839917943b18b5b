/*
 * Stores and reads dashboard item sort settings through the EF Core context, converting between
 * entity and repository model with a mapper built from the nested profile. Reads run untracked and
 * load the related item field. Create, update and delete each commit at once with
 * SaveChangesAsync. Failures surface as exceptions, so a missing id on update throws instead of
 * returning a status.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using DashboardItemSort = ZaldeTec.Models.DataConfigsAdditional.DashboardItemSort;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class DashboardItemSortRepository : IDashboardItemSortRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    /// <summary>
    /// Built once per repository instance from the nested profile alone, so only the sort mappings
    /// are configured in it.
    /// </summary>
    private readonly IMapper _localMapper;

    public DashboardItemSortRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
        var config = new MapperConfiguration(cfg =>
        {
            cfg.AddProfile<DashboardItemSortRepositoryProfile>();
        });
        _localMapper = config.CreateMapper();
    }

    public async Task<List<DashboardItemSortRepositoryModel>> GetAllWhereAsync(DashboardItemSortRepositoryFilter filter, CancellationToken cToken = new CancellationToken())
    {
        // Untracked read, so changes to the returned entities are never saved by this context. No
        // matching row gives an empty list, not an error.
        var sorts = await _db.DashboardItemSorts
            .AsNoTracking()
            .Include(i => i.DashboardItemField)
            .ApplyFilter(filter)
            .ToListAsync(cToken);
        return _localMapper.Map<List<DashboardItemSortRepositoryModel>>(sorts);
    }

    public async Task<DashboardItemSortRepositoryModel> CreateAsync(DashboardItemSortRepositoryModel entity, CancellationToken cToken = new CancellationToken())
    {
        var addSort = _localMapper.Map<DashboardItemSort>(entity);
        _db.DashboardItemSorts.Add(addSort);
        await _db.SaveChangesAsync(cToken);
        // Mapped after the save so that values EF Core writes back onto the entity, such as a
        // generated key, appear in the result.
        return _localMapper.Map<DashboardItemSortRepositoryModel>(addSort);
    }

    public async Task<DashboardItemSortRepositoryModel> UpdateAsync(int id, DashboardItemSortRepositoryModel entity, CancellationToken cToken = new CancellationToken())
    {
        // Tracked query, so SaveChangesAsync detects the field assignments below and writes them.
        var dbSort = await _db.DashboardItemSorts.FirstOrDefaultAsync(f => f.Id == id, cToken);
        if (dbSort == null)
        {
            throw new InvalidOperationException($"DashboardItemSortRepositoryModel with id {id} does not exist.");
        }

        // Only these four fields are copied, and entity.Id and any other members are ignored.
        dbSort.SortType = entity.SortType;
        dbSort.IsTargetRelated = entity.IsTargetRelated;
        dbSort.TargetFieldId = entity.TargetFieldId;
        dbSort.DashboardItemFieldId = entity.DashboardItemFieldId;
        await _db.SaveChangesAsync(cToken);
        return _localMapper.Map<DashboardItemSortRepositoryModel>(dbSort);
    }

    public async Task DeleteRangeByIdsAsync(IEnumerable<int> ids, CancellationToken cToken = default)
    {
        // Ids with no matching row are skipped silently, and an empty ids sequence removes
        // nothing.
        var sortForDelete = await _db.DashboardItemSorts
            .Where(s => ids.Contains(s.Id))
            .ToArrayAsync(cToken);

        _db.DashboardItemSorts.RemoveRange(sortForDelete);
        await _db.SaveChangesAsync(cToken);
    }

    private sealed class DashboardItemSortRepositoryProfile : Profile
    {
        public DashboardItemSortRepositoryProfile()
        {
            CreateMap<DashboardItemSortRepositoryModel, DashboardItemSort>()
                .ForMember(des => des.DashboardItemFieldId, opt => opt.MapFrom(src => src.DashboardItemFieldId))
                .ReverseMap();
        }
    }
}
