/*
 * Stores and reads user filter rows through the EF Core context, converting between the UserFilter
 * entity and UserFiltersRepositoryModel with a mapper private to this class. CreateAsync and
 * UpdateAsync map the model onto an entity, save it, and map the saved entity back.
 * GetAllWhereAsync runs a read-only query narrowed by a UserFiltersRepositoryFilter inside a trace
 * scope.
 */
using AutoMapper;

using Microsoft.EntityFrameworkCore;

using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Filters;

public sealed class UserFiltersRepository(
    ZaldeTecDatabaseContext db,
    ITraceEventsLogger<TraceEventsLog> traceLogger)
    : IUserFiltersRepository
{
    private readonly ZaldeTecDatabaseContext _db = db;
    /// <summary>
    /// Each repository instance builds its own mapper configuration from the nested profile alone,
    /// so maps registered elsewhere do not apply here.
    /// </summary>
    private readonly IMapper _localMapper = new MapperConfiguration(
            cfg => cfg.AddProfile<UserFiltersRepositoryModelProfile>())
        .CreateMapper();

    private ITraceEventsLogger<TraceEventsLog> _traceLogger = traceLogger;

    public async Task<UserFiltersRepositoryModel> CreateAsync(UserFiltersRepositoryModel entity,
        CancellationToken cToken = default)
    {
        var newFilter = _localMapper.Map<UserFilter>(entity);

        await _db.AddAsync(newFilter, cToken);
        await _db.SaveChangesAsync(cToken);

        // Mapping from the entity after the save lets values that the save writes onto it, such as
        // keys set by EF Core, reach the caller.
        return _localMapper.Map<UserFiltersRepositoryModel>(newFilter);
    }

    public async Task<List<UserFiltersRepositoryModel>> GetAllWhereAsync(UserFiltersRepositoryFilter filter,
        CancellationToken cToken = default)
    {
        // The scope is disposed when the method returns, so it covers both the query and the
        // mapping.
        using var tScope = _traceLogger
            .DeriveTraceEventsLogScope($"{nameof(UserFiltersRepository)}.{nameof(GetAllWhereAsync)}");

        // AsNoTracking keeps the loaded rows out of the change tracker, since they are only read
        // and mapped.
        var result = await _db.UserFilters
            .AsNoTracking()
            .ApplyFilter(filter)
            .ToListAsync(cToken);

        return _localMapper.Map<List<UserFiltersRepositoryModel>>(result);
    }

    public async Task<UserFiltersRepositoryModel> UpdateAsync(int id, UserFiltersRepositoryModel entity, CancellationToken cToken = default)
    {
        // This query is tracked, so the values mapped onto dbEntity below are written by the
        // following SaveChangesAsync.
        var dbEntity = await _db.UserFilters.FirstOrDefaultAsync(f => f.Id == id, cToken);
        _localMapper.Map(entity, dbEntity);
        await _db.SaveChangesAsync(cToken);

        return _localMapper.Map<UserFiltersRepositoryModel>(dbEntity);
    }

    private sealed class UserFiltersRepositoryModelProfile : Profile
    {
        public UserFiltersRepositoryModelProfile()
        {
            // ReverseMap adds the model-to-entity map that CreateAsync and UpdateAsync rely on.
            CreateMap<UserFilter, UserFiltersRepositoryModel>()
                .ForMember(
                    dest => dest.Id,
                    opt =>
                        opt.MapFrom(
                            src => src.Id))
                .ForMember(
                    dest => dest.FilterId,
                    opt =>
                        opt.MapFrom(
                            src => src.FilterId))
                .ForMember(
                    dest => dest.ApplicationId,
                    opt =>
                        opt.MapFrom(
                            src => src.ApplicationId))
                .ForMember(
                    dest => dest.UserId,
                    opt =>
                        opt.MapFrom(
                            src => src.UserId))
                .ReverseMap();
        }
    }
}
