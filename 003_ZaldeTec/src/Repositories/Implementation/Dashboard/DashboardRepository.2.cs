/*
 * Reads dashboards from the database context without change tracking and returns them as
 * repository models, mapped by a private AutoMapper profile that turns stored icon bytes into
 * Base64 text. Two lookups wrap the outcome in OperationResult, turning a missing row into
 * NotFound and any thrown exception into Error. The third lookup returns the model or null and
 * lets exceptions reach the caller.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using RepositoryDashboardModel = ZaldeTec.Repositories.RepositoryModel.DashboardRepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class DashboardRepository : IDashboardRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _localMapper;

    public DashboardRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
        // Each repository instance builds its own mapper, and that mapper holds only the profile
        // below.
        _localMapper = new MapperConfiguration(cfg => cfg.AddProfile<DashboardRepositoryProfile>()).CreateMapper();
    }
    
    public async Task<OperationResult<RepositoryDashboardModel>> GetByIdAsync(int id, CancellationToken cToken)
    {
        try
        {
            var result = await _db.Dashboards.AsNoTracking()
                .FirstOrDefaultAsync(f => f.Id == id, cToken);

            // Takes the first row with this id. When there is no row, the result is NotFound
            // rather than a success carrying null.
            return result is null
                ? OperationResult.NotFound()
                : OperationResult.Success<RepositoryDashboardModel>(_localMapper.Map<RepositoryDashboardModel>(result));
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }
    
    public async Task<OperationResult<List<RepositoryDashboardModel>>> GetAllWhereAsync(
        DashboardRepositoryFilter filter,
        CancellationToken cToken = default)
    {
        try
        {
            List<Models.Dashboard> filtered = await _db.Dashboards.AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            // When no rows match, the result is NotFound rather than a successful empty list.
            return filtered.Any()
                ? OperationResult.Success(_localMapper.Map<List<RepositoryDashboardModel>>(filtered))
                : OperationResult.NotFound();
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
    
    public async Task<RepositoryDashboardModel> GetDashboardOrDefaultAsync(int id, CancellationToken cToken = default)
    {
        // SingleOrDefaultAsync throws if more than one row has this id. With no try/catch here,
        // that exception reaches the caller, as does a database failure.
        var result = await _db.Dashboards.AsNoTracking().SingleOrDefaultAsync(d => d.Id == id, cToken);

        return result is null ? null : _localMapper.Map<RepositoryDashboardModel>(result);
    }


    #region AutoMapperProfiles

    private sealed class DashboardRepositoryProfile : Profile
    {
        public DashboardRepositoryProfile()
        {
            // Other members map by name, and only Icon is converted. For example, bytes {1,2,3}
            // become "AQID", and a null icon stays null.
            CreateMap<Models.Dashboard, RepositoryDashboardModel>()
                .ForMember(dest => dest.Icon, opt => opt.MapFrom(src => src.Icon != null 
                    ? Convert.ToBase64String(src.Icon)
                    : null));
        }
    }

    #endregion
}
