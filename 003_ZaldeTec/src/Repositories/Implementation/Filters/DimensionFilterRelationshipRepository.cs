/*
 * Reads, creates and updates the links that pair two dimension filters under a join type, through
 * the database context. Reads apply a filter record's predicates and build repository models in
 * memory. Create and update go through an AutoMapper profile that maps both ways, then save. The
 * filter record keeps only links that touch a listed filter id on either side.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.Repositories.Interfaces.DimensionFitler;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Filters;

public sealed class DimensionFilterRelationshipRepository : IDimensionFilterRelationshipRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _mapper;

    public DimensionFilterRelationshipRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
        // Each repository instance builds its own mapper from the nested profile, so that mapper
        // knows only the relationship map.
        var config = new MapperConfiguration(cfg => { cfg.AddProfile<DimensionFilterRelationshipRepositoryProfile>(); });
        _mapper = config.CreateMapper();
    }

    /// <summary>
    /// Rows are read untracked and turned into models only after ToListAsync, so the model
    /// constructor never runs inside the database query.
    /// </summary>
    public async Task<List<DimensionFilterRelationRepositoryModel>> GetAllWhereAsync(
        DimensionFilterRelationshipRepositoryFilter filter, CancellationToken cToken = default) =>
        (await _db.DimensionFilterRelationships.AsNoTracking().ApplyFilter(filter).ToListAsync(cToken)).Select(
            s => new DimensionFilterRelationRepositoryModel(s.Id, s.LeftFilterId, s.RightFilterId, s.JoinType)).ToList();

    public async Task<DimensionFilterRelationRepositoryModel> CreateAsync(
        DimensionFilterRelationRepositoryModel entity, CancellationToken cToken = default)
    {
        var createEntity = _mapper.Map<DimensionFilterRelationship>(entity);
        _db.DimensionFilterRelationships.Add(createEntity);
        await _db.SaveChangesAsync(cToken);
        // The mapping runs after SaveChangesAsync, so the returned model reflects the entity as
        // saved.
        return _mapper
            .Map<DimensionFilterRelationRepositoryModel>(createEntity);
    }

    public async Task<DimensionFilterRelationRepositoryModel> UpdateAsync(int id,
        DimensionFilterRelationRepositoryModel entity,
        CancellationToken cToken = default)
    {
        // The row is loaded with tracking, so mapping the model onto it marks changed columns for
        // the save that follows.
        var updateEntity = await _db.DimensionFilterRelationships.FirstOrDefaultAsync(f => f.Id == id, cToken);
        _mapper.Map(entity, updateEntity);
        await _db.SaveChangesAsync(cToken);
        return _mapper.Map<DimensionFilterRelationRepositoryModel>(updateEntity);
    }

    private sealed class DimensionFilterRelationshipRepositoryProfile : Profile
    {
        public DimensionFilterRelationshipRepositoryProfile()
        {
            CreateMap<DimensionFilterRelationship, DimensionFilterRelationRepositoryModel>().ReverseMap();
        }
    }
}

public sealed record DimensionFilterRelationshipRepositoryFilter :
    IQueryFilter<DimensionFilterRelationship>
{
    public Option<List<int>> FilterId { get; set; }

    public IEnumerable<System.Linq.Expressions.Expression<Func<DimensionFilterRelationship, bool>>> GetFilters()
        => this.Bind(bindings =>
        {
            // An unset option adds no predicate, so every link matches. The list [3] matches the
            // links 3→7 and 5→3. An empty list matches none.
            if (FilterId.TryGetValue(out var filterId))
                bindings.AddPredicate(x => filterId.Contains(x.LeftFilterId) || filterId.Contains(x.RightFilterId));
        });
}
