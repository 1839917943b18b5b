/*
 * Stores and queries links between users and filters. A mapper built from a private profile
 * translates between the stored UserFilter entity and the repository model. Each public method
 * wraps its work in try/catch and returns any exception as an error OperationResult instead of
 * throwing it. Create, delete and update save at once, while reads run an untracked query narrowed
 * by a filter record whose property filters are bound to entity members.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.DataConfigsAdditional.Filters;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Implementation.Filters;

public sealed class UserFiltersRepository : IUserFiltersRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _localMapper;

    public UserFiltersRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
        // The mapper is built for each instance from this profile alone, so it knows only the
        // UserFilter-to-model map and its reverse.
        _localMapper = new MapperConfiguration(cfg => cfg.AddProfile<UserFiltersRepositoryModelProfile>()).CreateMapper();
    }

    public async Task<OperationResult<UserFiltersRepositoryModel>> CreateAsync(UserFiltersRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            var newFilter = _localMapper.Map<UserFilter>(entity);
            await _db.AddAsync(newFilter, cToken);
            await _db.SaveChangesAsync(cToken);
            // Mapping back after the save lets the result carry any values set on the entity while
            // saving, not just the caller's input.
            var result = _localMapper.Map<UserFiltersRepositoryModel>(newFilter);

            return OperationResult.Success(result);
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult<UserFiltersRepositoryModel>> DeleteByEntityAsync(UserFiltersRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            // Before any database work, a request is rejected if the model is null or its Id or
            // FilterId is default.
            if (entity == null || entity.Id == default || entity.FilterId == default)
                return OperationResult.Error(new ArgumentNullException("Error while deleteentity"));

            // A new entity mapped from the model is removed instead of one loaded from the
            // database, so the delete goes by the mapped key without a read. The caller's model is
            // returned as the result.
            var dbEntity = _localMapper.Map<UserFilter>(entity);
            _db.UserFilters.Remove(dbEntity);

            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(entity);
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult<List<UserFiltersRepositoryModel>>> GetAllWhereAsync(UserFiltersRepositoryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            var result = await _db.UserFilters.AsNoTracking().ApplyFilter(filter)
                                                        .ToListAsync(cToken);

            // An empty list is reported as NotFound, not as a success holding zero items.
            if (result is not null && (result.Count == default))
                return OperationResult.NotFound();

            var resultModel = _localMapper.Map<List<UserFiltersRepositoryModel>>(result);
            return OperationResult.Success(resultModel);
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult<UserFiltersRepositoryModel>> UpdateAsync(int id, UserFiltersRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            // The entity is loaded with tracking, so the in-place mapping below shows up as
            // changes for SaveChanges to write.
            var dbEntity = await _db.UserFilters.FirstOrDefaultAsync(f => f.Id == id, cToken);

            if (dbEntity == null)
                return OperationResult.NotFound();

            // Overwrites the mapped members of the tracked entity with the model's values, using
            // the reverse map.
            _localMapper.Map(entity, dbEntity);
            await _db.SaveChangesAsync(cToken);

            var resultModel = _localMapper.Map<UserFiltersRepositoryModel>(dbEntity);

            return OperationResult.Success(resultModel);
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    private sealed class UserFiltersRepositoryModelProfile : Profile
    {
        public UserFiltersRepositoryModelProfile()
        {
            // ReverseMap supplies the model-to-entity direction used by create, delete and update.
            CreateMap<UserFilter, UserFiltersRepositoryModel>()
                .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
                .ForMember(dest => dest.FilterId, opt => opt.MapFrom(src => src.FilterId))
                .ForMember(dest => dest.ApplicationId, opt => opt.MapFrom(src => src.ApplicationId))
                .ForMember(dest => dest.UserId, opt => opt.MapFrom(src => src.UserId))
                .ReverseMap();
        }
    }
}

public sealed record UserFiltersRepositoryFilter : IQueryFilter<UserFilter>
{
    public Core.Query.Filters.PropertyFilter<string> UserId { get; set; }
    public Core.Query.Filters.PropertyFilter<int> ApplicationId { get; set; }
    public Core.Query.Filters.PropertyFilter<int> DataSetFieldId { get; set; }

    public IEnumerable<System.Linq.Expressions.Expression<Func<UserFilter, bool>>> GetFilters()
    {
        return this.Bind(bindings =>
        {
            bindings.Add(UserId, x => x.UserId);
            bindings.Add(ApplicationId, x => x.ApplicationId);
            // This path goes through the Filter navigation, so the condition applies to the
            // related filter's field within the query.
            bindings.Add(DataSetFieldId, x => x.Filter.DataSetFieldId);
        });
    }
}
