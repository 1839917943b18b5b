/*
 * Creates, reads, updates and deletes dimension filter rows through the Entity Framework context,
 * and returns each outcome as an OperationResult instead of throwing. A private AutoMapper profile
 * converts between the repository model and the DimensionFilter entity in both directions. Reads
 * and the bulk delete narrow the rows with a query filter record, while the single-row delete and
 * update look up by id.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.DataConfigsAdditional.Filters;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Filters;

public sealed class DimensionFiltersRepository
    : IDimensionFiltersRepository
{
    /// <summary>
    /// FilterType maps to Type, and DataSetFieldId maps across. ReverseMap adds the entity-to-model
    /// direction that the read, update and create results rely on.
    /// </summary>
    private sealed class DimensionFiltersRepositoryProfile : Profile
    {
        public DimensionFiltersRepositoryProfile()
        {
            CreateMap<DimensionFiltersRepositoryModel, DimensionFilter>()
                .ForPath(dest => dest.DataSetField.ColumnAlias, opt => opt.MapFrom(src => src.FilterTitle))
                .ForMember(dest => dest.DataSetFieldId, opt => opt.MapFrom(src => src.DataSetFieldId))
                .ForMember(dest => dest.Type, opt => opt.MapFrom(src => src.FilterType))
                .ForMember(dest => dest.DataSetField, opt => opt.Ignore())
                .ReverseMap();
        }
    }

    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _mapper;

    public DimensionFiltersRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
        // Each repository instance builds its own mapper configuration from this one private
        // profile.
        MapperConfiguration config = new(cfg => cfg.AddProfile<DimensionFiltersRepositoryProfile>());
        _mapper = config.CreateMapper();
    }

    public async Task<OperationResult<List<DimensionFiltersRepositoryModel>>> GetAllWhereAsync(DimensionFiltersRepositoryModelFilter dimensionFiltersRepositoryModelFilter, CancellationToken cToken = default)
    {
        try
        {
            // AsNoTracking fits a read-only fetch, and Include loads the related DataSetField onto
            // each entity before mapping.
            List<DimensionFilter>? dimensionFilters = await _db.DimensionFilters.Include(i => i.DataSetField).AsNoTracking().ApplyFilter(dimensionFiltersRepositoryModelFilter).ToListAsync(cToken);

            // An empty match is reported as NotFound rather than as an empty successful list.
            if (dimensionFilters is { Count: 0 }) return OperationResult.NotFound();

            return OperationResult.Success(_mapper.Map<List<DimensionFiltersRepositoryModel>>(dimensionFilters));
        }
        catch (Exception e)
        {
            // Any failure, including a cancelled token, comes back as an error result instead of
            // propagating.
            return OperationResult.Error(e);
        }
    }


    public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // FindAsync checks entities the context already tracks before it queries the database
            // by primary key.
            DimensionFilter? dimensionFilter = await _db.DimensionFilters.FindAsync(new object[] { id }, cToken);

            if (dimensionFilter is null) return OperationResult.NotFound();

            _db.DimensionFilters.Remove(dimensionFilter);
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success();
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult<DimensionFiltersRepositoryModel>> UpdateAsync(int id, DimensionFiltersRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            // The entity is loaded with tracking, so the assignments below are detected and
            // written by SaveChangesAsync.
            DimensionFilter? updateEntity = await _db.DimensionFilters.FirstOrDefaultAsync(f => f.Id == id, cToken);

            if(updateEntity is null) return OperationResult.NotFound();

            // Only Values, type and field id are copied, and every other column keeps its stored
            // value.
            updateEntity.Values = entity.Values;
            updateEntity.Type = entity.FilterType;
            updateEntity.DataSetFieldId = entity.DataSetFieldId;

            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(_mapper.Map<DimensionFiltersRepositoryModel>(updateEntity));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult<DimensionFiltersRepositoryModel>> CreateAsync(DimensionFiltersRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            DimensionFilter createEntity = _mapper.Map<DimensionFilter>(entity);

            _db.DimensionFilters.Add(createEntity);
            await _db.SaveChangesAsync(cToken);

            // Mapping runs after the save, so the returned model reflects values set on the entity
            // during saving.
            return OperationResult.Success(_mapper.Map<DimensionFiltersRepositoryModel>(createEntity));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult> DeleteRangeWhereAsync(DimensionFiltersRepositoryModelFilter filter, CancellationToken cToken = default)
    {
        try
        {
            // The query is tracked because the entities must be attached for RemoveRange. If
            // nothing matches, the method returns NotFound and deletes nothing.
            List<DimensionFilter>? filtersToRemove = await _db.DimensionFilters.ApplyFilter(filter).ToListAsync(cToken);

            if (filtersToRemove is { Count: 0 }) return OperationResult.NotFound();

            _db.DimensionFilters.RemoveRange(filtersToRemove);

            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success();
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
}
