/*
 * Reads, creates, updates and deletes dashboard item sort rows in the database context. It
 * converts them to and from repository models with a mapper built privately from a single nested
 * profile. Reads do not track entities. Writes finish with their own SaveChangesAsync call, so
 * each method commits its changes on return.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Database.Entities.DataConfigsAdditional;


namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class DashboardItemSortRepository : IDashboardItemSortRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _localMapper;

    public DashboardItemSortRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
        // The mapper configuration holds only the nested profile, so this mapper knows just the
        // model and entity maps defined below.
        var localMapperConfiguration = new MapperConfiguration(
            cfg => cfg.AddProfile<DashboardItemSortRepositoryProfile>()
        );

        _localMapper = localMapperConfiguration.CreateMapper();
    }

    public async Task<List<DashboardItemSortRepositoryModel>> GetAllWhereAsync(
        DashboardItemSortRepositoryFilter filter,
        CancellationToken cToken = default)
    {
        // The DashboardItemField navigation is loaded eagerly, and AsNoTracking means changes to
        // the returned data never reach the context.
        var dbData = await _db.DashboardItemSorts
            .Include(i => i.DashboardItemField)
            .AsNoTracking()
            .ApplyFilter(filter)
            .ToListAsync(cToken);

        return _localMapper
            .Map<List<DashboardItemSortRepositoryModel>>(dbData);
    }

    public async Task<DashboardItemSortRepositoryModel> CreateAsync(
        DashboardItemSortRepositoryModel entity,
        CancellationToken cToken = default)
    {
        var addSort = _localMapper.Map<DashboardItemSort>(entity);

        _db.DashboardItemSorts.Add(addSort);

        await _db.SaveChangesAsync(cToken);

        // The mapped entity is saved before it is mapped back, so store-generated values written
        // back by EF Core, such as the key, appear in the result.
        return _localMapper
            .Map<DashboardItemSortRepositoryModel>(addSort);
    }


    public async Task<DashboardItemSortRepositoryModel> UpdateAsync(
        int id,
        DashboardItemSortRepositoryModel entity,
        CancellationToken cToken = default
    )
    {
        // The entity is loaded tracked, so the changes to its properties are saved by
        // SaveChangesAsync without an explicit Update call.
        var dbSort = await _db.DashboardItemSorts.FirstOrDefaultAsync(f => f.Id == id, cToken);

        if (dbSort == null)
            throw new InvalidOperationException($"DashboardItemSortRepositoryModel with id {id} does not exist.");

        // Only these four properties are copied from the model; any other value on it is ignored.
        dbSort.SortType = entity.SortType;
        dbSort.IsTargetRelated = entity.IsTargetRelated;
        dbSort.TargetFieldId = entity.TargetFieldId;
        dbSort.DashboardItemFieldId = entity.DashboardItemFieldId;

        await _db.SaveChangesAsync(cToken);

        return _localMapper.Map<DashboardItemSortRepositoryModel>(dbSort);
    }

    public async Task DeleteRangeByIdsAsync(IEnumerable<int> ids, CancellationToken cToken = default)
    {
        // Ids with no matching row are simply skipped. An empty id set loads nothing, and the save
        // then has no changes to write.
        var sortsToDelete = await _db.DashboardItemSorts.Where(s => ids.Contains(s.Id)).ToArrayAsync(cToken);
        _db.DashboardItemSorts.RemoveRange(sortsToDelete);

        await _db.SaveChangesAsync(cToken);
    }

    private sealed class DashboardItemSortRepositoryProfile : Profile
    {
        public DashboardItemSortRepositoryProfile()
        {
            // ReverseMap adds the entity-to-model direction, which the read, create and update
            // methods all use to return models.
            CreateMap<DashboardItemSortRepositoryModel, DashboardItemSort>()
                .ForMember(
                    des => des.DashboardItemFieldId,
                    opt => opt.MapFrom(src => src.DashboardItemFieldId)
                )
                .ReverseMap();
        }
    }
}
