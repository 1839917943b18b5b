/*
 * Reads, creates and updates ApplicationFilter rows in ZaldeTecDatabaseContext, converting between
 * the entity and ApplicationFilterRepositoryModel with an AutoMapper mapper built from the nested
 * profile at construction. Every public method wraps its work in try/catch and reports the outcome
 * as an OperationResult: Success with mapped data, NotFound for an empty query or an unknown id,
 * or Error carrying any exception thrown along the way.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.DataConfigsAdditional.Filters;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.Extensions;

namespace ZaldeTec.Repositories.Implementation.Filters;

public sealed class ApplicationFilterRepository : IApplicationFilterRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    
    private readonly IMapper _mapper;
    
    public ApplicationFilterRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
        
        // Each repository instance builds its own mapper configuration holding only the nested
        // profile, so these two types map without any outside AutoMapper registration.
        var configurationToBiApi = new MapperConfiguration(
            cfg =>
            {
                cfg.AddProfile<ApplicationFilterRepositoryProfile>();
            });
        
        _mapper = configurationToBiApi.CreateMapper();
    }

    public async Task<OperationResult<List<ApplicationFilterRepositoryModel>>> GetAllWhereAsync(
        ApplicationFilterRepositoryFilter filter, 
        CancellationToken cToken = default)
    {
        try
        {
            var applicationFilters = await _db.ApplicationFilters
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken);
            
            // An empty match set is reported as NotFound rather than as a success with an empty
            // list, so callers see no list at all when nothing matches.
            if (applicationFilters.Count == 0)
            {
                return OperationResult.NotFound();
            }
            
            return OperationResult.Success(_mapper.Map<List<ApplicationFilterRepositoryModel>>(applicationFilters));
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<OperationResult<ApplicationFilterRepositoryModel>> CreateAsync(ApplicationFilterRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            var createdEntity = _mapper.Map<ApplicationFilter>(entity);
            
            _db.ApplicationFilters.Add(createdEntity);
            await _db.SaveChangesAsync(cToken);

            // Mapping back after SaveChangesAsync lets the returned model carry values EF Core
            // wrote into createdEntity during the insert, such as a store-generated key.
            return OperationResult.Success(_mapper.Map<ApplicationFilterRepositoryModel>(createdEntity));
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<OperationResult<ApplicationFilterRepositoryModel>> UpdateAsync(int id, ApplicationFilterRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            // The row is loaded with tracking, so the two assignments below are detected by the
            // change tracker and written by SaveChangesAsync without an explicit Update call.
            var dbEntity = await _db.ApplicationFilters.FirstOrDefaultAsync(f => f.Id == id, cToken);
            if (dbEntity == null)
            {
                return OperationResult.NotFound();
            }

            // Only ApplicationId and FilterId are copied; every other value on the incoming model
            // is ignored.
            dbEntity.ApplicationId = entity.ApplicationId;
            dbEntity.FilterId = entity.FilterId;
            
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(_mapper.Map<ApplicationFilterRepositoryModel>(dbEntity));
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }
    
    private sealed class ApplicationFilterRepositoryProfile : Profile
    {
        public ApplicationFilterRepositoryProfile()
        {
            // ReverseMap adds the entity-to-model direction, which the read path and the returned
            // results rely on.
            CreateMap<ApplicationFilterRepositoryModel, ApplicationFilter>()
                .ReverseMap();
        }
    }
}
