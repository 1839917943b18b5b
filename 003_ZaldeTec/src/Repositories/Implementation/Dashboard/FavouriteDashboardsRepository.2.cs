/*
 * Loads favourite-dashboard rows that match a filter, without change tracking, and maps them to
 * repository models through a private AutoMapper profile. It wraps the list in OperationResult and
 * any thrown exception in Error.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class FavouriteDashboardsRepository : IFavouriteDashboardsRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _localMapper;

    public FavouriteDashboardsRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
        // The mapper is built per instance and knows only this profile.
        _localMapper = new MapperConfiguration(cfg => cfg.AddProfile<FavouriteDashboardsRepositoryProfile>()).CreateMapper();
    }
    
    public async Task<OperationResult<List<FavouriteDashboardsRepositoryModel>>> GetAllWhereAsync(FavouriteDashboardsRepositoryFilter filter,
        CancellationToken cToken = default)
    {
        try
        {
            List<Models.FavouriteDashboard> dashboards = await _db.FavouriteDashboards
                .AsNoTracking()
                .AsQueryable()
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            // Unlike the dashboard lookup, no matches still yields Success, with an empty list.
            return OperationResult.Success(_localMapper.Map<List<FavouriteDashboardsRepositoryModel>>(dashboards));
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    #region AutoMapperProfiles

    private sealed class FavouriteDashboardsRepositoryProfile : Profile
    {
        public FavouriteDashboardsRepositoryProfile()
        {
            // ReverseMap also registers the entity-to-model direction, which is the one used
            // above. Members pair up by matching names.
            CreateMap<FavouriteDashboardsRepositoryModel, Models.FavouriteDashboard>()
                .ReverseMap();
        }
    }

    #endregion
}
