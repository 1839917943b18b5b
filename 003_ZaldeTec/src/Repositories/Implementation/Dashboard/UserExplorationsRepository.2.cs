/*
 * Reads user explorations for dashboard queries. It fetches rows without change tracking, narrows
 * them with the given filter, and maps them to UserExplorationsRepositoryModel through a mapper
 * owned by this repository. Failures come back as an Error result rather than an exception.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

/// <inheritdoc cref="IUserExplorationsRepository"/> 
public sealed class UserExplorationsRepository : IUserExplorationsRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _localMapper;

    /// <summary>
    /// Constructor for initializing UserExplorationsRepository.
    /// </summary>
    /// <param name="db">Database context</param>
    public UserExplorationsRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;

        // Each repository instance builds its own mapper from the private profile below, so these
        // maps are kept apart from any other mapper configuration.
        _localMapper = new MapperConfiguration(cfg =>
        {
            cfg.AddProfile<UserExplorationsRepositoryProfile>();
        }).CreateMapper();
    }

    /// <inheritdoc cref="IWhereFilterRepository{TFilter,TKey,TResult}.GetAllWhereAsync"/>
    public async Task<OperationResult<List<UserExplorationsRepositoryModel>>> GetAllWhereAsync(UserExplorationsRepositoryFilter filter,
        CancellationToken cToken = default)
    {
        try
        {
            // AsNoTracking suits this read-only query. ApplyFilter adds the filter's bound
            // conditions on DashboardItemId and OwnerId before ToListAsync runs the query.
            var items = await _db.UserExplorations
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            return OperationResult.Success(_localMapper.Map<List<UserExplorationsRepositoryModel>>(items));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }


    private sealed class UserExplorationsRepositoryProfile : Profile
    {
        public UserExplorationsRepositoryProfile()
        {
            // ReverseMap adds the entity-to-model direction that GetAllWhereAsync uses to the
            // model-to-entity map declared here.
            CreateMap<UserExplorationsRepositoryModel, Models.UserExploration>()
                .ReverseMap();
        }
    }
}
