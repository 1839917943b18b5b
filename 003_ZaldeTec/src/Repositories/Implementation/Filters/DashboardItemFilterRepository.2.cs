/*
 * Reads and creates DashboardItemFilter rows through the database context, and returns each
 * outcome as an OperationResult, with exceptions caught and wrapped. Reads are untracked, pull in
 * the linked Filter, narrow rows with a DashboardItemFilterRepositoryFilter and map the entities
 * to repository models. Creation maps a model to an entity, saves it and maps the saved entity
 * back. A private AutoMapper profile defines both directions of the mapping.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.DataConfigsAdditional.Filters;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Filters;

public sealed class DashboardItemFilterRepository(ZaldeTecDatabaseContext db) : IDashboardItemFilterRepository
{
    private readonly ZaldeTecDatabaseContext _db = db;   
    /// <summary>
    /// Built per repository instance from the private profile alone, so it knows only the two maps
    /// defined below.
    /// </summary>
    private readonly IMapper _localMapper = new MapperConfiguration(cfg => cfg.AddProfile<DashboardItemFilterRepositoryProfile>()).CreateMapper();

    
    public async Task<OperationResult<List<DashboardItemFilterRepositoryModel>>> GetAllWhereAsync(DashboardItemFilterRepositoryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            var items = await _db.DashboardItemFilters.AsNoTracking()
                .Include(i => i.Filter)
                .ApplyFilter(filter)
                .ToListAsync(cToken);
            
            // An empty match is reported as NotFound rather than as an empty success list.
            if (items == null || items.Count == 0) return OperationResult
                .NotFound();

            return OperationResult
                .Success(_localMapper.Map<List<DashboardItemFilterRepositoryModel>>(items));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
    
    public async Task<OperationResult<DashboardItemFilterRepositoryModel>>
        CreateAsync(DashboardItemFilterRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            var createEntity = _localMapper.Map<DashboardItemFilter>(entity);
            _db.Add(createEntity);
            await _db.SaveChangesAsync(cToken);

            // Mapped after SaveChangesAsync so the result reflects the entity as saved, including
            // values EF Core writes back to it.
            return OperationResult.Success(_localMapper.Map<DashboardItemFilterRepositoryModel>(createEntity));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
    
    private sealed class DashboardItemFilterRepositoryProfile : Profile
    {
        public DashboardItemFilterRepositoryProfile()
        {
            CreateMap<DashboardItemFilterRepositoryModel, DashboardItemFilter>()
                .ForMember(dest => dest.FilterId, opt => opt.MapFrom(src => src.FilterId))
                .ReverseMap();
        }
    }
}
